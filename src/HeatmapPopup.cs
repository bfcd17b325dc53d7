using System;
using System.Collections.Generic;
using Godot;
using System.Text.RegularExpressions;
using System.Linq;

/// <summary>
/// Contains the logic governing graphical element interactions for the UWB Heatmap pop-up.
/// Attached to a node with the UWB Heatmap popup packed scene, handles UI logic and interacting with Device and DeviceManager objects.
/// </summary>
public partial class HeatmapPopup : Popup
{
    // List of UWB Legend
    public static readonly List<Tuple<float, string>> LEGEND_VALUES = new List<Tuple<float, string>>
    {
        // Legend values - maps values to UI text
        new Tuple<float, string>(1f, "90-100%"),
        new Tuple<float, string>(0.8f, "80-89%"),
        new Tuple<float, string>(0.7f, "70-79%"),
        new Tuple<float, string>(0.6f, "60-69%"),
        new Tuple<float, string>(0.5f, "50-59%"),
        new Tuple<float, string>(0.4f, "40-49%"),
        new Tuple<float, string>(0, "0-39%"),
    };

    private DeviceManager m_devices; // reference to DeviceManager
    private OptionButton m_dropdown; // Dropdown for heatmap focus selection
    private bool m_text_box_focused = false;

    // Layout and styling constants used to build the UI
    private const int SUB_OPTION_INDENTATION = 3;
    private Color FONT_COLOR = Godot.Colors.Black;
    private Vector2 SLIDER_MIN_SIZE = new Vector2(150, 10);

    /// <summary>
    /// Constructor governing the creation of the popup when instantiated
    /// </summary>
    /// <param name="devices">reference to DeviceManager</param>
    public HeatmapPopup(DeviceManager devices) : base(1f, 1f, false)
    {
        // Assign local-scope variable
        m_devices = devices;

        // Generate Title
        m_title_label.Text = "UWB Heatmap";

        // UWB Heatmap toggle row (row for this popup)
        HBoxContainer row_container = m_panel.CreateHBox(new Vector2(300, 300), 15);

        // Checkbox
        row_container.AddChild(m_panel.CreateLabel("Enable UWB Heatmap Mode", FONT_COLOR, HorizontalAlignment.Left)); // Title column
        CheckBox heatmap_checkbox = m_panel.CreateCheckBox(
            m_devices.m_heatmap_mode_active, // default if in heatmap mode already
            delegate (bool button_press)
            {
                // toggle heatmap mode
                m_devices.ToggleHeatmapMode(button_press);
                // The device dropdown only has an effect in heatmap mode, so it is enabled and
                // disabled together with the mode.
                m_dropdown.Disabled = !button_press;
            }
        );
        row_container.AddChild(heatmap_checkbox);

        // Add the row container that derives from the panel container
        m_panel.AddChild(row_container);

        // Heatmap device selection row (row for this popup)
        row_container = m_panel.CreateHBox(new Vector2(300, 300), 15);

        // Label
        row_container.AddChild(m_panel.CreateLabel("Selected Device:", FONT_COLOR, HorizontalAlignment.Left)); // Title column

        // Add the row container that derives from the panel container
        m_panel.AddChild(row_container);

        // Dropdown row
        row_container = m_panel.CreateHBox(new Vector2(300, 300), 15);

        // Create dropdown
        m_dropdown = new OptionButton();
        m_dropdown.CustomMinimumSize = new Vector2(300, 25);
        // Needs m_dropdown to exist and m_devices to be assigned, so it must stay after both.
        RefreshDeviceList(); // Initial device list population

        // Override max size for popup to prevent overflow
        m_dropdown.GetPopup().MaxSize = new Vector2I(9999, 200);

        // Connect item selection
        m_dropdown.ItemSelected += delegate (long idx)
        {
            // Item IDs are the device serial numbers, so the selected ID is the serial to focus;
            // "None" carries ID 0, which sets the focus to 0.
            uint id = (uint)m_dropdown.GetSelectedId();
            m_devices.SetHeatmapFocus(id);
        };

        // Disabled by default if not in heatmap mode
        m_dropdown.Disabled = !m_devices.m_heatmap_mode_active;

        // Add to row
        row_container.AddChild(m_dropdown);

        // Add the row container that derives from the panel container
        m_panel.AddChild(row_container);

        // Refresh Rate row
        m_panel.CreateHBox(new Vector2(300, 300), 15);
        LineEdit refresh_text_box = new LineEdit();
        // int.Parse throws on non-integer text; callers rely on the input having passed
        // Panel.INT_REGEX before this runs.
        System.Action<string> save_refresh_rate = delegate (string val) { m_devices.m_heatmap_refresh_rate = int.Parse(val); };
        string default_refresh_value = m_devices.m_heatmap_refresh_rate.ToString();
        // Rate is limited to 1-50 Hz in steps of 1; the default text must parse as a double for
        // the slider and as an int for the save action.
        LineEdit refresh_box_ref = AddSliderRow(m_panel, "Refresh Rate", "Hz", default_refresh_value, 1, 50, 1, save_refresh_rate, ref refresh_text_box, Panel.INT_REGEX);

        // Don't wait for the player to give input - reload the focus field if the player switches to a different field
        refresh_box_ref.FocusExited += delegate ()
        {
            // Leaving the box rewrites it from the stored rate, so partial or invalid text that
            // was never saved is discarded and the box shows the value actually in use.
            refresh_box_ref.Text = (m_devices.m_heatmap_refresh_rate).ToString();
            refresh_box_ref.AddThemeColorOverride("font_color", Colors.WHITE);
        };

        // add spacer
        m_panel.AddChild(new Label());

        // Create heatmap legend display
        m_panel.AddChild(CreateHeatmapLegend(m_devices));
    }

    /// <summary>
    /// Static so the legend can be built without an open popup; swatch colours come from the given
    /// manager, so they always match the colours drawn in the scene.
    /// </summary>
    public static PanelContainer CreateHeatmapLegend(DeviceManager device_manager)
    {
        // BELOW IS AN UGLY HANDMADE HEATMAP LEGEND
        PanelContainer heatmap_legend = new PanelContainer();
        heatmap_legend.CustomMinimumSize = new Vector2(300, 325);
        StyleBoxFlat panel_style_box = new StyleBoxFlat();
        panel_style_box.BorderColor = Colors.BLACK;
        panel_style_box.SetBorderWidthAll(2);
        panel_style_box.SetCornerRadiusAll(10);
        heatmap_legend.AddThemeStyleboxOverride("panel", panel_style_box);

        // Container for group of rows
        VBoxContainer rows = new VBoxContainer();
        rows.Alignment = BoxContainer.AlignmentMode.Center;
        rows.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        // One row per LEGEND_VALUES entry, in list order, so the legend reads from best (1.0) down
        // to worst (0).
        for (int legend_value_index = 0; legend_value_index < LEGEND_VALUES.Count; legend_value_index++)
        {
            HBoxContainer row = new HBoxContainer();
            row.Size = new Vector2(300, 300);
            row.AddThemeConstantOverride("separation", 15);

            // color swatch
            Godot.Panel color_swatch = new Godot.Panel();
            color_swatch.CustomMinimumSize = new Vector2(80, 20);
            StyleBoxFlat swatch_style_box = new StyleBoxFlat();
            // The colour is sampled at the lower edge of each band, e.g. 0.8 for "80-89%"; the top
            // band uses 1.0.
            swatch_style_box.BgColor = device_manager.CalculateHeatmapColor(LEGEND_VALUES[legend_value_index].Item1);
            swatch_style_box.SetBorderWidthAll(2);
            swatch_style_box.BorderColor = Colors.BLACK;
            color_swatch.AddThemeStyleboxOverride("panel", swatch_style_box);
            row.AddChild(color_swatch);

            // displayed text
            Label display_text = new Label();
            display_text.Text = LEGEND_VALUES[legend_value_index].Item2;
            display_text.AddThemeColorOverride("font_color", Colors.BLACK);
            row.AddChild(display_text);
            rows.AddChild(row);
        }

        // Create the row for INACTIVE
        HBoxContainer inactive_row = new HBoxContainer();
        inactive_row.Size = new Vector2(300, 300);
        inactive_row.AddThemeConstantOverride("separation", 15);

        Godot.Panel inactive_swatch = new Godot.Panel();
        inactive_swatch.CustomMinimumSize = new Vector2(80, 20);
        StyleBoxFlat inactive_style_box = new StyleBoxFlat();
        inactive_style_box.BgColor = Colors.INACTIVE;
        inactive_style_box.SetBorderWidthAll(2);
        inactive_style_box.BorderColor = Colors.BLACK;
        inactive_swatch.AddThemeStyleboxOverride("panel", inactive_style_box);
        inactive_row.AddChild(inactive_swatch);

        Label inactive_text = new Label();
        inactive_text.Text = "No Data Received";
        inactive_text.AddThemeColorOverride("font_color", Colors.BLACK);
        inactive_row.AddChild(inactive_text);
        rows.AddChild(inactive_row);

        // Create the row for status != 0
        HBoxContainer bad_row = new HBoxContainer();
        bad_row.Size = new Vector2(300, 300);
        bad_row.AddThemeConstantOverride("separation", 15);

        Godot.Panel bad_swatch = new Godot.Panel();
        bad_swatch.CustomMinimumSize = new Vector2(80, 20);
        StyleBoxFlat bad_style_box = new StyleBoxFlat();
        bad_style_box.BgColor = Colors.BAD;
        bad_style_box.SetBorderWidthAll(2);
        bad_style_box.BorderColor = Colors.BLACK;
        bad_swatch.AddThemeStyleboxOverride("panel", bad_style_box);
        bad_row.AddChild(bad_swatch);

        Label bad_text = new Label();
        bad_text.Text = "Bad Status Received";
        bad_text.AddThemeColorOverride("font_color", Colors.BLACK);
        bad_row.AddChild(bad_text);
        rows.AddChild(bad_row);

        // The rows hold the graded bands first, then "No Data Received", then "Bad Status
        // Received".
        heatmap_legend.AddChild(rows);
        return heatmap_legend;
    }

    public override void _Process(double delta)
    {
        base._Process(delta);
        RefreshDeviceList();
    }

    /// <summary>
    /// Runs every frame from _Process, so the dropdown is cleared and rebuilt each frame; the
    /// current focus is read first so the selection can be restored after Clear.
    /// </summary>
    private void RefreshDeviceList()
    {
        // Read before Clear, because clearing the dropdown drops its selection.
        uint current_selection = m_devices.GetHeatmapFocus();
        m_dropdown.Clear();
        // Copied to a list first, so sorting does not enumerate the live dictionary; tags come
        // first, then every device by serial number.
        List<KeyValuePair<uint, Device>> sorted_devices = m_devices.m_device_dict
            .ToList() // create a copy of the dictionary
            // put tags first
            .OrderBy(pair => (pair.Value is Tag) ? 0 : 1) // (lower number (tag true) then becomes first in the order)
            .ThenBy(pair => pair.Key) // order everything by serial number after that
            .ToList(); // put this back in a list for the dropdown to be created

        // first entry must be "None" (no device selected)
        m_dropdown.AddItem("None", 0); // ID 0 means device isn't in the manager

        // Populate dropdown with possible target devices
        int idxInDropdown = 1; // start after "None"
        // The tuple deconstruction uses KeyValuePair.Deconstruct; serial is unused, and the
        // device's own m_serial_number is used instead.
        foreach (var (serial, device) in sorted_devices)
        {
            string label = $"{SerialNumber.ToString(device.m_serial_number)} : {device.GetType()}";
            // The item ID is the serial cast to int, so serials above int.MaxValue wrap negative
            // and come back through the (uint) cast on selection.
            m_dropdown.AddItem(label, (int)device.m_serial_number);

            // If no listed device matches the current focus, nothing is selected here, so "None"
            // is shown after the rebuild.
            if (device.m_serial_number == current_selection) // select any focused devices
            {
                m_dropdown.Selected = idxInDropdown;
            }

            idxInDropdown += 1;
        }
    }

    /// <summary>
    /// Builds a header, an indented slider, a text box and a unit label. Slider and text stay in
    /// sync through the m_panel handlers, which also call the save action. The text box is returned
    /// and is also written through member_to_set.
    /// </summary>
    private LineEdit AddSliderRow(VBoxContainer row_container, string header_text, string label_text, string default_value, int min, int max, double steps, Action<string> update_device_settings_method, ref LineEdit member_to_set, Regex validation_sequence)
    {
        // Section title
        row_container.AddChild(m_panel.CreateLabel(header_text, Colors.BLACK, HorizontalAlignment.Left));

        // Create container that indents
        HBoxContainer indentation_container = m_panel.CreateIndentationContainer(SUB_OPTION_INDENTATION);
        row_container.AddChild(indentation_container);

        // Create HBox to package the text entry and the slider in one row
        VBoxContainer row = new VBoxContainer(); // holds slider and devices
        indentation_container.AddChild(row);
        BoxContainer slider_container = new HBoxContainer();
        row.AddChild(slider_container);

        // Build slider
        HSlider slider = m_panel.CreateSlider(min, max, steps, SLIDER_MIN_SIZE);
        // default_value must parse as a double, or this throws during construction.
        slider.Value = double.Parse(default_value);
        slider_container.AddChild(slider);

        // Overlay input (text navigation)
        LineEdit field_entry = new LineEdit();
        field_entry.Text = default_value;
        // Sets the caller's variable through ref to the created box, replacing whatever it held.
        member_to_set = field_entry; // store in member-field (sets reference)
        // Selecting all on focus lets a typed value replace the old one instead of being appended
        // to it.
        field_entry.SelectAllOnFocus = true;
        slider_container.AddChild(field_entry);

        // Define input handling
        slider.ValueChanged += delegate (double new_val)
        {
            m_panel.AlteredSlider(new_val, field_entry, update_device_settings_method);
        };

        field_entry.TextChanged += delegate (string new_text)
        {
            // min, max and validation_sequence are passed on so typed text can be checked against
            // the same range as the slider.
            m_panel.EnteredSliderInput(new_text, min, max, field_entry, slider, update_device_settings_method, validation_sequence);
        };

        // extra label added at the end that just describes the numerical value
        Label value_label = m_panel.CreateLabel(label_text, Colors.BLACK, HorizontalAlignment.Left);
        slider_container.AddChild(value_label);

        return field_entry;
    }
}
