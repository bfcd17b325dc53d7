using Godot;
using System;
using System.Linq;
using static DeviceInfoPopup;
using static MathUtilities;

public partial class Device : Node3D, IFocusable
{
	const float MIN_SCALE_DISTANCE = 50; //The distance at which devices start scaling down
	const float MAX_SCALE_DISTANCE = 1000; //The distance at which devices stop scaling down
	const float MIN_DEVICE_SCALE = 0.25F; //The minimum scale that devices can scale down to
	const float MAX_DEVICE_SCALE = 4; //The maximum scale that devices can scale up to
	const float DEVICE_HIGHLIGHT_OFF = 1; //The size of the device when the highlight shader is off
	const float DEVICE_HIGHLIGHT_ON = 1.25f; //The size of the device when the highlight shader is on

	public DeviceSettings m_settings = new DeviceSettings();
	public string m_name = "";
	public int m_inactive_time;
	public uint m_serial_number;
	public Color m_current_color;
	public Color m_default_color;
	int m_current_color_priority; //Color priority for CDP packet data
	public bool m_selected;
	public DeviceLabel m_label;
	protected Main m_main;
	protected MeshInstance3D m_mesh;
	protected MessageWindow m_message_window;
	protected ShaderMaterial m_highlight_shader;
	protected DeviceManager m_devices;
	protected Timer m_inactive_timer;
	Quaternion m_quaternion;
	protected PosStats m_position_stats = new PosStats();
	protected SensorStats m_sensor_stats = new SensorStats();
	CdpDeviceStatus m_device_status;

	public const int RENDER_PRIORITY = 2; //Render Layer

	//Gets
	public SensorStats Sensor
	{
		get { return m_sensor_stats; }
	}

	#region Public_Functions
	/// <summary>
	/// Updates the color of the object with a built-in priority system
	/// </summary>
	/// <param name="color"></param>
	/// <param name="color_priority"></param>
	public virtual void SetColor(Color color, int color_priority)
	{
		if (color_priority == Colors.DEFAULT_PRIORITY) { m_default_color = color; }
		// Equal priority also repaints, so a colour can be replaced at its own level; a lower
		// priority is ignored apart from the default colour kept above.
		if (color_priority >= m_current_color_priority)
		{
			m_current_color_priority = color_priority;
			if (color_priority == Colors.CUSTOM_COLOR_PRIORITY) { m_settings.m_custom_color.SetCustomColor(color); }
			m_current_color = color;

			// The material is edited in place and reassigned, and a fresh one is made only when
			// the mesh has no override yet.
			StandardMaterial3D new_mat = ((StandardMaterial3D)m_mesh.GetSurfaceOverrideMaterial(0)); //There should only be a single surface in the mesh, thus there should only be one override material with index 0.
			if (new_mat == null) { new_mat = new StandardMaterial3D(); }
			new_mat.AlbedoColor = this.m_current_color;
			new_mat.Transparency = BaseMaterial3D.TransparencyEnum.AlphaDepthPrePass;
			new_mat.RenderPriority = RENDER_PRIORITY; //Overrides Transparency depth pre-pass

			// When the mesh reports no override slots this loop does nothing, so the new colour is
			// never shown.
			for (int i = 0; i < m_mesh.GetSurfaceOverrideMaterialCount(); i++)
			{
				m_mesh.SetSurfaceOverrideMaterial(i, new_mat);
			}
		}
	}
	/// <summary>
	/// Updates the position of the device
	/// </summary>
	/// <param name="position"></param>
	public virtual void UpdatePosition(Vector3 position)
	{
		Position = position;
	}
	/// <summary>
	/// Sets the name of the device and the label above
	/// </summary>
	/// <param name="name"></param>
	public void SetName(string name)
	{
		name = name.Trim();
		GetLabel();
		// The name is trimmed before comparing, so names differing only in outer spaces don't
		// update the label.
		if (m_label.Text == name) { return; }
		m_label.Text = name;
		// The underline is two characters longer than the trimmed name, so "Tag1" gets six
		// underscores.
		m_label.m_underline.Text = new string('_', name.Length + 2);
	}

	/// <summary>
	/// Changes the visibility on the device label
	/// </summary>
	/// <param name="is_to_show"></param>
	public void UpdateDeviceLabelVisibility(bool is_to_show)
	{
		if (is_to_show) { ShowDeviceLabel(); return; }
		HideDeviceLabel();
	}

	/// <summary>
	/// Shows the device label
	/// </summary>
	public void ShowDeviceLabel()
	{
		GetLabel().Show();
	}
	/// <summary>
	/// Hides the device label
	/// </summary>
	public void HideDeviceLabel()
	{
		GetLabel().Hide();
	}
	/// <summary>
	/// Gets the device label above the device
	/// </summary>
	/// <returns></returns>
	public DeviceLabel GetLabel()
	{
		if (m_label == null) { m_label = GetNode<DeviceLabel>("Label"); }
		return m_label;
	}

	////Others
	private void ToggleHighlight(bool show_highlight)
	{
		// Only the shader "size" parameter changes; the mesh scale is left as it is.
		if (show_highlight) { m_highlight_shader.SetShaderParameter("size", DEVICE_HIGHLIGHT_ON); return; }
		m_highlight_shader.SetShaderParameter("size", DEVICE_HIGHLIGHT_OFF);
	}
	public void SetFocus(bool focus)
	{
		ToggleHighlight(focus);
		m_selected = focus;
		// The label is used directly here, so it must already have been fetched through GetLabel.
		m_label.SetFocus(focus);
	}
	public virtual void SetPaused()
	{
		if (m_inactive_timer != null)
		{
			// With no timer, pausing and resuming do nothing.
			m_inactive_timer.Paused = true;
		}
	}
	public virtual void SetResumed()
	{
		if (m_inactive_timer != null)
		{
			m_inactive_timer.Paused = false;
		}
	}
	#endregion Public_Functions

	#region Private_Functions
	//Signal Functions
	protected void OnClick(Node camera, InputEvent input_event, Vector3 position, Vector3 normal, int shape_idx)
	{
		// Only a left button release selects the device, so pressing and dragging doesn't select
		// it.
		if (input_event is InputEventMouseButton button_event && input_event.IsReleased() && button_event.ButtonIndex == MouseButton.Left)
		{
			m_main.SelectFocus(this, false); //Selects this node and makes it the active device
		}
	}
	/// <summary>
	/// Sets the device to the inactive color once its inactive timer runs out
	/// </summary>
	protected virtual void Inactive()
	{
		// This sets the default colour, but it only shows when no custom or CDP colour sits above
		// it.
		SetColor(Colors.INACTIVE, Colors.DEFAULT_PRIORITY);
	}
	/// <summary>
	/// Restarts the timer (resets time and starts again)(will run the Inactive method after the time is up)
	/// </summary>
	public virtual void RestartTimer()
	{
		if (m_inactive_timer != null)
		{
			// The timer restarts with the full m_inactive_time every time, so each call pushes the
			// inactive point further away.
			m_inactive_timer.Start(m_inactive_time);
		}
	}
	/// <summary>
	/// Clears the packet color on the device, revealing if custom color is on or the father color currently set to be the default
	/// </summary>
	/// <param name="verbose"></param>
	public void ClearPacketColor(bool verbose)
	{
		if (verbose) { m_message_window.Print("Clearing CDP Color From Device " + SerialNumber.ToString(m_serial_number), Colors.INFO_MESSAGE_COLOR); }
		// Only a CDP colour is cleared; custom or default colours already showing are left alone.
		if (m_current_color_priority == Colors.PACKET_DATA_PRIORITY)
		{
			if (m_settings.m_using_custom_color)
			{
				// Priority is lowered first, because SetColor ignores anything below the current
				// priority and would drop the fallback colour.
				SetColorPriority(Colors.CUSTOM_COLOR_PRIORITY);
				SetColor(m_settings.m_custom_color.GetCustomColor(), Colors.CUSTOM_COLOR_PRIORITY);
			}
			else
			{
				SetColorPriority(Colors.DEFAULT_PRIORITY);
				SetColor(m_default_color, Colors.DEFAULT_PRIORITY);
			}
		}
	}
	/// <summary>
	/// Enables or disables the device from using it's custom color
	/// </summary>
	/// <param name="use_custom_color"></param>
	public void ToggleCustomColor(bool use_custom_color)
	{
		m_settings.m_using_custom_color = use_custom_color;
		if (use_custom_color)
		{
			SetColor(m_settings.m_custom_color.GetCustomColor(), Colors.CUSTOM_COLOR_PRIORITY);
		}
		else if (m_current_color_priority == Colors.CUSTOM_COLOR_PRIORITY)
		{
			// Same order as in ClearPacketColor: dropping the priority first lets the default
			// colour replace the custom one.
			SetColorPriority(Colors.DEFAULT_PRIORITY);
			SetColor(m_default_color, Colors.DEFAULT_PRIORITY);
		}
	}
	/// <summary>
	/// Only change the color priority for this device
	/// </summary>
	/// <param name="color_priority"></param>
	public void SetColorPriority(int color_priority)
	{
		m_current_color_priority = color_priority;
	}

	/// <summary>
	/// Dynamically scales the device
	/// </summary>
	public override void _Process(double delta) //Dynamic Device Scaling
	{
		if (m_devices.m_global_settings.m_auto_scale_devices)
		{
			// Whole-unit distance is clamped to 50..1000 and mapped linearly onto 0.25..4, so a
			// device 525 units away gets scale 2.125, and anything nearer than 50 stays at 0.25.
			float distance = (int)Math.Floor(GlobalPosition.DistanceTo(m_main.m_camera.GlobalPosition)); //Distance from camera
			float scale = Interpolate(Math.Clamp(distance, MIN_SCALE_DISTANCE, MAX_SCALE_DISTANCE), MIN_SCALE_DISTANCE, MAX_SCALE_DISTANCE, MIN_DEVICE_SCALE, MAX_DEVICE_SCALE);
			m_mesh.Scale = new Vector3(scale, scale, scale);
		}
	}

	/// <summary>
	/// Changes the mesh of the device to a new mesh, changes the collision detection shape with it
	/// </summary>
	public void UpdateMesh(Mesh new_mesh, Shape3D collision_shape)
	{
		m_mesh.Mesh = new_mesh;
		m_mesh.GetNode<CollisionShape3D>("Area3D/CollisionShape3D").Shape = collision_shape;
		//set override mat and color again
		SetColor(m_current_color, m_current_color_priority);
	}

	public void SetRotation(Quaternion rot)
	{
		//The transform for scaling got reset. Need to store it temporarily and restore it after modifying rotation
		m_mesh.Basis = new Basis(rot.Normalized()).Scaled(m_mesh.Basis.Scale);
	}

	#endregion Private_Functions
	public bool IsInactive()
	{
		// A device with no timer always counts as inactive, as does one whose timer has run out or
		// been stopped.
		return m_inactive_timer == null || m_inactive_timer.TimeLeft <= 0;
	}
	/// <summary>
	/// Returns the stats that will be display on the device's type particular popup. This function should be overloaded to return device type specific information
	/// </summary>
	public virtual void GetPositionStats(out int packet_count, out Vector3 avg, out Vector3 std_dev, out Vector3 total_dev, out int quality, out int num_anchors, out SYNC_STATE synchronization, out CONNECTIVITY_STATE connectivity)
	{
		m_position_stats.GetStats(out packet_count, out avg, out std_dev, out total_dev);
		// The base device has no quality, anchor or sync data, so zero and None are returned.
		quality = 0; //No Device Quality
		num_anchors = 0; //No Anchors
		synchronization = SYNC_STATE.None; //None
		connectivity = CONNECTIVITY_STATE.None; //None
	}
	/// <summary>
	/// Stores the CDP device status needed for the status packet
	/// </summary>
	/// <param name="item_data">Byte array of the CDP status</param>
	/// <param name="item_type">Type of CDP status</param>
	public void SetDeviceStatus(byte[] item_data, UInt16 item_type)
	{
		m_device_status = new CdpDeviceStatus(item_data, item_type);
	}
	/// <summary>
	/// Returns the CDP device status for the device
	/// </summary>
	/// <returns></returns>
	public CdpDeviceStatus GetDeviceStatus()
	{
		return m_device_status;
	}
	/// <summary>
	/// Receive a new quaternion data stream from one of the sensors, and store it. Currently only used with the tag.
	/// </summary>
	/// <param name="cdp_quat"></param>
	public void NewQuaternionData(CdpDataQuaternion cdp_quat)
	{
		m_sensor_stats.UpdateQuaternionData(cdp_quat.GetRawQuaternionData());
		// Only the converted quaternion is kept here; it doesn't rotate the mesh, which only
		// SetRotation does.
		m_quaternion = cdp_quat.GetConvertedQuaternionData(false);
	}
	/// <summary>
	/// Scales the device label above the device based on the distance from the camera
	/// </summary>
	/// <param name="new_scale"></param>
	public void SetSerialNumberScale(float new_scale)
	{
		m_label.SetScale(new_scale);
	}
	public DeviceManager GetDeviceManager()
	{
		return m_devices;
	}
	public void SetInactive()
	{
		if (m_inactive_timer != null)
		{
			m_inactive_timer.Stop();
			// Emitting timeout by hand runs the same handler as a natural expiry, while Stop keeps
			// the timer from firing again later.
			m_inactive_timer.EmitSignal("timeout");
		}
	}
}
