using Godot;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public partial class Object3D : Node3D, IFocusable
{
	[JsonConverter(typeof(StringEnumConverter))]
	public enum ObjectType { Box, Sphere, Cylinder, Cone, Capsule, Prism, Torus, Image, Custom, Cdp };
	public static readonly ObjectType[] CUSTOM_TYPES = new ObjectType[] { ObjectType.Image, ObjectType.Custom };

	private Main m_main;
	private MeshInstance3D m_mesh;
	private ShaderMaterial m_highlight_shader;
	private const float OBJECT_HIGHLIGHT_OFF = 0f;
	private const float OBJECT_HIGHLIGHT_ON = 1.1f;

	public ObjectProperties m_object_properties;
	public Color m_current_color;
    public string m_name;
	public bool m_clickable = true;
	public bool m_modified = false;

	public override void _Ready()
	{
		m_mesh = GetNode<MeshInstance3D>("MeshInstance3D");
		m_main = GetNode<Main>("../../../../../Main");
		// The material is duplicated so each object has its own copy, and setting its size does
		// not change the highlight of other objects.
		m_highlight_shader = (ShaderMaterial)GD.Load<ShaderMaterial>("res://Assets/highlight.material").Duplicate();
		m_highlight_shader.SetShaderParameter("size", OBJECT_HIGHLIGHT_ON);

		// Connect to the Area3D signal so we can detect mouse input for clicking on
		// the object.
		m_mesh.GetNode<Area3D>("Area3D").Connect(Area3D.SignalName.InputEvent, 
			new Callable(this, MethodName.OnClick), 0);
	}

	public void SetColor(Color color, bool ignore_lock = false, Material next_pass = null)
	{
		// With ignore_lock set, a locked object can still be recoloured.
		if (m_object_properties.m_object_locked && !ignore_lock)
		{
			return;
		}
		m_object_properties.m_color = new ObjectColor(color);
		m_current_color = color;
		StandardMaterial3D material = (StandardMaterial3D)m_mesh.GetSurfaceOverrideMaterial(0);
		if (material == null)
		{
			material = new StandardMaterial3D();
		}
		material.AlbedoColor = m_current_color;
		material.RenderPriority = 2;
		// Cdp objects draw at a lower priority than the others (1 against 2) and show both faces.
		if (m_object_properties.m_type == ObjectType.Cdp)
		{
			material.Transparency = BaseMaterial3D.TransparencyEnum.AlphaDepthPrePass;
			material.RenderPriority = CdpObject.RENDER_PRIORITY;
			material.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
		}
		else if (m_object_properties.m_type != ObjectType.Image)
		{
			material.Transparency = BaseMaterial3D.TransparencyEnum.AlphaDepthPrePass;
		}
		if (next_pass is not null)
		{
			material.NextPass = next_pass;
		}
		// The texture pass follows the colour's alpha, so a texture fades together with its
		// object.
		if (material.NextPass is not null)
		{
			((StandardMaterial3D)material.NextPass).AlbedoColor = new Color(1, 1, 1, color.A);
		}
		// Every override slot shares the same material instance.
		for (int i = 0; i < m_mesh.GetSurfaceOverrideMaterialCount(); i++)
		{
			m_mesh.SetSurfaceOverrideMaterial(i, material);
		}
	}

	/**
		Clears the texture off of an object by clearing its next-pass material.
	 */
	public void ClearTexture()
	{
		StandardMaterial3D material = (StandardMaterial3D)m_mesh.GetSurfaceOverrideMaterial(0);
		material.NextPass = null;
		m_mesh.SetSurfaceOverrideMaterial(0, material);
	}

	/**
		Toggles the highlight shader on and off depending on the passed in parameter.
	 */
	private void ToggleHighlight(bool show_highlight)
	{
		if (show_highlight) // turn the highlight shader on
		{
			m_mesh.MaterialOverlay = m_highlight_shader;
		}
		else                // turn the highlight shader off
		{
			m_mesh.MaterialOverlay = null;
		}
	}

	public void SetFocus(bool is_focused)
	{
		ToggleHighlight(is_focused);
	}

	/**
		"Click" on this object and make it the current focus.
	 */
	private void OnClick(Node camera, InputEvent input_event, Vector3 position, Vector3 normal, int shape_idx)
	{
		// Only the release of the left button counts, so one click selects once.
		if (input_event is InputEventMouseButton &&
			input_event.IsReleased() &&
			((InputEventMouseButton)input_event).ButtonIndex == MouseButton.Left)
		{
			m_main.SelectFocus(this, false);
		}
	}

	public void UpdateMesh(Godot.Mesh new_mesh, Shape3D collision_shape)
	{
		m_mesh.Mesh = null;
		m_mesh.Mesh = new_mesh;
		m_mesh.GetNode<CollisionShape3D>("Area3D/CollisionShape3D").Shape = collision_shape;
		// Colour is reapplied so the override material is set on the new mesh's surfaces, also on
		// a locked object.
		SetColor(m_current_color, true);
	}

	//  Position handling
	public void UpdatePosition(char axis, float new_val)
	{
		// A locked object ignores every position, rotation and scale edit.
		if (m_object_properties.m_object_locked)
		{
			return;
		}
		switch (axis)
		{
			case 'x':
				Position = new Vector3(Position.X, Position.Y, new_val);
				break;
			case 'y':
				Position = new Vector3(new_val, Position.Y, Position.Z);
				break;
			case 'z':
				Position = new Vector3(Position.X, new_val, Position.Z);
				break;
		}
	}

	//  Rotation handling
	public void UpdateRotation(char axis, float new_val)
	{
		if (m_object_properties.m_object_locked)
		{
			return;
		}
		switch (axis)
		{
			case 'x':
				RotationDegrees = new Vector3(RotationDegrees.X, RotationDegrees.Y, new_val);
				break;
			case 'y':
				RotationDegrees = new Vector3(new_val, RotationDegrees.Y, RotationDegrees.Z);
				break;
			case 'z':
				RotationDegrees = new Vector3(RotationDegrees.X, new_val, RotationDegrees.Z);
				break;
		}
	}

	//  Scale handling
	public void UpdateScale(char axis, float percent_changed)
	{
		if (m_object_properties.m_object_locked)
		{
			return;
		}
		if (m_object_properties.m_aspect_ratio_locked)
		{
			// Any custom imported images are flat on the XZ plane, so any percentage
			// changed does not need to apply to the Z axis of the image object.
			if (m_object_properties.m_type == ObjectType.Image && axis == 'z')
			{
				// With the aspect ratio locked, an image ignores edits on this axis entirely.
				return;
			}
			// With the aspect ratio locked, every axis is multiplied by the same factor whichever
			// axis was edited. For example, a factor of 1.1 turns scale (2, 1, 2) into (2.2, 1.1,
			// 2.2), and an image then gets Y back to 1.
			Scale *= percent_changed;
		}
		else
		{
			switch (axis)
			{
				case 'x':
					Scale = new Vector3(Scale.X, Scale.Y, Scale.Z * percent_changed);
					break;
				case 'y':
					Scale = new Vector3(Scale.X * percent_changed, Scale.Y, Scale.Z);
					break;
				case 'z':
					Scale = new Vector3(Scale.X, Scale.Y * percent_changed, Scale.Z);
					break;
			}
		}
		// Images always have Y scale reset to 1 after any change, including a uniform one, so a
		// flat image keeps its thickness.
		if (m_object_properties.m_type == ObjectType.Image)
		{
			// Any custom imported images are flat on the XZ plane, so lock the Y axis.
			Scale = new Vector3(Scale.X, 1.0f, Scale.Z);
		}
	}
}
