/*
 * Shows the status flags of one device, found by serial number in a DeviceManager, as a hex value
 * and two Yes/No rows. The constructor builds one label row per value, keeps each value label and
 * fills them once. _Process refreshes them every frame. If the device is missing or has no status
 * yet, the labels keep their last text, which starts as N/A.
 */
using Godot;


public partial class DeviceFlagsPopup : Popup, IDeviceLinked
{
    public uint m_device_serial_num { get; set; }
    private Color FONT_COLOR = Godot.Colors.Black;

    private enum FLAGS
    {
        /// <summary>
        /// Bit masks into the status flags word; any other set bits appear only in the full hex
        /// field.
        /// </summary>
        POWERED = 1 << 0,
        CHARGING = 1 << 1,
    }

    private DeviceManager m_device_manager;
    private Label m_full_flags_label;
    private Label m_powered_label;
    private Label m_charging_label;

    public DeviceFlagsPopup(uint serial_number, DeviceManager device_manager) : base(1, 1, true)
    {
        m_device_serial_num = serial_number;
        m_device_manager = device_manager;

        m_title_label.Text = "Info - " + SerialNumber.ToString(m_device_serial_num);

        AddHorizontalLabelAndValue("Full Flags Field:", out m_full_flags_label);
        AddHorizontalLabelAndValue("Powered:", out m_powered_label);
        AddHorizontalLabelAndValue("Charging:", out m_charging_label);

        UpdateFlagStatus();
    }

    // Called every frame. 'delta' is the elapsed time since the previous frame.
    public override void _Process(double delta)
    {
        base._Process(delta);
        UpdateFlagStatus();
    }

    private void UpdateFlagStatus()
    {
        // The lock covers only the dictionary lookup; the device's status is read after unlocking.
        m_device_manager.m_device_mutex.Lock();
        bool is_valid_device = m_device_manager.m_device_dict.TryGetValue(m_device_serial_num, out Device device);
        m_device_manager.m_device_mutex.Unlock();

        if (!is_valid_device || device.GetDeviceStatus() == null)
            return;

        uint flags = device.GetDeviceStatus().mFlags;


        // X8 pads to eight uppercase hex digits: flags 3 shows as 00000003, and both rows show
        // Yes.
        m_full_flags_label.Text = flags.ToString("X8");
        uint is_powered = flags & (uint)FLAGS.POWERED;
        uint is_charging = flags & (uint)FLAGS.CHARGING;

        m_powered_label.Text = is_powered == 0 ? "No" : "Yes";
        m_charging_label.Text = is_charging == 0 ? "No" : "Yes";
    }

    private void AddHorizontalLabelAndValue(string label_text, out Label label_to_set)
    {
        HBoxContainer container = new HBoxContainer();
        HBoxContainer label1_container = new HBoxContainer();
        // This half expands and aligns to the end, so the value sits at the right edge while the
        // caption stays left.
        HBoxContainer label2_container = new HBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Alignment = BoxContainer.AlignmentMode.End
        };
        container.Alignment = BoxContainer.AlignmentMode.End;

        Label left_label = m_panel.CreateLabel(label_text, FONT_COLOR);
        Label right_label = m_panel.CreateLabel("N/A", FONT_COLOR);
        // The caller keeps this value label so each refresh can rewrite its text.
        label_to_set = right_label;

        container.AddChild(label1_container);
        container.AddChild(label2_container);
        label1_container.AddChild(left_label);
        label2_container.AddChild(right_label);
        m_panel.AddChild(container);
    }
}
