using Godot;
using Gizmo3DPlugin;

public partial class InputBehavior : Node
{

	private UserInterface m_ui;
	private Navbar m_navbar;
	private Main m_main;
	private RotationPivot m_rotation_pivot;
	private Camera3D m_camera;
	private MessageWindow m_message_window;
	private ObjectManager m_object_manager;
	private MeasurementManager m_measurement_manager;

	/// <summary>
	/// Resolves sibling nodes by relative path, so this node must sit beside UserInterface and
	/// Environment, with Main two levels up, or these lookups fail at startup.
	/// </summary>
	public override void _Ready()
	{
		m_ui = GetNode<UserInterface>("../UserInterface");
		m_navbar = m_ui.GetNode<Navbar>("Navbar");
		m_message_window = m_ui.GetNode<MessageWindow>("MessageWindow");

		m_main = GetNode<Main>("../../Main");
		m_rotation_pivot = GetNode<RotationPivot>("../Environment/RotationPivot");
		m_camera = GetNode<Camera3D>("../Environment/Camera3D");

		m_object_manager = GetNode<ObjectManager>("../Environment/ObjectManager");
		m_measurement_manager = GetNode<MeasurementManager>("../Environment/MeasurementManager");
	}

	/// <summary>
	/// Runs every frame; "Just" actions fire only on the frame of the transition, while "Pressed"
	/// checks stay true for as long as the key is held.
	/// </summary>
	public override void _Process(double delta)
	{
		// Close the navbar or remove controlled focus, but not while the `Ctrl` key is held down.
		if (Input.IsActionJustPressed("Escape") && !Input.IsActionPressed("Ctrl"))
		{
			m_navbar.HandleEscapeInput();
		}

		// Perform the following actions only if no GUI node is focused.
		if (GetViewport().GuiGetFocusOwner() == null)
		{
			// Don't switch to another object gizmo mode if `Ctrl` is held.
			if (Input.IsActionJustPressed("Translate") && !Input.IsActionPressed("Ctrl"))
			{
				m_main.UpdateGizmoMode(Gizmo3D.ToolMode.Move);
			}
			if (Input.IsActionJustPressed("Rotate") && !Input.IsActionPressed("Ctrl"))
			{
				m_main.UpdateGizmoMode(Gizmo3D.ToolMode.Rotate);
			}
			if (Input.IsActionJustPressed("Scale") && !Input.IsActionPressed("Ctrl"))
			{
				m_main.UpdateGizmoMode(Gizmo3D.ToolMode.Scale);
			}

			// Only remove selected measurement if no object is focused.
			// Otherwise, it conflicts with deleting said selected object, if one exists.
			if (Input.IsActionJustPressed("Delete") && !Input.IsActionPressed("Ctrl") &&
			m_main.GetFocusedItem() is not Object3D)
			{
				// Skipped while an Object3D has focus because the same Delete key removes the
				// selected object there.
				m_measurement_manager.DeleteSelectedMeasurement();
			}

			if (Input.IsActionJustPressed("Shift"))
			{
				// Runs only on the frame Shift goes down, so the pivot is set once before rotation
				// starts, not re-placed every frame.
				m_camera.UpdateRotationPivot();
			}

			// The keybinds ahead check for keys being held, and not "just" pressed.
			// Note that this part is responsible for setting all camera manipulation behavior.
			if (!Input.IsActionPressed("Shift") && !Input.IsActionPressed("Ctrl") && m_ui.FocusMode == Control.FocusModeEnum.None)
			{
				// Camera motion with no modifier held is limited to when the UI's focus mode is
				// None.
				m_camera.NothingHeld(delta);
			}
			else if (Input.IsActionPressed("Shift"))
			{
				// Shift takes precedence over Ctrl, so holding both rotates rather than rolls or
				// zooms.
				m_camera.ShiftHeld(delta);
				m_rotation_pivot.Visible = true;
			}
			else if (Input.IsActionPressed("Ctrl"))
			{
				m_camera.CtrlHeld(delta);
			}

			if (!Input.IsActionPressed("Shift"))
			{
				// Kept separate from the branch above so the pivot is also hidden when Ctrl alone
				// is held.
				m_rotation_pivot.Visible = false;
			}
			// If the key is no longer being held down/pressed in general
			if (Input.IsActionJustReleased("Shift"))
			{
				// This ensures the Node that was used to set the the current CameraPivot doesn't move, in case of user hitting Shift and then hitting a manual movement key.
				m_camera.m_rotation_point.SetPosition(m_camera.m_center.GlobalPosition);
			}

			// Acts on release, and only one of the two camera actions runs in a given frame.
			if (Input.IsActionJustReleased("TogglePerspective"))
			{
				m_camera.TogglePerspective();
			}
			else if (Input.IsActionJustReleased("ZoomFit"))
			{
				m_camera.ZoomToFit();
			}

			if (Input.IsActionJustPressed("ToggleMessageWindow") && !Input.IsActionPressed("Ctrl"))
			{
				m_message_window.ToggleVisibilityManually();
			}
		}
	}

	// Called only when _Input() doesn't process the event first.
	// This manages actions that shouldn't be processed while a Control node is focused, like a popup or line edit.
	public override void _UnhandledInput(InputEvent @event)
	{
		// Handle zooming in different cases based on whether mouse tracking is on or not.
		// The event itself is checked, so each wheel notch zooms once however many events arrive
		// in the frame.
		if (@event.IsActionReleased("ZoomOut") && !m_camera.m_mouse_click_held)
		{
			// Wheel zoom is ignored while the mouse button is held, so dragging and zooming don't
			// mix.
			m_camera.ZoomOut();
		}
		else if (@event.IsActionReleased("ZoomIn") && !m_camera.m_mouse_click_held)
		{
			m_camera.ZoomIn();
		}

		if (Input.IsActionJustPressed("MouseClick"))
		{
			m_camera.m_mouse_click_held = true;
			// Returning early keeps a press and release in the same event from clearing the flag
			// straight away.
			return;
		}
		else if (Input.IsActionJustReleased("MouseClick"))
		{
			m_camera.m_mouse_click_held = false;
			// Vector2.Inf marks that no previous mouse position exists, so the next drag starts
			// without a jump.
			m_camera.m_prev_mouse_pos = Vector2.Inf;
		}
	}
}
