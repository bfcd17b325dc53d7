/*
 * Keeps the scene's placed 3D objects in a name-keyed map and converts them to and from the
 * "objects" section of the viewer config. On ready it resolves its neighbouring nodes and
 * registers the save and load callbacks with the config loader. Loading clears the current
 * objects, then sends each entry either to CdpObject or to SpawnObject, which instantiates the
 * scene, sets the transform and mesh, and loads any image or glTF asset, deleting the object again
 * if loading fails. Stored vectors have their components rotated relative to Godot's axes. Most
 * node changes go through CallDeferred, so they take effect in queue order after the current step.
 */
using Godot;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;

public partial class ObjectManager : Node3D
{
	/// <summary>
	/// Names are unique keys, because SpawnObject returns early for a name already present; every
	/// other member finds objects through this map.
	/// </summary>
	public Dictionary<string, Object3D> m_object_dict = new Dictionary<string, Object3D>();

	private Node3D m_objects;
	private ConfigLoader m_config_loader;
	private Navbar m_navbar;
	private Main m_main;
	private PackedScene m_object_scene;
	private Mesh m_cone_mesh;
	private MessageWindow m_message_window;
	private CdpObject m_cdp_object;

	public override void _Ready()
	{
		// Load object
		m_object_scene = GD.Load<PackedScene>("res://Scenes/object_3d.tscn");

		// Assign node references
		m_objects = GetNode<Node3D>("Objects");
		m_config_loader = GetNode<ConfigLoader>("../../ConfigLoader");
		m_navbar = GetNode<Navbar>("../../UserInterface/Navbar");
		m_main = GetNode<Main>("../../../Main");
		m_cone_mesh = GD.Load<Mesh>("res://Assets/cone.obj");
		m_message_window = GetNode<MessageWindow>("../../UserInterface/MessageWindow");
		m_cdp_object = GetNode<CdpObject>("./CdpObjects");

		// Subscribe viewer to config loader
		m_config_loader.ViewerConfigSubscribe(SaveViewerConfig, LoadViewerConfig);
	}

	public String SaveViewerConfig()
	{
		Dictionary<String, ObjectProperties> json_data = new Dictionary<String, ObjectProperties>();
		foreach (KeyValuePair<String, Object3D> entry in m_object_dict)
		{
			String name = entry.Key;
			Object3D obj = entry.Value;
			// Saved order is Godot's (Z, X, Y): a position of (1, 2, 3) is stored as (3, 1, 2),
			// and SpawnObject's (Y, Z, X) read turns it back into (1, 2, 3).
			obj.m_object_properties.m_position = new Vector3(obj.Position.Z, obj.Position.X, obj.Position.Y);
			obj.m_object_properties.m_rotation = new Vector3(obj.RotationDegrees.Z, obj.RotationDegrees.X, obj.RotationDegrees.Y);
			obj.m_object_properties.m_scale = new Vector3(obj.Scale.Z, obj.Scale.X, obj.Scale.Y);
			json_data.Add(name, obj.m_object_properties);
		}
		// The result is a bare key and value with no enclosing braces, so on its own it is not a
		// complete JSON document.
		return "\"objects\":" + JsonConvert.SerializeObject(json_data);
	}

	public void LoadViewerConfig(String data)
	{
		// Passing false removes the current objects but leaves their asset files in place.
		ClearObjects(false);
		var json_data = JsonConvert.DeserializeObject<JObject>(data);
		if (json_data != null)
		{
			// A missing key gives null and is skipped below; a non-object value makes this cast
			// throw.
			var objects = (JObject)json_data["objects"];
			if (objects != null) 
			{
				Dictionary<String, ObjectProperties> object_dict = objects.ToObject<Dictionary<String, ObjectProperties>>();
				foreach (KeyValuePair<String, ObjectProperties> entry in object_dict)
				{
					String name = entry.Key;
					ObjectProperties properties = entry.Value;
					// Entries carrying CDP prism data are rebuilt through CdpObject rather than
					// spawned here.
					if (properties.m_cdp_object_data != null)
					{
						m_cdp_object.AddCdpPrism(properties.m_cdp_object_data);
					}
					else
					{
						SpawnObject(name, properties);
					}
				}
			}
		}
	}

	public void SpawnObject(String name, ObjectProperties properties)
	{
		// Do not create object if it already exists
		if (m_object_dict.ContainsKey(name))
		{
			// A duplicate name is ignored and the existing object is left unchanged; NextValidName
			// gives a free name.
			return;
		}

		// Create object
		var o = m_object_scene.Instantiate<Object3D>();
		// The node joins the tree later, but the map entry exists at once, so SetObjectType below
		// can already find it.
		m_objects.CallDeferred("add_child", o);
		m_object_dict.Add(name, o);
		// The properties instance is shared, so the file path updates below are visible through
		// the object.
		o.m_object_properties = properties;
		o.m_name = name;
		o.Position = new Vector3(properties.m_position.Y, properties.m_position.Z, properties.m_position.X);
		o.RotationDegrees = new Vector3(properties.m_rotation.Y, properties.m_rotation.Z, properties.m_rotation.X);
		o.Scale = new Vector3(properties.m_scale.Y, properties.m_scale.Z, properties.m_scale.X);
		o.m_clickable = !properties.m_object_locked;

		// Set empty initial texture
		Material material = null;

		// Set mesh
		SetObjectType(name, properties.m_type, true);

		// Load asset contents
		if (properties.m_type == Object3D.ObjectType.Image) 
		{
			var (i_material, i_aspect_ratio, tracked_file_path) = CreateTextureFromImage(properties.m_file_path);
			material = i_material;
			if (material == null)
			{
				// The removal is deferred as well, so it runs after the add_child queued earlier.
				CallDeferred("DeleteObject", name, true);
				return;
			} 
			properties.m_file_path = tracked_file_path;
		}
		else if (properties.m_type == Object3D.ObjectType.Custom)
		{
			// LoadAsset returns the value, a success flag and a tracked path, which is stored back
			// so later saves refer to it.
			var (mesh, loaded, tracked_file_path) = m_config_loader.LoadAsset<Mesh>(properties.m_file_path, path => m_config_loader.LoadGltfMesh(path));
			if (!loaded || mesh == null)
			{
				CallDeferred("DeleteObject", name, true);
				return;
			}
			properties.m_file_path = tracked_file_path;
			o.CallDeferred("UpdateMesh", mesh, m_config_loader.CreateCollisionShape(mesh, tracked_file_path));
		}
		// The alpha comes from m_transparency; material stays null for all types except Image.
		o.CallDeferred("SetColor", new Color(properties.m_color.ToColor(), properties.m_transparency), true, material);
	}

	/// <summary>
	/// Returns the material, the width divided by the height, and the tracked path; a failed load
	/// returns (null, -1, "").
	/// </summary>
	public (Material, float, string) CreateTextureFromImage(string file_path)
	{
		StandardMaterial3D material = new StandardMaterial3D();
		material.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
		material.Uv1Triplanar = true;
		material.Uv1Offset = Vector3.One / 2;

		string extension = Path.GetExtension(file_path);
		float aspect_ratio = 1f;

		// .dds and .ktx files load as Texture2D through ResourceLoader; other formats load as an
		// Image and are wrapped in an ImageTexture.
		if (extension == ".dds" || extension == ".ktx")
		{
			// Load Asset Handler
			var (texture, loaded, tracked_file_path) = m_config_loader.LoadAsset<Texture2D>(file_path, path => ResourceLoader.Load<Texture2D>(path));
			if (!loaded)
			{
				return (null, -1f, "");
			}
			// A 1920 by 1080 texture gives 1920 / 1080 ≈ 1.78.
			aspect_ratio = (float)texture.GetWidth() / texture.GetHeight();
			material.AlbedoTexture = texture;
			return (material, aspect_ratio, tracked_file_path);
		}
		else 
		{
			// Load Asset Handler
			var (image, loaded, tracked_file_path) = m_config_loader.LoadAsset<Image>(file_path, Image.LoadFromFile);
			if (!loaded)
			{
				return (null, -1f, "");
			}

			aspect_ratio = (float)image.GetWidth() / image.GetHeight();
			material.AlbedoTexture = ImageTexture.CreateFromImage(image);
			return (material, aspect_ratio, tracked_file_path);
		}
	}

	public void DeleteObject(String name, bool delete_assset = true)
	{
		if (m_object_dict.ContainsKey(name) == false)
		{
			return;
		}
		// Focus is cleared first because the node being freed may be the focused item.
		m_main.SelectFocus(null, false);
		var obj = m_object_dict[name];
		obj.QueueFree();
		// An empty path means the object has no asset file, as with the built-in shapes.
		if (delete_assset && obj.m_object_properties.m_file_path != "")
		{
			m_config_loader.DeleteAsset(obj.m_object_properties.m_file_path);
		}
		m_object_dict.Remove(name);
		m_navbar.CloseObjectLinkedPopups(name);
	}

	/// <summary>
	/// Paths are compared as exact strings, so two spellings of the same file are counted
	/// separately.
	/// </summary>
	public int CountAssetDependencies(String asset_path)
	{
		int dependencies = 0;
		foreach (Object3D obj in m_object_dict.Values)
		{
			if (obj.m_object_properties.m_file_path == asset_path)
			{
				dependencies += 1;
			}
		}
		return dependencies;
	}

	public void ClearObjects(bool delete_assets)
	{
		if (m_main.GetFocusedItem() != null)
		{
			m_main.SelectFocus(null, false);
		}
		foreach (String name in m_object_dict.Keys) 
		{
			DeleteObject(name, delete_assets);
		}
	}

	public void SetObjectType(String name, Object3D.ObjectType type, bool ignore_lock = false)
	{
		if (m_object_dict.ContainsKey(name) == false)
		{
			return;
		}
		var obj = m_object_dict[name];
		// Locked objects keep their type unless ignore_lock is set; the new type is recorded
		// before the mesh is built.
		if (obj.m_object_properties.m_object_locked && !ignore_lock)
		{
			return;
		}
		obj.m_object_properties.m_type = type;
		Mesh mesh;
		Shape3D shape;
		switch (type)
		{
			case Object3D.ObjectType.Box:
				mesh = new BoxMesh();
				shape = new BoxShape3D();
				break;
			case Object3D.ObjectType.Cylinder:
				mesh = new CylinderMesh();
				shape = new CylinderShape3D();
				break;
			case Object3D.ObjectType.Capsule:
				mesh = new CapsuleMesh();
				shape = new CapsuleShape3D();
				break;
			case Object3D.ObjectType.Prism:
				mesh = new PrismMesh();
				shape = new BoxShape3D();
				break;
			case Object3D.ObjectType.Torus:
				mesh = new TorusMesh();
				// A torus collides as a flat cylinder with height 0.5 and radius 1.
				shape = new CylinderShape3D();
				((CylinderShape3D)shape).Height = 0.5f;
				((CylinderShape3D)shape).Radius = 1f;
				break;
			case Object3D.ObjectType.Sphere:
				mesh = new SphereMesh();
				shape = new SphereShape3D();
				break;
			case Object3D.ObjectType.Cone:
				mesh = m_cone_mesh;
				// All cones share the one loaded cone mesh; the collision shape is a trimesh built
				// from it.
				shape = mesh.CreateTrimeshShape();
				break;
			case Object3D.ObjectType.Image:
				// An image is a near-flat 1 × 0.001 × 1 box, and its collision box matches it.
				mesh = new BoxMesh();
				((BoxMesh)mesh).Size = new Vector3(1f, 0.001f, 1f);
				shape = new BoxShape3D();
				((BoxShape3D)shape).Size = new Vector3(1f, 0.001f, 1f);
				break;
			// Custom and Cdp fall here and get a placeholder box; their real mesh comes from a
			// later deferred UpdateMesh, which runs after this one.
			default:
				mesh = new BoxMesh();
				shape = new BoxShape3D();
				break;
		}
		obj.CallDeferred("UpdateMesh", mesh, shape);
	}

	public String NextValidName(String name)
	{
		if (m_object_dict.ContainsKey(name) == false) 
		{
			return name;
		}
		// If "Box" and "Box(1)" are taken, the result is "Box(2)"; the suffix is added to the name
		// as given, so "Box(1)" becomes "Box(1)(1)".
		var next_name = name;
		int i = 1;
		while (m_object_dict.ContainsKey(next_name))
		{
			next_name = name + $"({i})";
			i += 1;
		}
		return next_name;
	}

	public void SpawnCdpObject(Mesh mesh, CdpDrawPrism data)
	{
		var name = data.mName;
		var color = data.GetColorObject();
		ObjectProperties obj_p;
		if (m_object_dict.ContainsKey(name))
		{
			// An object with the same name is replaced, and delete_assset defaults to true.
			DeleteObject(name);
		}
		obj_p = new ObjectProperties();
		obj_p.m_type = Object3D.ObjectType.Cdp;
		obj_p.m_cdp_object_data = data;
		obj_p.m_color = new ObjectColor(color);
		obj_p.m_transparency = color.A;
		// Locking makes SetObjectType ignore later type changes, and the object is made
		// unclickable below.
		obj_p.m_object_locked = true;
		SpawnObject(name, obj_p);
		var obj = m_object_dict[name];
		obj.m_clickable = false;
		// This replaces the placeholder box from SpawnObject with the received mesh.
		obj.CallDeferred("UpdateMesh", mesh, new BoxShape3D());
		m_message_window.Print("Created object \"" + name + "\" from received CDP packet.");
	}
}
