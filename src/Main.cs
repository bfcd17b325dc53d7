using Godot;
using Gizmo3DPlugin;

public partial class Main : Node3D
{

	//===============================================
	//Global Member Variables
	//===============================================

	//Stores which focusable item (either a Device object or Object3D) is currently focused.
	IFocusable m_focused = null;

	//Reference to the Navbar node
	Navbar m_navbar;
    
	//Reference to the DeviceManager
	DeviceManager m_devices;

	//Reference to the MeasurementManager
	MeasurementManager m_measurement_manager;

	//Reference to the main camera
	public Camera3D m_camera;

	//Reference to the gizmo3d object
	Gizmo3D m_gizmo;

	//whether the gizmo was editing during the last frame, stored in _Process and checked in _UnhandledInput, this is done so that releasing the mouse after moving the gizmo doesn't deselect it
	bool m_prev_gizmo_editing = false;

	//Name to be put at the top of the viewer window
	const string PROJECT_NAME_IN_WINDOW = "SOLRIZO Viewer";

	//Layer used for raycast detection purposes.
	public const int DEVICE_COLLISION_MASK = 1;

	//===============================================
	//End of Global Member Variables
	//===============================================


	//Called at the start of the program. Gets relevant nodes and initializes variables.
	//ASSUMPTION: Expects Main's reachable nodes are not changed
    public override void _Ready()
    {
		//numbers are typed and shown with a decimal point, as the entry checks expect, whatever the system's language
		System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
		System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;

		m_navbar = GetNode<Navbar>("UserInterface/Navbar");
		m_devices = GetNode<DeviceManager>("Environment/DeviceManager");
		m_camera = GetNode<Camera3D>("Environment/Camera3D");
		m_measurement_manager = GetNode<MeasurementManager>("Environment/MeasurementManager");
		m_gizmo = GetNode<Gizmo3D>("Environment/Gizmo3D");

		m_gizmo.Mode = Gizmo3D.ToolMode.Move;

		//don't show box around object when selected
		m_gizmo.ShowSelectionBox = false;

		GetWindow().Title = PROJECT_NAME_IN_WINDOW;
    }

	/// <summary>
	///Selects new_focus to be the current focused item. If the existing focused item is a device, it is sent away, otherwise it calls the SetFocus function on it to unfocus it.
	/// </summary>
	/// <param name="new_focus">Device or Object3D of which should be made focused.</param>
	public void SelectFocus(IFocusable new_focus, bool override_clickable=false)
	{
		// While a measurement is in progress the focus never changes; every click is ignored here.
		if (!m_measurement_manager.GetIsMeasuring())
		{
			if (m_focused is Device known_device)
			{
				// The focused device may already have been removed from the dictionary, so it is
				// only unfocused if still present.
				if (m_devices.m_device_dict.ContainsKey(known_device.m_serial_number))
				{
					m_devices.m_device_dict[known_device.m_serial_number].SetFocus(false);
				}
				m_navbar.ClearDeviceMenuOptions();
			}
			//else if focused is a 3d object
			else if (m_focused != null)
			{
				m_focused.SetFocus(false);
				m_navbar.ClearObjectMenuOptions();
			}

			//select new focus
			m_focused = new_focus;

			// The gizmo is cleared on every focus change and only reselected below for clickable
			// objects.
			m_gizmo.ClearSelection();


			//if focus isn't null
			if (m_focused != null)
			{
				//if the new focus is a device
				if (m_focused is Device new_device)
				{


					//if dictionary has the device
					if (m_devices.m_device_dict.ContainsKey(new_device.m_serial_number))
					{
						if (!m_measurement_manager.GetMeasurementMode())
						{
							m_devices.m_device_dict[new_device.m_serial_number].SetFocus(true);
							m_navbar.AddDeviceMenuOptions();

							//if heatmap switch to that focus
							if (m_devices.m_heatmap_mode_active)
							{
								m_devices.SetHeatmapFocus(new_device.m_serial_number);
							}
						}
						else
						{
							// In measurement mode a clicked device becomes a measurement endpoint,
							// and focus is reset to null so no menu options are added.
							m_measurement_manager.BeginMeasurement(m_focused);
							m_focused = null;
						}
					}
				}

				//if the new focus is anything else
				else
				{
					if (!m_measurement_manager.GetMeasurementMode())
					{
						if (m_focused is Object3D new_object)
						{
							// override_clickable allows focusing and showing menu options for a
							// non-clickable object, but the gizmo still attaches only when
							// m_clickable is true.
							if (new_object.m_clickable || override_clickable)
							{
								new_focus.SetFocus(true);
								m_navbar.AddObjectMenuOptions();
								//make it selected w/ gizmo if potentially movable
								if (new_object.m_clickable)
								{
									m_gizmo.Select(new_object);
								}
							}
							else
							{
								// A non-clickable object without override leaves nothing focused,
								// even though the previous focus was already cleared.
								m_focused = null;
							}
						}
					}
					else
					{
						m_measurement_manager.BeginMeasurement(m_focused);
						m_focused = null;
					}

				}
			}
		}
		else
		{
			return;
		}
	}

	//called every frame, stores if gizmo was editing last frame, this is used by unhandled input
    public override void _Process(double delta)
    {
		// Sampled once per frame before input is handled, so the mouse release that ends a gizmo
		// drag still sees editing as true and does not deselect.
		m_prev_gizmo_editing = m_gizmo.Editing;
		// An object moved by the gizmo is marked so its properties popup refreshes its textboxes.
		if (m_gizmo.Editing && m_focused is Object3D focused_object)
		{
			focused_object.m_modified = true;
		}
    }

	/// <summary>
	/// returns which item is currently focused, can be a Device or an Object3D
	/// </summary>
	/// <returns>Currently focused item or null if none is focused</returns>
	public IFocusable GetFocusedItem()
	{
		return m_focused;
	}

	public override void _UnhandledInput(InputEvent input_event)
	{
		if (input_event is InputEventMouseButton eventMouseButton)
		{
			// Both press and release release GUI focus, so spinboxes lose keyboard focus whenever
			// the 3D view is clicked.
			if (input_event.IsPressed() || input_event.IsReleased())
			{
				//Prevents h index calc boxes and other spinboxes etc that SPECIFICALLY use gui input from losing their released input to this
				GetViewport().GuiReleaseFocus();
				
				if (eventMouseButton.ButtonIndex == MouseButton.Left && input_event.IsReleased())
				{
					//if moving the gizmo, cancel if it is
					if (m_prev_gizmo_editing)
					{
						return;
					}
					//if mouse pos is within navbar region, cancel
					else if(m_navbar.Visible && eventMouseButton.Position.Y <= Navbar.NAVBAR_HEIGHT)
					{
						return;
					}

					//check if anything was hit, deselect
					var ray = m_camera.RaycastFromCamera(GetViewport().GetMousePosition(), true, false, DEVICE_COLLISION_MASK, null, Camera3D.FAR_DISTANCE);
					//ASSUMPTION: nothing clickable lies beyond the ray's termination distance of 4000, otherwise clicking it will deselect
					//if nothing is hit, then deselect whatever there is
					if (ray.Count == 0)
					{
						// Only an empty ray clears focus; clicking another item is left to that
						// item's own click handling.
						SelectFocus(null);
					}
				}
			}
		}
	}

	public void UpdateGizmoMode(Gizmo3D.ToolMode mode)
	{
		m_gizmo.Mode = mode;
	}
}
