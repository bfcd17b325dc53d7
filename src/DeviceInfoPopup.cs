/*
 * Shows a popup of live readings for one device, identified by serial number and looked up in the
 * device manager. The constructor picks an anchor or a non-anchor row set from the device settings
 * and builds each row as a label beside a value. _Process then refreshes those values every frame
 * from the device's position stats, sensor stats and status. The device dictionary is read under
 * the manager's mutex, but the lock is held only for the lookup. The Flags row opens a separate
 * flags popup through the navbar.
 */
using System;
using Godot;

public partial class DeviceInfoPopup : Popup, IDeviceLinked
{
    /// <summary>
    /// Serial of the shown device, used for each dictionary lookup and passed on when the flags
    /// popup is opened.
    /// </summary>
    public uint m_device_serial_num { get; set; }

    VBoxContainer m_modal_container;
    DeviceManager m_device_manager;

    /// <summary>
    /// Text colour shared by every label this popup creates.
    /// </summary>
    private Color FONT_COLOR = Godot.Colors.Black;
    /// <summary>
    /// Kept so _Process can disable it when the device reports no status.
    /// </summary>
    Button m_flags_button;

    Label m_accelerometer_label;
    Label m_gyroscope_label;
    Label m_magnetometer_label;
    Label m_quaternion_label;
    Label m_position_label;
    Label m_packet_recv_label;
    Label m_average_label;
    Label m_std_dev_label;
    Label m_total_dev_label;
    Label m_sync_label;
    Label m_connectivity_label;
    Label m_quality_label;
    Label m_anchor_count_label;
    Image m_low_battery_icon;
    Image m_collision_icon;

    Label m_memory_label;
    Label m_time_label;
    Label m_battery_label;
    Label m_device_temperature_label;
    Label m_processor_label;
    Label m_missed_phased_packets_label;
    Label m_missed_recovery_packets_label;
    private const string LOW_BATTERY_IMAGE_PATH = "Assets/Battery.png";
    private const string BOUNDING_ZONE_COLLISION_PATH = "Assets/Collision_icon.png";

    /// <summary>
    /// Set once in the constructor and never recomputed. Only the matching rows exist, so the
    /// labels of the other role stay null and must not be touched.
    /// </summary>
    bool m_is_anchor;
    Navbar m_navbar;

    public enum GRAPH_NAMES
    {
        Empty,
        Pressure,
        Temperature,
        Accelerometer,
        Gyroscope,
        Magnetometer,
        Quaternion
    }

    /// <summary>
    /// Produced by GetPositionStats and turned into text by SetSyncText.
    /// </summary>
    public enum SYNC_STATE
    {
        None,
        Tx,
        Rx,
        TxAndRx
    }

    /// <summary>
    /// Produced by GetPositionStats and turned into text by SetConnectivityText.
    /// </summary>
    public enum CONNECTIVITY_STATE
    {
        None,
        Uwb,
        Eth,
        UwbAndEth
    }

    public DeviceInfoPopup(uint serial_number, DeviceManager devices, Navbar navbar) : base(1.0f, 1.0f, false)
    {
        m_device_serial_num = serial_number;
        m_device_manager = devices;
        m_navbar = navbar;

        m_title_label.Text = "Info - " + SerialNumber.ToString(m_device_serial_num);

        m_is_anchor = false;

        // A serial that is not in the dictionary yet falls back to the non-anchor layout.
        if (m_device_manager.m_device_dict.ContainsKey(m_device_serial_num))
        {
            m_is_anchor = m_device_manager.m_device_dict[m_device_serial_num].m_settings.IsAnchor();
        }

        if (m_is_anchor)
        {
            // Rows appear in the panel in the order they are added here, so reordering these calls
            // reorders the popup.
            AddHorizontalLabelAndValue("Position:", out m_position_label);
            AddHorizontalLabelAndValue("Synchronization:", out m_sync_label);
            AddHorizontalLabelAndValue("Connectivity:", out m_connectivity_label);
        }
        else
        {
            AddHorizontalLabelAndValue("Packets:", out m_packet_recv_label);
            AddHorizontalLabelAndValue("Average:", out m_average_label);
            AddHorizontalLabelAndValue("Std Dev:", out m_std_dev_label);
            AddHorizontalLabelAndValue("Tot Dev:", out m_total_dev_label);
            AddHorizontalLabelAndValue("Quality:", out m_quality_label);
            AddHorizontalLabelAndValue("Anchors Used:", out m_anchor_count_label);
        }

        // These status and sensor rows are added for both roles.
        AddHorizontalLabelAndValue("Memory Free:", out m_memory_label);
        AddHorizontalLabelAndValue("Minutes Remaining:", out m_time_label);
        AddHorizontalLabelAndValue("Battery Percentage:", out m_battery_label);
        AddHorizontalLabelAndValue("Device Temperature:", out m_device_temperature_label);
        AddHorizontalLabelAndValue("Processor Usage:", out m_processor_label);
        AddHorizontalLabelAndValue("Missed Phased Packets:", out m_missed_phased_packets_label);
        AddHorizontalLabelAndValue("Missed Recovery Packets:", out m_missed_recovery_packets_label);

        AddHorizontalLabelAndButton("Flags:", out m_flags_button);
        AddHorizontalLabelAndValue("Accelerometer:", out m_accelerometer_label);
        AddHorizontalLabelAndValue("Gyroscope:", out m_gyroscope_label);
        AddHorizontalLabelAndValue("Magnetometer:", out m_magnetometer_label);
        AddHorizontalLabelAndValue("Quaternion:", out m_quaternion_label);
    }

    //-------------------------------------------------------------------------
    public override void _Process(double delta)
    {
        base._Process(delta);

        // The lock covers only the lookup and is released on both branches. The stats calls below
        // run on the device object without holding it.
        m_device_manager.m_device_mutex.Lock();
        if (m_device_manager.m_device_dict.TryGetValue(m_device_serial_num, out var device))
        {
            m_device_manager.m_device_mutex.Unlock();

            int device_packets = 0;
            int quality_count = 0;

            Vector3 pos_avg, pos_stddev, pos_totaldev;
            int anchor_count;
            SYNC_STATE synchronization;
            CONNECTIVITY_STATE connectivity;

            device.GetPositionStats(
                out device_packets,
                out pos_avg,
                out pos_stddev,
                out pos_totaldev,
                out quality_count,
                out anchor_count,
                out synchronization,
                out connectivity
            );

            // Only the branch matching the layout built in the constructor runs, because the
            // labels of the other role were never created.
            if (m_is_anchor)
            {
                // Components are printed as index 2, 0, 1. For example, a position of (1, 2, 3)
                // shows as "(3.000, 1.000, 2.000)".
                m_position_label.Text = $"({device.Position[2]:0.000}, {device.Position[0]:0.000}, {device.Position[1]:0.000})";
                SetSyncText(synchronization);
                SetConnectivityText(connectivity);
            }
            else
            {
                m_packet_recv_label.Text = device_packets.ToString();
                m_average_label.Text = pos_avg.ToString("F3");
                m_std_dev_label.Text = pos_stddev.ToString("F3");
                m_total_dev_label.Text = pos_totaldev.ToString("F3");
                // Shown as the quality count over the device's quality filter setting, for example
                // 7 and 10 give "7/10".
                m_quality_label.Text = quality_count.ToString() + "/" + device.m_settings.m_quality_filter.ToString();
                m_anchor_count_label.Text = anchor_count.ToString();
            }

            float device_temperature;
            Vector3 accelerometer;
            Gyroscope gyroscope;
            Vector3 magnetometer;
            DQuaternion quaternion;
            float pressure;

            // Pressure is read but no label shows it.
            device.Sensor.GetStats(
                out pressure,
                out device_temperature,
                out accelerometer,
                out gyroscope,
                out magnetometer,
                out quaternion
            );

            m_accelerometer_label.Text = accelerometer.ToString("F2");
            m_gyroscope_label.Text = gyroscope.ToString();
            m_magnetometer_label.Text = magnetometer.ToString("F2");
            m_quaternion_label.Text = quaternion.ToString();

            CdpDeviceStatus status;
            status = device.GetDeviceStatus();

            // No status / disabled flags
            if (status == null)
            {
                m_flags_button.Disabled = true;
                return;
            }
            m_flags_button.Disabled = false;

            // Each field is first written as a raw number with its unit. The sentinel checks below
            // must come after these writes, because they overwrite the text of any field that
            // reports its unknown value.
            m_memory_label.Text = status.mMemory.ToString() + " B";
            m_time_label.Text = status.mTimeRemaining.ToString();
            m_battery_label.Text = status.mBattery.ToString() + "%";
            m_device_temperature_label.Text = status.mTemperature.ToString() + "°C";
            m_processor_label.Text = status.mProcessor.ToString() + "%";
            m_missed_phased_packets_label.Text = status.mMissedPhasedPackets.ToString();
            m_missed_recovery_packets_label.Text = status.mMissedRecoveryPackets.ToString();

            // An unknown battery reading is shown as "No Battery", while the other unknown fields
            // say "Unknown".
            if (status.mBattery == CdpDeviceStatus.DEVICE_STATUS__BATTERY_UNKNOWN)
            {
                m_battery_label.Text = "No Battery";
            }
            if (status.mProcessor == CdpDeviceStatus.DEVICE_STATUS__PROCESSOR_UNKNOWN)
            {
                m_processor_label.Text = "Unknown";
            }
            if (status.mMemory == CdpDeviceStatus.DEVICE_STATUS__MEMORY_UNKNOWN)
            {
                m_memory_label.Text = "Unknown";
            }
            if (status.mTimeRemaining == CdpDeviceStatus.DEVICE_STATUS__TIME_UNKNOWN)
            {
                m_time_label.Text = "Unknown";
            }
            if (status.mTemperature == CdpDeviceStatus.DEVICE_STATUS__TEMPERATURE_UNKNOWN)
            {
                m_device_temperature_label.Text = "Unknown";
            }
        }
        else
        {
            m_device_manager.m_device_mutex.Unlock();
        }
        base._Process(delta);
    }
    //-------------------------------------------------------------------------
    public void SetSyncText(SYNC_STATE synchronization)
    {
        switch (synchronization)
        {
            case SYNC_STATE.None:
                {
                    m_sync_label.Text = "None";
                    break;
                }
            case SYNC_STATE.Tx:
                {
                    m_sync_label.Text = "Tx";
                    break;
                }
            case SYNC_STATE.Rx:
                {
                    m_sync_label.Text = "Rx";
                    break;
                }
            case SYNC_STATE.TxAndRx:
                {
                    m_sync_label.Text = "Tx+Rx";
                    break;
                }
        }
    }
    //-------------------------------------------------------------------------
    public void SetConnectivityText(CONNECTIVITY_STATE connectivity)
    {
        switch (connectivity)
        {
            case CONNECTIVITY_STATE.None:
                {
                    m_connectivity_label.Text = "None";
                    break;
                }
            case CONNECTIVITY_STATE.Eth:
                {
                    m_connectivity_label.Text = "ETH";
                    break;
                }
            case CONNECTIVITY_STATE.Uwb:
                {
                    m_connectivity_label.Text = "UWB";
                    break;
                }
            case CONNECTIVITY_STATE.UwbAndEth:
                {
                    m_connectivity_label.Text = "UWB+ETH";
                    break;
                }
        }
    }
    //-------------------------------------------------------------------------
    private void AddHorizontalLabelAndValue(string label_text, out Label label_to_set)
    {
        HBoxContainer labelValueContainer = new HBoxContainer();

        HBoxContainer subContainerLabel = new HBoxContainer();
        HBoxContainer subContainerValue = new HBoxContainer();

        // The value box expands to fill the remaining width and aligns its content to the end,
        // which pushes the value to the right edge with the label on the left.
        subContainerValue.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        subContainerValue.Alignment = BoxContainer.AlignmentMode.End;

        Label label = m_panel.CreateLabel(label_text, FONT_COLOR, HorizontalAlignment.Left);
        Label value = m_panel.CreateLabel("N/A", FONT_COLOR, HorizontalAlignment.Left);

        label_to_set = value;

        subContainerLabel.AddChild(label);
        subContainerValue.AddChild(value);

        labelValueContainer.AddChild(subContainerLabel);
        labelValueContainer.AddChild(subContainerValue);
        m_panel.AddChild(labelValueContainer); // Add to modal
    }

    /// <summary>
    /// Uses a disabled button only as a rounded grey background behind the row. The value label
    /// starts at "0" with a fixed minimum width.
    /// </summary>
    private void AddHorizontalLabelAndValueWithBackground(string label_text, out Label label_to_set)
    {
        Button button = new Button();

        button.Disabled = true; //Prevent button from being pressed
        button.CustomMinimumSize = new Vector2(300f, 25f);
        button.Pressed += () => { return; };
        // The disabled state gets the same style as normal, so the inactive button does not look
        // greyed out.
        button.AddThemeStyleboxOverride("disabled", CreateButtonStyleBox(Colors.LIGHT_GREY, Colors.BLACK));
        button.AddThemeStyleboxOverride("normal", CreateButtonStyleBox(Colors.LIGHT_GREY, Colors.BLACK));
        button.AddThemeStyleboxOverride("hover", CreateButtonStyleBox(Colors.LIGHT_GREY, Colors.LIGHT_GREY));
        button.AddThemeStyleboxOverride("pressed", CreateButtonStyleBox(Colors.DARK_GREY, Colors.BLACK));

        HBoxContainer labelValueContainer = new HBoxContainer();

        // The empty label only adds leading space inside the button.
        labelValueContainer.AddChild(new Label()); // Empty space for button spacings
        labelValueContainer.AddChild(m_panel.CreateLabel(label_text, FONT_COLOR, HorizontalAlignment.Left));
        Label value = m_panel.CreateLabel("0", FONT_COLOR, HorizontalAlignment.Left);
        value.SetSize(new Vector2(300f, 100f));
        value.CustomMinimumSize = new Vector2(200f, 20f);
        value.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;

        label_to_set = value;

        labelValueContainer.AddChild(value);

        button.AddChild(labelValueContainer);
        m_panel.AddChild(button); // Add to modal
    }

    /// <summary>
    /// Makes a flat box with the given fill and border colours, a 2 pixel border and a 10 pixel
    /// corner radius.
    /// </summary>
    private StyleBoxFlat CreateButtonStyleBox(Color color, Color border_color)
    {
        var styleBoxFlat = new StyleBoxFlat
        {
            BgColor = color,
            BorderColor = border_color
        };
        styleBoxFlat.SetBorderWidthAll(2);
        styleBoxFlat.SetCornerRadiusAll(10);
        return styleBoxFlat;
    }

    /// <summary>
    /// Lays the row out like AddHorizontalLabelAndValue, but with a "View" button on the right
    /// instead of a value label.
    /// </summary>
    private void AddHorizontalLabelAndButton(string label_text, out Button button)
    {
        HBoxContainer labelButtonContainer = new HBoxContainer();

        HBoxContainer subContainerLabel = new HBoxContainer();
        HBoxContainer subContainerValue = new HBoxContainer();

        subContainerValue.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        subContainerValue.Alignment = BoxContainer.AlignmentMode.End;

        Label label = m_panel.CreateLabel(label_text, FONT_COLOR, HorizontalAlignment.Left);

        // The callback captures this popup's serial, so each press asks the navbar for a flags
        // popup for the same device.
        Button _button = m_panel.CreateButton("View", () =>
        {
            m_navbar.CreateDeviceFlagsPopup(m_device_serial_num);
        });
        button = _button;

        labelButtonContainer.AddChild(subContainerLabel);
        labelButtonContainer.AddChild(subContainerValue);

        subContainerLabel.AddChild(label);
        subContainerValue.AddChild(_button);

        m_panel.AddChild(labelButtonContainer); // Add to modal
    }

    /// <summary>
    /// Loads the image at the given path as a texture and puts it before a label. The container is
    /// returned but not added to the panel, so the caller has to attach it.
    /// </summary>
    HBoxContainer CreateHorizontalImageAndLabel(string image_path, string label_text)
    {
        HBoxContainer imageLabelContainer = new HBoxContainer();

        TextureRect texture = new TextureRect();
        texture.Texture = GD.Load<Texture2D>(image_path);
        Label text_label = m_panel.CreateLabel(label_text, FONT_COLOR, HorizontalAlignment.Left);

        imageLabelContainer.AddChild(texture);
        imageLabelContainer.AddChild(text_label);

        return imageLabelContainer;
    }

}
