using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class DeviceListPopup : Popup
{
    private DeviceManager m_devices;
    private Navbar m_navbar;
    private Main m_main;
    private Color FONT_COLOR = Godot.Colors.Black; // Color of the text.
    private ItemList m_anchor_list; // A list of all the active anchors.
    private ItemList m_tag_list; // A list of all the active tags.
    private CheckBox m_active_button; // A button that allows the user to select whether to only show active devices.
    private PanelContainer m_button_background; // Background of the Open Info Popup and Open Settings Popup button.
    private Label m_serial_label; // The label the holds the serial number of the selected item from the item lists.

    public DeviceListPopup(DeviceManager devices, Navbar navbar, Main main) : base()
    {
        // Initialize members
        m_devices = devices;
        m_navbar = navbar;
        m_main = main;
        m_title_label.Text = "Device List";
        
        // Anchor List Box
        var device_lists_vbox = new VBoxContainer();
        device_lists_vbox.AddChild(m_panel.CreateLabel("Anchors", FONT_COLOR));
        m_anchor_list = new ItemList();
        m_anchor_list.CustomMinimumSize = new Vector2(210, 140);
        // Picking an item both fills the serial label and moves the view to that device.
        m_anchor_list.ItemSelected += (idx) =>
        {
            UpdateSerialLabel(m_anchor_list.GetItemText((int)idx));
            FocusDevice();
        };
        device_lists_vbox.AddChild(m_anchor_list);

        // Tag List Box
        device_lists_vbox.AddChild(m_panel.CreateLabel("Tags", FONT_COLOR));
        m_tag_list = new ItemList();
        m_tag_list.CustomMinimumSize = new Vector2(210, 140);
        m_tag_list.ItemSelected += (idx) =>
        {
            UpdateSerialLabel(m_tag_list.GetItemText((int)idx));
            FocusDevice();
        };
        device_lists_vbox.AddChild(m_tag_list);

        // Active Button
        var active_checkbox_hbox = new HBoxContainer();
        m_active_button = m_panel.CreateCheckBox(true);
        active_checkbox_hbox.AddChild(m_active_button);
        active_checkbox_hbox.AddChild(m_panel.CreateLabel("Filter Inactive", FONT_COLOR));

        // Menu Buttons
        var info_btn = m_panel.CreateButton("Open Info Popup");
        info_btn.Pressed += () =>
        {
            m_navbar.CreateDeviceInfoPopup(SerialNumber.FromString(m_serial_label.Text));
        };
        info_btn.AddThemeFontSizeOverride("font_size", 15);

        var settings_btn = m_panel.CreateButton("Open Settings Popup");
        settings_btn.Pressed += () =>
        {
            m_navbar.CreateDeviceConfigPopup(SerialNumber.FromString(m_serial_label.Text));
        };
        settings_btn.AddThemeFontSizeOverride("font_size", 15);

        // Background for Menu Buttons and Serial Label
        m_button_background = new PanelContainer();
        m_button_background.CustomMinimumSize = new Vector2(170, 115);
        StyleBoxFlat style = new StyleBoxFlat();
        style.BorderColor = Colors.BLACK;
        style.BgColor = Colors.MEDIUM_GREY;
        style.SetBorderWidthAll(2);
        style.SetCornerRadiusAll(10);
        m_button_background.AddThemeStyleboxOverride("panel", style);

        // Menu buttons stem
        var menu_tree = new VBoxContainer();
        m_serial_label = m_panel.CreateLabel("", Colors.WHITE);
        menu_tree.AddChild(m_serial_label);
        menu_tree.AddChild(info_btn);
        menu_tree.AddChild(settings_btn);
        menu_tree.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        menu_tree.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        m_button_background.AddChild(menu_tree);

        // Active button and menu buttons
        var active_menu_tree = new VBoxContainer();
        active_menu_tree.AddChild(active_checkbox_hbox);
        active_menu_tree.AddChild(m_button_background);


        var base_hbox = m_panel.CreateHBox(new Vector2(300, 300));
        base_hbox.AddChild(device_lists_vbox);
        base_hbox.AddChild(active_menu_tree);

        m_panel.AddChild(base_hbox);
    }

    private void UpdateSerialLabel(string serial)
    {
        // Items read "serial - name", so only the text before the first space is kept; FocusDevice
        // and both popup buttons parse this label back into a serial.
        m_serial_label.Text = serial.Split(' ')[0];
    }

    public override void _Process(double delta)
    {
        base._Process(delta);
        // Both lists are rebuilt every frame, so the check box takes effect at once and devices
        // show up or vanish without a refresh button.
        UpdateLists();
        // The info and settings buttons stay hidden until a list item has been picked, because the
        // label starts empty.
        m_button_background.Visible = (m_serial_label.Text != "");
    }

    public void UpdateLists()
    {
        // Clear lists
        m_anchor_list.Clear();
        m_tag_list.Clear();
        // Store tags and anchors in their respective list
        List<string> anchor_strings = new(), tag_strings = new();
        // Only the snapshot copy is taken under the lock, so the formatting and sorting below run
        // without holding it.
        m_devices.m_device_mutex.Lock();
        var device_list = m_devices.m_device_dict.Values.ToList();
        m_devices.m_device_mutex.Unlock();

        foreach (var device in device_list)
        {
            // Null entries in the dictionary are skipped rather than shown as empty rows.
            if (device != null)
            {
                string serial = SerialNumber.ToString(device.m_serial_number);
                string name = (device.m_name == "" ? "" : " - " + device.m_name);
                // When the filter is off every device is listed; when it is on, only devices whose
                // IsInactive() is false are kept.
                if ((m_active_button.ButtonPressed && !device.IsInactive()) || m_active_button.ButtonPressed == false)
                {
                    if (device is Tag)
                    {
                        tag_strings.Add(serial + name);
                    }
                    else
                    {
                        anchor_strings.Add(serial + name);
                    }
                }
            }
        }

        // Both lists sort by the formatted text, so the order follows the serial string first and
        // the name after it.
        anchor_strings.Sort();
        tag_strings.Sort();
        
        foreach (var tag_string in tag_strings)
        {
            m_tag_list.AddItem(tag_string);
        }
        foreach (var anchor_string in anchor_strings)
        {
            m_anchor_list.AddItem(anchor_string);
        }
    }

    private void FocusDevice()
    {
        // Don't nav to device when nothing is selected
        uint serial = SerialNumber.FromString(m_serial_label.Text);
        // An empty label or a serial that is no longer in the dictionary leaves the view where it
        // is. The lookup is locked, as the network thread adds and removes devices.
        m_devices.m_device_mutex.Lock();
        m_devices.m_device_dict.TryGetValue(serial, out Device device);
        m_devices.m_device_mutex.Unlock();
        if (device == null)
            return;

        m_main.SelectFocus(device);
    }
}
