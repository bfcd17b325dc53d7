using Godot;

// Popup window in viewer that allows searching for devices and moving camera to the device.
public partial class FindDevicePopup : Popup
{
    // References to other important nodes.
    DeviceManager m_devices;
    Camera3D m_camera;
    MessageWindow m_log;
    Main m_main;

    // UI components.
    DeviceSearchBox m_search;
    Button m_button;
    CheckBox m_move_camera_checkbox;

    new Color FONT_COLOR = Colors.BLACK;

    // Amount to zoom in when focusing on a device when this feature is triggered.
    const float FIND_DEVICE_ZOOM = 25f;

    public FindDevicePopup(DeviceManager devices, Camera3D camera, MessageWindow log, Main main) :
        base(1.0f, 1.0f, true)
    {
        m_devices = devices;
        m_camera = camera;
        m_log = log;
        m_main = main;

        m_title_label.Text = "Find Device";

        HBoxContainer option_hbox = m_panel.CreateHBox(new Vector2(300f, 50f), 15);

        m_move_camera_checkbox = m_panel.CreateCheckBox(true);

        option_hbox.AddChild(m_panel.CreateLabel("Move Camera?", FONT_COLOR));
        option_hbox.AddChild(m_move_camera_checkbox);

        HBoxContainer choice_hbox = m_panel.CreateHBox(new Vector2(300f, 50f), 15);

        m_search = new DeviceSearchBox(m_devices, 110, () =>
        {
            FindDevice();

            // Enter in the search box would otherwise carry on as viewer input after the search
            // has run.
            GetViewport().SetInputAsHandled();
        });

        choice_hbox.AddChild(m_search);

        m_button = m_panel.CreateButton("Find");
        m_button.CustomMinimumSize = new Vector2(75f, 20f);
        m_button.SizeFlagsVertical = 0;
        // Unlike the search box callback, this path does not mark input as handled, since a button
        // press is already consumed by the GUI.
        m_button.Pressed += () => { FindDevice(); };

        choice_hbox.AddChild(m_button);

        // Add options and choice elements to layout.
        VBoxContainer layout_vbox = new();

        layout_vbox.AddChild(option_hbox);
        layout_vbox.AddChild(choice_hbox);

        m_panel.AddChild(layout_vbox);
    }

    public override void _Process(double delta)
    {
        base._Process(delta);

        // Check that text in search menu is a valid serial number for device in the scene and
        // disable find button if state doesn't hold.
        string text = m_search.GetText();
        uint serial = SerialNumber.FromString(text);

        // A serial is accepted only when the text is exactly 10 characters long and that serial is
        // present in the device dictionary; anything else keeps the Find button disabled.
        m_button.Disabled = ((text.Length != SerialNumber.SERIAL_STRING_LENGTH) || !m_devices.m_device_dict.ContainsKey(serial));
    }

    // Starts find device process.
    public void FindDevice()
    {
        // First convert the serial number to device serial number to find in scene's device
        // dictionary.
        string number = m_search.GetText();
        uint serial = SerialNumber.FromString(number);

        // The length check used for the button is not repeated here, so a search box submission
        // reaches this lookup with any text.
        if(m_devices.m_device_dict.ContainsKey(serial))
        {
            // This message mentions moving even when the checkbox is off and only selection takes
            // place.
            m_log.Print("Found and moved to device with serial number: " + number);

            // Only move camera to find device if checkbox is true.
            Device device = m_devices.m_device_dict[serial];
            if(m_move_camera_checkbox.ButtonPressed)
            {
                m_camera.FocusOnPoint(device.Position, FIND_DEVICE_ZOOM);
            }
            // Selection happens whether or not the camera moves.
            m_main.SelectFocus(device);
        }
        else
        {
            m_log.Print("Device with serial number " + number + " not found");
        }
    }

    // Method resolves topmost input event to prevent other nodes from interpreting as a viewer
    // interaction and consumes mouse input when the cursor is held on the search box.
    public override void _UnhandledInput(InputEvent @event)
    {
        // Only while some control holds GUI focus is a released left click consumed, so it does
        // not reach the scene as a viewer interaction.
        if(GetViewport().GuiGetFocusOwner() != null)
        {
            if((@event is InputEventMouseButton mouse) &&
               (mouse.ButtonIndex == MouseButton.Left) &&
               @event.IsReleased())
            {
                GetViewport().SetInputAsHandled();
            }
        }
    }
}
