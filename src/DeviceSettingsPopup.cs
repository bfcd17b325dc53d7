using Godot;
using System;
using System.Text.RegularExpressions;

/// <summary>
/// A pop-up that allows the user to change global device settings in the SolrizoViewer app:
/// - Controls whether the serial number is displayed
/// - Scales the tags and anchors
/// - Time until tags are removed after losing signal
/// - Length of time tags remain in tag trails
/// - Number of packets to reduce noise in tag movement (higher value = more smoothing)
/// - The minimum quality filter users can set for tags
/// - Enables button to visibly represent the device orientation to the user
/// </summary>
public partial class DeviceSettingsPopup : Popup
{
    /// <summary>
    /// The index that corresponds to importing a new
    /// asset in the device model dropdowns.
    /// </summary>
    private const int NEW_ASSET_ID = 0;

    /// <summary>
    /// The index that corresponds to the default model
    /// in the device model dropdowns.
    /// </summary>
    private const int DEFAULT_MODEL_ID = 1;

    /// <summary>
    /// The text shown for the default model in the
    /// device model dropdowns and labels.
    /// </summary>
    private const string DEFAULT_MODEL_TEXT = "Default Model";

    /// <summary>
    /// The size of the header labels for each group of
    /// settings in this menu.
    /// </summary>
    private const int HEADER_FONT_SIZE = 18;

    /// <summary>
    /// The horizontal separation between the huds that make
    /// up the popup, intended to give distinct separation between
    /// the groups of settings.
    /// </summary>
    private const int HORIZONTAL_SEPARATION = 30;

    /// <summary>
    /// The vertical separation between the elements in each
    /// hud, used to give enough spacing for not only the header
    /// label but also the check boxes or sliders.
    /// </summary>
    private const int VERTICAL_SEPARATION = 25;

    /// <summary>
    /// The horizontal offset from the start of the hud where the
    /// group of settings start. Intended to visibly separate the
    /// header label with its respective settings.
    /// </summary>
    private const int SUB_OPTION_INDENTATION = 3;

    /// <summary>
    /// The valid range of label times for devices being removed.
    /// Used when initializing the slider for this specific setting.
    /// </summary>
    private readonly int[] TAG_TIME_UNTIL_RANGE = {1, 3600};

    /// <summary>
    /// The valid range of trail lengths for devices. Used
    /// when initializing the slider for this specific setting.
    /// </summary>
    private readonly int[] TAG_TRAIL_LENGTH_RANGE = {0, 10};

    /// <summary>
    /// The valid range of smoothing intensity for tags. Used
    /// when initializing the slider for this specific setting.
    /// </summary>
    private readonly int[] TAG_SMOOTHING_RANGE = {1, 250};

    /// <summary>
    /// The valid range of quality filters for tags. Used
    /// when initializing the slider for this specific setting.
    /// </summary>
    private readonly int[] TAG_QUALITY_FILTER_RANGE = {1, 10000};

    /// <summary>
    /// The minimum size for every slider to let the slider
    /// column have some sort of width.
    /// </summary>
    private Vector2 SLIDER_MIN_SIZE = new Vector2(150f, 10f);

    /// <summary>
    /// The default color for input fields and descriptive
    /// text across this hud.
    /// </summary>
    private readonly Color FONT_COLOR = Godot.Colors.Black;

    /// <summary>
    /// Which of the three check boxes are selected for a triple check box group.
    /// </summary>
    private enum CHECKBOX_STATE
    {
        ALL,
        TAG,
        ANCHOR,
        NONE
    }

    /// <summary>
    /// The setting that a triple check box group controls.
    /// </summary>
    private enum CHECKBOX_TYPE
    {
        PROJECTIONS,
        PROJECTION_LINES,
        SERIAL_NUMBERS
    }

    private DeviceManager m_device_manager;
    private Navbar m_navbar;
    private ConfigLoader m_config_loader;
    private LineEdit m_tag_size;
    private LineEdit m_anchor_size;
    private LineEdit m_tag_time_until_gray;
    private LineEdit m_tag_time_until_remove;
    private LineEdit m_tag_trail_length;
    private LineEdit m_tag_smoothing;
    private LineEdit m_quality_filter;
    private CheckBox m_orientation_display;
    /// <summary>
    /// Cached results of the triple check boxes. Only m_serial_numbers drives any device behaviour
    /// here.
    /// </summary>
    private CHECKBOX_STATE m_projections;
    private CHECKBOX_STATE m_projection_lines;
    private CHECKBOX_STATE m_serial_numbers;
    private Label m_tag_size_label;
    private Label m_anchor_size_label;
    private Label m_anchor_model_label;
    private Label m_tag_model_label;
    private OptionButton m_anchor_asset_dropdown;
    private OptionButton m_tag_asset_dropdown;
    private Button m_anchor_browse_button;
    private Button m_tag_browse_button;

    /// <summary>
    /// Creates the popup with all the settings options when
    /// it opens. Sets the default state of any override or
    /// other variables.
    /// </summary>
    /// <param name="device_manager">The device manager used to read/write device settings.</param>
    /// <param name="navbar">The navbar to trigger the file dialog for importing assets.</param>
    /// <param name="config">The config loader used to read device model assets.</param>
    public DeviceSettingsPopup(
        DeviceManager device_manager,
        Navbar navbar,
        ConfigLoader config) : base(1f, 1f, false)
    {
        m_title_label.Text = "Global Device Settings";
        m_device_manager = device_manager;
        m_navbar = navbar;
        m_config_loader = config;

        m_panel.AddThemeConstantOverride("separation", VERTICAL_SEPARATION);

        // Split into two columns - the left one accounting for the visual settings,
        // and the right one accounts for all the physical settings
        HBoxContainer left_and_right = new HBoxContainer();
        left_and_right.AddThemeConstantOverride("separation", HORIZONTAL_SEPARATION);
        m_panel.AddChild(left_and_right);

        VBoxContainer serial_number = CreateTripleCheckBox(
            "Serial Numbers",
            CHECKBOX_TYPE.SERIAL_NUMBERS);
        
        VBoxContainer left_column = new VBoxContainer();
        left_and_right.AddChild(left_column);
        left_column.AddChild(serial_number);

        Label orientation_label = m_panel.CreateLabel(
            "Orientation Display",
            FONT_COLOR,
            HorizontalAlignment.Left);
        orientation_label.AddThemeFontSizeOverride("font_size", HEADER_FONT_SIZE);
        left_column.AddChild(orientation_label);

        HBoxContainer orientation_option = m_panel.CreateIndentationContainer(SUB_OPTION_INDENTATION);
        left_column.AddChild(orientation_option);

        VBoxContainer orientation_column = new VBoxContainer();
        orientation_option.AddChild(orientation_column);

        HBoxContainer orientation_row = new HBoxContainer();
        CheckBox orientation_display_check_box = m_panel.CreateCheckBox(m_device_manager.m_orientation_display_active,
            (bool button_press) => {
                m_device_manager.ToggleOrientationDisplay(button_press);
            }
        );
        m_orientation_display = orientation_display_check_box;

        orientation_row.AddChild(orientation_display_check_box);
        Label orientation_checkbox_label = m_panel.CreateLabel(
            "Enabled",
            FONT_COLOR,
            HorizontalAlignment.Left);
        
        orientation_row.AddChild(orientation_checkbox_label);
        orientation_column.AddChild(orientation_row);

        // Creates the device resizing column
        VBoxContainer device_resizing_column = new VBoxContainer();
        Label device_resizing_label = m_panel.CreateLabel(
            "Device Resizing",
            FONT_COLOR,
            HorizontalAlignment.Left);
        // Pass lets mouse events fall through the header to the controls behind it.
        device_resizing_label.MouseFilter = Control.MouseFilterEnum.Pass;
        device_resizing_label.AddThemeFontSizeOverride("font_size", HEADER_FONT_SIZE);
        device_resizing_column.AddChild(device_resizing_label);

        HBoxContainer device_resizing_option = m_panel.CreateIndentationContainer(SUB_OPTION_INDENTATION);
        device_resizing_column.AddChild(device_resizing_option);

        VBoxContainer resizing_column = new VBoxContainer();
        device_resizing_option.AddChild(resizing_column);

        HBoxContainer auto_scale_row = m_panel.CreateHBox(new Vector2(300, 300));
        Label auto_scale_checkbox_label = m_panel.CreateLabel(
            "Auto-Scale: ",
            FONT_COLOR,
            HorizontalAlignment.Left);
        auto_scale_checkbox_label.AddThemeFontSizeOverride("font_size", HEADER_FONT_SIZE);
        auto_scale_row.AddChild(auto_scale_checkbox_label);

        // Create the auto scale check box
        CheckBox auto_scale_check_box = m_panel.CreateCheckBox(device_manager.m_global_settings.m_auto_scale_devices,
            (bool button_press) => {
                device_manager.ToggleAutoScaling(button_press);

                // Toggles the editable text fields and labels so that the
                // user is able to see when auto scaling is off and on
                m_tag_size.Editable = !m_device_manager.m_global_settings.m_auto_scale_devices;
                m_anchor_size.Editable = !m_device_manager.m_global_settings.m_auto_scale_devices;
                if (m_device_manager.m_global_settings.m_auto_scale_devices) {
                    m_tag_size.TooltipText = "Turn off auto scaling to resize the tags and anchors.";
                    m_anchor_size.TooltipText = "Turn off auto scaling to resize the tags and anchors.";

                    m_tag_size_label.AddThemeColorOverride("font_color", Colors.DARK_GREY);
                    m_anchor_size_label.AddThemeColorOverride("font_color", Colors.DARK_GREY);
                } else {
                    m_tag_size.TooltipText = "";
                    m_anchor_size.TooltipText = "";

                    m_tag_size_label.AddThemeColorOverride("font_color", FONT_COLOR);
                    m_anchor_size_label.AddThemeColorOverride("font_color", FONT_COLOR);
                }
            }
        );
        auto_scale_row.AddChild(auto_scale_check_box);
        resizing_column.AddChild(auto_scale_row);
        
        // The initial colour must match the greyed style set by the auto-scale toggle, so the
        // labels look right before the first toggle.
        m_tag_size_label = m_panel.CreateLabel(
            "Tag Size Scale:",
            m_device_manager.m_global_settings.m_auto_scale_devices ? Colors.DARK_GREY : FONT_COLOR,
            HorizontalAlignment.Left);
        m_tag_size_label.AddThemeFontSizeOverride("font_size", HEADER_FONT_SIZE);
        resizing_column.AddChild(m_tag_size_label);
        LineEdit tag_size_entry = new LineEdit();
        m_tag_size = tag_size_entry;
        
        tag_size_entry.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        m_tag_size.Text = m_device_manager.m_global_settings.m_tag_scale.ToString();
        m_tag_size.TextChanged += (new_text) => {
            // A value is accepted only if it matches the number pattern and is strictly positive.
            // Zero or negative scales are shown in the invalid colour and never applied. Each
            // valid keystroke updates the settings immediately, for example typing "1.5" applies 1
            // and then 1.5.
            if (Panel.INT_OR_FLOAT_REGEX.IsMatch(new_text) && float.Parse(new_text) > 0) {
                DeviceSettings new_settings = m_device_manager.m_global_settings.Copy();
                float val = float.Parse(new_text);
                new_settings.m_tag_scale = val;
                m_device_manager.UpdateGlobalDeviceSettings(new_settings);

                m_tag_size.AddThemeColorOverride("font_color", Colors.WHITE);
            } else {
                m_tag_size.AddThemeColorOverride("font_color", Colors.INVALID_TEXT_COLOR);
            }
        };
        // On leaving the field, the text goes back to the last value that was applied. Invalid
        // text left in the box is discarded.
        m_tag_size.FocusExited += () => {
            // Reset to actual values on focus lost
            m_tag_size.Text = m_device_manager.m_global_settings.m_tag_scale.ToString();
            m_tag_size.AddThemeColorOverride("font_color", Colors.WHITE);
        };

        // Disable if currently enabled when created
        m_tag_size.Editable = !m_device_manager.m_global_settings.m_auto_scale_devices;
        m_tag_size.TooltipText = m_device_manager.m_global_settings.m_auto_scale_devices ? "Turn off auto scaling to resize the tags and anchors." : "";

        resizing_column.AddChild(tag_size_entry);

        m_anchor_size_label = m_panel.CreateLabel(
            "Anchor Size Scale:",
            m_device_manager.m_global_settings.m_auto_scale_devices ? Colors.DARK_GREY : FONT_COLOR,
            HorizontalAlignment.Left);
        m_anchor_size_label.AddThemeFontSizeOverride("font_size", HEADER_FONT_SIZE);
        resizing_column.AddChild(m_anchor_size_label);
        LineEdit anchor_size_entry = new LineEdit();
        m_anchor_size = anchor_size_entry;
        
        anchor_size_entry.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        m_anchor_size.Text = m_device_manager.m_global_settings.m_anchor_scale.ToString();
        m_anchor_size.TextChanged += (new_text) => {
            if (Panel.INT_OR_FLOAT_REGEX.IsMatch(new_text) && float.Parse(new_text) > 0) {
                DeviceSettings new_settings = m_device_manager.m_global_settings.Copy();
                float val = float.Parse(new_text);
                new_settings.m_anchor_scale = val;
                m_device_manager.UpdateGlobalDeviceSettings(new_settings);

                m_anchor_size.AddThemeColorOverride("font_color", Colors.WHITE);
            } else {
                m_anchor_size.AddThemeColorOverride("font_color", Colors.INVALID_TEXT_COLOR);
            }
        };
        m_anchor_size.FocusExited += () => {
            // Reset to actual values on focus lost
            m_anchor_size.Text = m_device_manager.m_global_settings.m_anchor_scale.ToString();
            m_anchor_size.AddThemeColorOverride("font_color", Colors.WHITE);
        };

        // Disable if currently enabled when created
        m_anchor_size.Editable = !m_device_manager.m_global_settings.m_auto_scale_devices;
        m_anchor_size.TooltipText = m_device_manager.m_global_settings.m_auto_scale_devices ? "Turn off auto scaling to resize the tags and anchors." : "";

        resizing_column.AddChild(anchor_size_entry);

        left_and_right.AddChild(device_resizing_column);

        // Creates the right column
        VBoxContainer right_column = new VBoxContainer();
        // These rows go straight onto the panel below the two-column row. So the right column and
        // spacing containers stack vertically rather than sitting beside the left column.
        m_panel.AddChild(right_column);

        LineEdit time_until_gray_entry = AddSliderRow(
            right_column,
            "Tag Time Until Gray",
            "Wait Time:",
            "seconds",
            m_device_manager.m_global_settings.m_tag_time_until_gray.ToString(),
            TAG_TIME_UNTIL_RANGE[0],
            TAG_TIME_UNTIL_RANGE[1],
            1,
            UpdateTagTimeUntilGray,
            ref m_tag_time_until_gray,
            Panel.INT_REGEX);
        time_until_gray_entry.FocusExited += () => {
            // Reset to actual values on focus lost
            time_until_gray_entry.Text = m_device_manager.m_global_settings.m_tag_time_until_gray.ToString();
            time_until_gray_entry.AddThemeColorOverride("font_color", Colors.WHITE);
        };

        VBoxContainer spacing_container = new VBoxContainer();
        m_panel.AddChild(spacing_container);

        LineEdit time_until_remove_entry = AddSliderRow(
            spacing_container,
            "Tag Time Until Remove",
            "Wait Time:",
            "seconds",
            m_device_manager.m_global_settings.m_tag_time_until_remove.ToString(),
            TAG_TIME_UNTIL_RANGE[0],
            TAG_TIME_UNTIL_RANGE[1],
            1,
            UpdateTagTimeUntilRemove,
            ref m_tag_time_until_remove,
            Panel.INT_REGEX);
        time_until_remove_entry.FocusExited += () => {
            // Reset to actual values on focus lost
            time_until_remove_entry.Text = m_device_manager.m_global_settings.m_tag_time_until_remove.ToString();
            time_until_remove_entry.AddThemeColorOverride("font_color", Colors.WHITE);
        };

        VBoxContainer spacing_container2 = new VBoxContainer();
        m_panel.AddChild(spacing_container2);

        LineEdit trail_box = AddSliderRow(
            spacing_container2,
            "Tag Trails",
            "Length Global Default:",
            "seconds",
            m_device_manager.m_global_settings.m_tag_trail_length.ToString(),
            TAG_TRAIL_LENGTH_RANGE[0],
            TAG_TRAIL_LENGTH_RANGE[1],
            1,
            UpdateTrailLength,
            ref m_tag_trail_length,
            Panel.INT_OR_FLOAT_REGEX);
        trail_box.FocusExited += () => {
            // Reset to actual values on focus lost
            trail_box.Text = m_device_manager.m_global_settings.m_tag_trail_length.ToString();
            trail_box.AddThemeColorOverride("font_color", Colors.WHITE);
        };

        VBoxContainer spacing_container3 = new VBoxContainer();
        m_panel.AddChild(spacing_container3);

        LineEdit smoothing_box = AddSliderRow(
            spacing_container3,
            "Tag Smoothing",
            "Global Default Smoothing:",
            "packets",
            m_device_manager.m_global_settings.m_tag_smoothing.ToString(),
            TAG_SMOOTHING_RANGE[0],
            TAG_SMOOTHING_RANGE[1],
            1,
            UpdateSmoothing,
            ref m_tag_smoothing,
            Panel.INT_REGEX);
        smoothing_box.FocusExited += () => {
            // Reset to actual values on focus lost
            smoothing_box.Text = m_device_manager.m_global_settings.m_tag_smoothing.ToString();
            smoothing_box.AddThemeColorOverride("font_color", Colors.WHITE);
        };

        VBoxContainer spacing_container4 = new VBoxContainer();
        m_panel.AddChild(spacing_container4);
        LineEdit quality_box = AddSliderRow(
            spacing_container4,
            "Quality Filter",
            "Min Quality Allowed:",
            "",
            m_device_manager.m_global_settings.m_quality_filter.ToString(),
            TAG_QUALITY_FILTER_RANGE[0],
            TAG_QUALITY_FILTER_RANGE[1],
            1,
            UpdateQualityFilter,
            ref m_quality_filter,
            Panel.INT_REGEX);
        quality_box.FocusExited += () => {
            // Reset to actual values on focus lost
            quality_box.Text = m_device_manager.m_global_settings.m_quality_filter.ToString();
            quality_box.AddThemeColorOverride("font_color", Colors.WHITE);
        };

        VBoxContainer right_column_2 = new VBoxContainer();
        Label device_model_header_label =
            m_panel.CreateLabel(
                "Device Model",
                FONT_COLOR,
                HorizontalAlignment.Left);
        device_model_header_label.AddThemeFontSizeOverride("font_size", HEADER_FONT_SIZE);
        right_column_2.AddChild(device_model_header_label);

        HBoxContainer tag_model_label_container = new HBoxContainer();
        // Fixed gap between the caption and the model path shown next to it.
        tag_model_label_container.AddThemeConstantOverride("separation", 20);

        Label tag_model_label =
            m_panel.CreateLabel(
                "Tag Model:",
                FONT_COLOR,
                HorizontalAlignment.Left);
        tag_model_label_container.AddChild(tag_model_label);

        m_tag_model_label = m_panel.CreateLabel(
            m_device_manager.m_global_settings.m_tag_model_path == "" ?
                DEFAULT_MODEL_TEXT :
                m_device_manager.m_global_settings.m_tag_model_path,
            FONT_COLOR,
            HorizontalAlignment.Left);
        tag_model_label_container.AddChild(m_tag_model_label);
        right_column_2.AddChild(tag_model_label_container);

        HBoxContainer tag_row = new HBoxContainer();
        m_tag_browse_button = m_panel.CreateButton("Browse", null);
        m_tag_browse_button.Visible = false;
        m_tag_browse_button.Pressed += () => {
            FileDialog file_dialog = m_navbar.CreateFileDialog(
                FileDialog.FileModeEnum.OpenFile,
                ConfigLoader.SUPPORTED_MODEL_TYPES,
                null);
            file_dialog.FileSelected += (path) => {
                // The size check takes priority. A file that is both large and high in vertices
                // shows only the size warning. Each warning imports only if the user presses
                // Continue.
                if (m_config_loader.IsLargeAsset(path)) {
                    m_panel.CreateAcceptDialog(
                        "Warning",
                        new Vector2I(200, 100),
                        $"Asset Size Exceeds {100:n0} MB,\nLoad Times May Increase",
                        "Continue",
                        () => { ImportMesh(path, is_tag:true); }
                    );
                } else if (m_config_loader.IsLargeVertexCount(path)) {
                    m_panel.CreateAcceptDialog(
                        "Warning",
                        new Vector2I(200, 100),
                        $"Model Vertex Count Exceeds {ConfigLoader.LARGE_VERTEX_COUNT:n0},\nLoad Times May Increase",
                        "Continue",
                        () => { ImportMesh(path, is_tag:true); }
                    );
                } else {
                    ImportMesh(path, is_tag:true);
                }
            };
            file_dialog.Show();
        };
        m_tag_asset_dropdown = new OptionButton();
        m_tag_asset_dropdown.CustomMinimumSize = new Vector2(300, 0);
        m_tag_asset_dropdown.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        m_tag_asset_dropdown.ItemSelected += (long idx) => {
            // Picking Import New Asset only reveals the Browse button. The actual import happens
            // when a file is chosen through it, so this handler returns without loading a mesh.
            if (m_tag_asset_dropdown.GetItemId((int)idx) == NEW_ASSET_ID) {
                m_tag_browse_button.Visible = true;
                return;
            } else {
                m_tag_browse_button.Visible = false;
            }

            // The visible item text serves as the path to load. For the default entry it is
            // DEFAULT_MODEL_TEXT, which ImportMesh treats as the built-in mesh.
            ImportMesh(
                m_tag_asset_dropdown.GetItemText((int)idx),
                is_tag: true);
        };

        // This list is replaced by UpdateAssetDropdowns once the anchor dropdown exists. That
        // method also needs m_anchor_asset_dropdown, so it can only run after both dropdowns are
        // created.
        m_tag_asset_dropdown.AddItem("Import New Asset", NEW_ASSET_ID);
        
        foreach (string asset_name in m_config_loader.GetModelAssets()) {
            m_tag_asset_dropdown.AddItem(asset_name);
        }

        tag_row.AddChild(m_tag_asset_dropdown);
        tag_row.AddChild(m_tag_browse_button);
        right_column_2.AddChild(tag_row);

        HBoxContainer anchor_model_label_container = new HBoxContainer();
        anchor_model_label_container.AddThemeConstantOverride("separation", 20);

        Label anchor_model_label =
            m_panel.CreateLabel(
                "Anchor Model:",
                FONT_COLOR,
                HorizontalAlignment.Left);
        anchor_model_label_container.AddChild(anchor_model_label);

        m_anchor_model_label = m_panel.CreateLabel(
            m_device_manager.m_global_settings.m_anchor_model_path == "" ?
                DEFAULT_MODEL_TEXT :
                m_device_manager.m_global_settings.m_anchor_model_path,
            FONT_COLOR,
            HorizontalAlignment.Left);
        anchor_model_label_container.AddChild(m_anchor_model_label);
        right_column_2.AddChild(anchor_model_label_container);

        HBoxContainer anchor_row = new HBoxContainer();
        m_anchor_browse_button = m_panel.CreateButton("Browse", null);
        m_anchor_browse_button.Visible = false;
        m_anchor_browse_button.Pressed += () => {
            FileDialog file_dialog = m_navbar.CreateFileDialog(
                FileDialog.FileModeEnum.OpenFile,
                ConfigLoader.SUPPORTED_MODEL_TYPES,
                null);
            file_dialog.FileSelected += (path) => {
                if (m_config_loader.IsLargeAsset(path)) {
                    m_panel.CreateAcceptDialog(
                        "Warning",
                        new Vector2I(200, 100),
                        $"Asset Size Exceeds {100:n0} MB,\nLoad Times May Increase",
                        "Continue",
                        () => { ImportMesh(path, is_tag:false); }
                    );
                } else if (m_config_loader.IsLargeVertexCount(path)) {
                    m_panel.CreateAcceptDialog(
                        "Warning",
                        new Vector2I(200, 100),
                        $"Model Vertex Count Exceeds {ConfigLoader.LARGE_VERTEX_COUNT:n0},\nLoad Times May Increase",
                        "Continue",
                        () => { ImportMesh(path, is_tag:false); }
                    );
                } else {
                    ImportMesh(path, is_tag:false);
                }
            };
            file_dialog.Show();
        };
        m_anchor_asset_dropdown = new OptionButton();
        m_anchor_asset_dropdown.CustomMinimumSize = new Vector2(300, 0);
        m_anchor_asset_dropdown.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        m_anchor_asset_dropdown.ItemSelected += (long idx) => {
            if (m_anchor_asset_dropdown.GetItemId((int)idx) == NEW_ASSET_ID) {
                m_anchor_browse_button.Visible = true;
                return;
            } else {
                m_anchor_browse_button.Visible = false;
            }

            ImportMesh(
                m_anchor_asset_dropdown.GetItemText((int)idx),
                is_tag: false);
        };

        // Runs only after both dropdowns and browse buttons are constructed, because it fills and
        // selects in each of them.
        UpdateAssetDropdowns();

        anchor_row.AddChild(m_anchor_asset_dropdown);
        anchor_row.AddChild(m_anchor_browse_button);
        right_column_2.AddChild(anchor_row);

        m_panel.AddChild(right_column_2);

        VBoxContainer right_column_3 = new VBoxContainer();
        Label device_color_header_label =
            m_panel.CreateLabel(
                "Device Color",
                FONT_COLOR,
                HorizontalAlignment.Left);
        device_color_header_label.AddThemeFontSizeOverride("font_size", HEADER_FONT_SIZE);
        right_column_3.AddChild(device_color_header_label);
        HBoxContainer device_color_container = m_panel.CreateHBox(new Vector2(300, 300), VERTICAL_SEPARATION);
        Button clear_all_cdp_color_button = m_panel.CreateButton("Clear All CDP Color", () => {
            // Clears every packet-set colour and refreshes the UI in the same call.
            m_device_manager.ClearAllPacketColor(verbose: true);
        });
        clear_all_cdp_color_button.SizeFlagsHorizontal = Control.SizeFlags.Fill;
        device_color_container.AddChild(clear_all_cdp_color_button);
        right_column_3.AddChild(device_color_container);
        // An empty label adds spacing below the colour button at the end of the panel.
        right_column_3.AddChild(new Label());
        m_panel.AddChild(right_column_3);
    }

    /// <summary>
    /// Rebuilds both model dropdowns from the asset list on disk. Item order is always Default
    /// Model, Import New Asset, then one entry per asset. The assets take auto-assigned ids, so
    /// only the id of the import entry marks it as special. Clear() also drops the import entry
    /// added in the constructor, so the dropdown never holds a duplicate of it.
    /// </summary>
    private void UpdateAssetDropdowns()
    {
        m_tag_asset_dropdown.Clear();
        m_tag_asset_dropdown.AddItem(DEFAULT_MODEL_TEXT, DEFAULT_MODEL_ID);
        m_tag_asset_dropdown.AddItem("Import New Asset", NEW_ASSET_ID);
        foreach (string asset_name in m_config_loader.GetModelAssets()) {
            m_tag_asset_dropdown.AddItem(asset_name);
            // The saved model path is compared to the bare asset name, so the dropdown matches
            // only when the stored path holds an asset handle. ItemCount - 1 is the item just
            // added. If nothing matches, Clear() has reset the selection, so the Default Model
            // entry at index 0 is shown.
            if (asset_name == m_device_manager.m_global_settings.m_tag_model_path) {
                m_tag_asset_dropdown.Select(m_tag_asset_dropdown.ItemCount - 1);
                m_tag_browse_button.Visible = false;
            }
        }

        m_anchor_asset_dropdown.Clear();
        m_anchor_asset_dropdown.AddItem(DEFAULT_MODEL_TEXT, DEFAULT_MODEL_ID);
        m_anchor_asset_dropdown.AddItem("Import New Asset", NEW_ASSET_ID);
        foreach (string asset_name in m_config_loader.GetModelAssets()) {
            m_anchor_asset_dropdown.AddItem(asset_name);
            if (asset_name == m_device_manager.m_global_settings.m_anchor_model_path) {
                m_anchor_asset_dropdown.Select(m_anchor_asset_dropdown.ItemCount - 1);
                m_anchor_browse_button.Visible = false;
            }
        }
    }

    /// <summary>
    /// Loads a mesh and a collision shape for either the tag or the anchor model. It writes the
    /// chosen handle into the global settings, deletes the previously used asset, then refreshes
    /// the dropdowns. A failed load returns before any settings or labels change.
    /// </summary>
    private void ImportMesh(string path, bool is_tag)
    {
        Mesh mesh;
        string asset_handle;
        Shape3D shape;

        // The Default Model entry passes its display text as the path. That text is the sentinel
        // that selects the built-in primitive: a sphere for tags and a box for anchors.
        if (path == DEFAULT_MODEL_TEXT) {
            // LoadAsset will fail to load model Assets since the user's
            // localdirectory won't contain one. In this case, we bypass
            // LoadAsset and return the default mesh as well as the
            // standard CreateCollisionShape.
            if (is_tag) {
                mesh = new SphereMesh();
                shape = new SphereShape3D();
            } else {
                mesh = new BoxMesh();
                shape = new BoxShape3D();
            }
            // An empty handle is what the settings store for the default model. The labels and the
            // constructor map it back to DEFAULT_MODEL_TEXT.
            asset_handle = "";
        } else {
            (Mesh mesh, bool success, string asset_name) response =
                m_config_loader.LoadAsset(path, (string model_path) => {
                    return m_config_loader.LoadGltfMesh(model_path);
                }
            );

            mesh = response.mesh;

            // Nothing is applied when loading fails, so the old model, label and settings stay in
            // place.
            if (!response.success || mesh is null) {
                 return;
            }

            shape = m_config_loader.CreateCollisionShape(mesh, response.asset_name);
            asset_handle = response.asset_name;
        }

        DeviceSettings new_settings = m_device_manager.m_global_settings.Copy();
        string previous_handle;
        if (is_tag) {
            previous_handle = m_device_manager.m_global_settings.m_tag_model_path;
        
            m_tag_model_label.Text = asset_handle == "" ?
                DEFAULT_MODEL_TEXT :
                asset_handle;

            new_settings.m_tag_model_path = asset_handle;
            // Tag meshes are replaced only while the orientation display is off. The new handle is
            // still saved to the settings either way.
            if (!m_device_manager.m_orientation_display_active)
                m_device_manager.UpdateAllTagMeshes(mesh, shape, false);
        } else {
            previous_handle = m_device_manager.m_global_settings.m_anchor_model_path;
            
            m_anchor_model_label.Text = asset_handle == "" ?
                DEFAULT_MODEL_TEXT :
                asset_handle;

            new_settings.m_anchor_model_path = asset_handle;
            m_device_manager.UpdateAllAnchorMeshes(mesh, shape, false);
        }
        
        // The settings must hold the new handle before the previous asset is deleted.
        // UpdateAssetDropdowns below then lists the remaining assets and selects the new one. If
        // the old and new handles are equal, the asset just loaded is the one passed to
        // DeleteAsset.
        m_device_manager.UpdateGlobalDeviceSettings(new_settings);
        m_config_loader.DeleteAsset(previous_handle);

        UpdateAssetDropdowns();
    }

    /// <summary>
    /// Creates a group of check boxes that lets the user toggle
    /// the given setting on the tags, anchors, or both via
    /// the "All" check box.
    /// </summary>
    /// <param name="header_text">The text to display for the container (usually the setting name).</param>
    /// <param name="member_to_set">The enum that is referenced when the toggle action happens for the all, tag, and anchor check boxes.</param>
    private VBoxContainer CreateTripleCheckBox(
        string header_text,
        CHECKBOX_TYPE member_to_set)
    {

        VBoxContainer column = new VBoxContainer();
        Label header = m_panel.CreateLabel(
            header_text,
            FONT_COLOR,
            HorizontalAlignment.Left);
        header.AddThemeFontSizeOverride("font_size", HEADER_FONT_SIZE);
        column.AddChild(header);

        HBoxContainer toggle_buttons = m_panel.CreateIndentationContainer(SUB_OPTION_INDENTATION);
        column.AddChild(toggle_buttons);

        VBoxContainer check_boxes = new VBoxContainer();
        toggle_buttons.AddChild(check_boxes);

        HBoxContainer all_check_container = new HBoxContainer();
        CheckBox all_check_box = m_panel.CreateCheckBox(false, null);
        Label all_check_label = m_panel.CreateLabel(
            "All",
            FONT_COLOR,
            HorizontalAlignment.Left);
        all_check_container.AddChild(all_check_box);
        all_check_container.AddChild(all_check_label);
        check_boxes.AddChild(all_check_container);

        HBoxContainer individual_check_container = m_panel.CreateIndentationContainer(SUB_OPTION_INDENTATION);
        check_boxes.AddChild(individual_check_container);

        VBoxContainer individual_columns = new VBoxContainer();
        individual_check_container.AddChild(individual_columns);

        HBoxContainer tag_check_container = new HBoxContainer();
        CheckBox tag_check_box = m_panel.CreateCheckBox(false, null);
        Label tag_check_label = m_panel.CreateLabel(
            "Tags",
            FONT_COLOR,
            HorizontalAlignment.Left);
        tag_check_container.AddChild(tag_check_box);
        tag_check_container.AddChild(tag_check_label);
        individual_columns.AddChild(tag_check_container);

        HBoxContainer anchor_check_container = new HBoxContainer();
        CheckBox anchor_check_box = m_panel.CreateCheckBox(false, null);
        Label anchor_check_label = m_panel.CreateLabel(
            "Anchors",
            FONT_COLOR,
            HorizontalAlignment.Left);
        anchor_check_container.AddChild(anchor_check_box);
        anchor_check_container.AddChild(anchor_check_label);
        individual_columns.AddChild(anchor_check_container);

        // Initial values must be set before the Toggled handlers are connected, even though the
        // no-signal setters would also suppress them.
        SetDefaultTripleCheckBoxValues(all_check_box, tag_check_box, anchor_check_box, member_to_set);

        all_check_box.Toggled += (_) => ToggledAllCheckbox(all_check_box, tag_check_box, anchor_check_box, member_to_set);
        tag_check_box.Toggled += (_) => ComputeBoxTypeAndState(all_check_box, tag_check_box, anchor_check_box, member_to_set);
        anchor_check_box.Toggled += (_) => ComputeBoxTypeAndState(all_check_box, tag_check_box, anchor_check_box, member_to_set);

        return column;
    }

    /// <summary>
    /// Sets the default state as turned on or off of all
    /// three checkboxes for triple checkbox methods so that
    /// the correct widget is shown to the user. This method
    /// does NOT run the device setting methods, meaning that
    /// the process to update the settings only happen when
    /// the user manually presses one of the check boxes.
    /// </summary>
    /// <param name="all_check_box">The check box that toggles both the tag and anchor check box state triggers.</param>
    /// <param name="tag_check_box">The check box that appiles the given setting to only the tags.</param>
    /// <param name="anchor_check_box">The check box that appiles the given setting to only the anchors.</param>
    /// <param name="member_to_set">The setting that will later be displayed to the user and may update the current state.</param>
    private void SetDefaultTripleCheckBoxValues(
        CheckBox all_check_box,
        CheckBox tag_check_box,
        CheckBox anchor_check_box,
        CHECKBOX_TYPE member_to_set)
    {
        // Only SERIAL_NUMBERS has a saved state to restore. The other check box types start
        // unchecked.
        switch (member_to_set) {
            case CHECKBOX_TYPE.SERIAL_NUMBERS:
                SetSerialNumbersTripleCheckBox(all_check_box, tag_check_box, anchor_check_box);
                break;
        }
    }

    /// <summary>
    /// Sets the default state as turned on or off of all
    /// three checkboxes for the serial number triple
    /// checkbox methods so that the correct widget is
    /// shown to the user. This method does NOT run the
    /// device setting methods, meaning that the process
    /// to update the settings only happen when the user
    /// manually presses one of the check boxes.
    /// </summary>
    /// <param name="all_check_box">The check box that toggles both the tag and anchor check box state triggers.</param>
    /// <param name="tag_check_box">The check box that appiles the given setting to only the tags.</param>
    /// <param name="anchor_check_box">The check box that appiles the given setting to only the anchors.</param>
    private void SetSerialNumbersTripleCheckBox(
        CheckBox all_check_box,
        CheckBox tag_check_box,
        CheckBox anchor_check_box)
    {
        // Uses SetPressedNoSignal so that restoring the saved state at creation doesn't trigger
        // the Toggled handlers and re-save the same settings.
        switch(m_device_manager.m_global_settings.m_show_serial_numbers) {
            case DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ALL:
                all_check_box.SetPressedNoSignal(true);
                tag_check_box.SetPressedNoSignal(true);
                anchor_check_box.SetPressedNoSignal(true);
                break;
            case DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ONLY_TAGS:
                all_check_box.SetPressedNoSignal(false);
                tag_check_box.SetPressedNoSignal(true);
                anchor_check_box.SetPressedNoSignal(false);
                break;
            case DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ONLY_ANCHORS:
                all_check_box.SetPressedNoSignal(false);
                tag_check_box.SetPressedNoSignal(false);
                anchor_check_box.SetPressedNoSignal(true);
                break;
            case DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.HIDE_ALL:
                all_check_box.SetPressedNoSignal(false);
                tag_check_box.SetPressedNoSignal(false);
                anchor_check_box.SetPressedNoSignal(false);
                break;
        }
    }

    /// <summary>
    /// Creates a row that lets users change a setting by
    /// changing the number value that the slider is set to.
    /// </summary>
    /// <param name="row_container">The HUD vertically-orientated box to store the slider and entry fields in.</param>
    /// <param name="header_text">The setting text to describe to the user what this row of widgets do.</param>
    /// <param name="slider_text">The text shown above the slider describing the value it sets.</param>
    /// <param name="label_text">The text shown to the right of the input field, such as the unit of the value.</param>
    /// <param name="default_value">The value that will be shown to the user upon creating this slider.</param>
    /// <param name="min">The lowest value that the slider and field entry are allowed to be set to.</param>
    /// <param name="max">The highest value that the slider and field entry are allowed to be set to.</param>
    /// <param name="steps">The amount of distance the slider moves when manually pressing the arrow keys.</param>
    /// <param name="update_device_settings_method">The method to call to the device manager to update the given device setting.</param>
    /// <param name="member_to_set">The selected line edit in this method that will be overriden to allow other methods in this class to read what the input field is supposed to say.</param>
    /// <param name="validation_sequence">The regex sequence to check if the input is a valid input type.</param>
    private LineEdit AddSliderRow(
        VBoxContainer row_container,
        string header_text,
        string slider_text,
        string label_text,
        string default_value,
        int min,
        int max,
        double steps,
        Action<string> update_device_settings_method,
        ref LineEdit member_to_set,
        Regex validation_sequence)
    {
        Label slider_header = m_panel.CreateLabel(
            header_text,
            FONT_COLOR,
            HorizontalAlignment.Left);
        row_container.AddChild(slider_header);

        HBoxContainer slider_row_container = m_panel.CreateIndentationContainer(SUB_OPTION_INDENTATION);
        row_container.AddChild(slider_row_container);

        VBoxContainer slider_column = new VBoxContainer();
        slider_row_container.AddChild(slider_column);

        slider_column.AddChild(m_panel.CreateLabel(
            slider_text,
            FONT_COLOR,
            HorizontalAlignment.Left
        )
        );

        BoxContainer slider_row = new HBoxContainer();
        slider_column.AddChild(slider_row);

        // The slider and the text field share min, max and step. The slider is seeded by parsing
        // default_value, so that string has to be numeric.
        HSlider slider = m_panel.CreateSlider(min, max, steps, SLIDER_MIN_SIZE);
        slider.Value = double.Parse(default_value);
        slider_row.AddChild(slider);

        // Let this text entry track indexing of this slider
        LineEdit field_entry = new LineEdit();
        field_entry.Text = default_value;
        // Writing through ref stores the created field in the caller's member, so other code in
        // this class can read that field later.
        member_to_set = field_entry;
        field_entry.SelectAllOnFocus = true;
        slider_row.AddChild(field_entry);

        // Connect both behaviors
        slider.DragEnded += delegate (bool is_same)
        {
            m_panel.AlteredSlider(slider.Value, field_entry, update_device_settings_method);
        };
        
        slider.ValueChanged += delegate (double new_val)
        {
            // This text assignment comes from code, not typing. In Godot, setting Text doesn't
            // emit TextChanged, so this doesn't loop back into EnteredSliderInput.
            field_entry.Text = new_val.ToString();
        };

        field_entry.TextChanged += delegate (string new_text)
        {
            // Typed input is checked against min, max and the given regex before the update method
            // runs. The update methods then parse without guarding.
            m_panel.EnteredSliderInput(new_text, min, max, field_entry, slider, update_device_settings_method, validation_sequence);
        };

        // Label to the right of the input field
        slider_row.AddChild(m_panel.CreateLabel(
                label_text,
                FONT_COLOR,
                HorizontalAlignment.Left));
        return field_entry;
    }

    /// <summary>
    /// Determines what state the given checkbox type is for the three
    /// check boxes that indicate whether the setting is applied to all,
    /// tag, or anchors.
    /// </summary>
    /// <param name="all_check_box">The check box that toggles both the tag and anchor check box state triggers.</param>
    /// <param name="tag_check_box">The check box that appiles the given setting to only the tags.</param>
    /// <param name="anchor_check_box">The check box that appiles the given setting to only the anchors.</param>
    /// <param name="member_to_set">The setting that will later be displayed to the user.</param>
    private void ComputeBoxTypeAndState(
        CheckBox all_check_box,
        CheckBox tag_check_box,
        CheckBox anchor_check_box,
        CHECKBOX_TYPE member_to_set)
    {
        switch (member_to_set)
        {
            case CHECKBOX_TYPE.PROJECTIONS:
                m_projections = ComputeThreeBoxState(
                    all_check_box,
                    tag_check_box,
                    anchor_check_box);
                break;
            case CHECKBOX_TYPE.PROJECTION_LINES:
                m_projection_lines = ComputeThreeBoxState(
                    all_check_box,
                    tag_check_box,
                    anchor_check_box);
                break;
            case CHECKBOX_TYPE.SERIAL_NUMBERS:
                m_serial_numbers = ComputeThreeBoxState(
                    all_check_box,
                    tag_check_box,
                    anchor_check_box);
                // The live label visibility is applied first, then the matching state is stored in
                // the global settings. That keeps what is shown and what is saved in step.
                switch (m_serial_numbers) {
                    case CHECKBOX_STATE.ALL:
                        UpdateTagLabelVisibility(true);
                        UpdateAnchorLabelVisibility(true);
                        UpdateDeviceLabelVisibilityInSettings(DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ALL);
                        break;
                    case CHECKBOX_STATE.TAG:
                        UpdateTagLabelVisibility(true);
                        UpdateAnchorLabelVisibility(false);
                        UpdateDeviceLabelVisibilityInSettings(DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ONLY_TAGS);
                        break;
                    case CHECKBOX_STATE.ANCHOR:
                        UpdateTagLabelVisibility(false);
                        UpdateAnchorLabelVisibility(true);
                        UpdateDeviceLabelVisibilityInSettings(DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ONLY_ANCHORS);
                        break;
                    case CHECKBOX_STATE.NONE:
                        UpdateTagLabelVisibility(false);
                        UpdateAnchorLabelVisibility(false);
                        UpdateDeviceLabelVisibilityInSettings(DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.HIDE_ALL);
                        break;
                }
                break;
        }
    }

    /// <summary>
    /// Computes the state for all three check boxes as
    /// 1. All users selected and each member is toggled as on.
    /// 2. Only tags are selected and the actual button is toggled as off.
    /// 3. Only anchors are selected and the actual button is toggled as off.
    /// 4. None are selected and all buttons and toggled as off.
    /// </summary>
    /// <param name="all_check_box">The check box that toggles both the tag and anchor check box state triggers.</param>
    /// <param name="tag_check_box">The check box that appiles the given setting to only the tags.</param>
    /// <param name="anchor_check_box">The check box that appiles the given setting to only the anchors.</param>
    private CHECKBOX_STATE ComputeThreeBoxState(CheckBox all_check_box, CheckBox tag_check_box, CheckBox anchor_check_box) {
        // Maps the tag and anchor boxes to one state and keeps the All box in sync without firing
        // its Toggled signal. Firing it would re-run ToggledAllCheckbox and overwrite the
        // individual boxes. Both pressed gives ALL, neither gives NONE.
        if (tag_check_box.ButtonPressed && !anchor_check_box.ButtonPressed) {
            all_check_box.SetPressedNoSignal(false);
            return CHECKBOX_STATE.TAG;
        }
        else if (anchor_check_box.ButtonPressed && !tag_check_box.ButtonPressed) {
            all_check_box.SetPressedNoSignal(false);
            return CHECKBOX_STATE.ANCHOR;
        }
        else if (anchor_check_box.ButtonPressed && tag_check_box.ButtonPressed) {
            all_check_box.SetPressedNoSignal(true);
            return CHECKBOX_STATE.ALL;
        }

        all_check_box.SetPressedNoSignal(false);
        return CHECKBOX_STATE.NONE;
    }

    /// <summary>
    /// Handles when the all check box is toggled on or off. This method
    /// propagates the all check box toggle to all other check boxes, and
    /// sets once it is done to ensure there is only one singal recieved.
    /// Then it computes the new three box state as well as running the
    /// proper device setting depending on the currently selected setting.
    /// </summary>
    /// <param name="all_check_box">The check box that toggles both the tag and anchor check box state triggers.</param>
    /// <param name="tag_check_box">The check box that appiles the given setting to only the tags.</param>
    /// <param name="anchor_check_box">The check box that appiles the given setting to only the anchors.</param>
    /// <param name="member_to_set">The setting that will later be displayed to the user.</param>
    private void ToggledAllCheckbox(CheckBox all_check_box, CheckBox tag_check_box, CheckBox anchor_check_box, CHECKBOX_TYPE member_to_set) {
        // The individual boxes are set without signals. Their own handlers therefore don't each
        // call ComputeBoxTypeAndState, and the state is computed exactly once below.
        if (all_check_box.ButtonPressed) {
            tag_check_box.SetPressedNoSignal(true);
            anchor_check_box.SetPressedNoSignal(true);
        }
        else {
            tag_check_box.SetPressedNoSignal(false);
            anchor_check_box.SetPressedNoSignal(false);
        }
        ComputeBoxTypeAndState(all_check_box, tag_check_box, anchor_check_box, member_to_set);
    }

    /// <summary>
    /// Updates the device manager with the given new value
    /// the user set for the quality filter.
    /// </summary>
    /// <param name="new_val">The new minimum quality the user inputted.</param>
    private void UpdateQualityFilter(string new_val) {
        DeviceSettings new_settings = m_device_manager.m_global_settings.Copy();
        // int.Parse assumes the text already passed the integer regex and range check of the
        // slider row. Other text would throw here.
        new_settings.m_quality_filter = int.Parse(new_val);
        m_device_manager.UpdateGlobalDeviceSettings(new_settings);
    }

    /// <summary>
    /// Updates the device manager with the given new value
    /// the user set for tag smoothing.
    /// </summary>
    /// <param name="new_val">The new smoothing number the user inputted.</param>
    private void UpdateSmoothing(string new_val) {
        DeviceSettings new_settings = m_device_manager.m_global_settings.Copy();
        // The field is validated with the integer regex, but the value is stored as a float.
        new_settings.m_tag_smoothing = float.Parse(new_val);
        m_device_manager.UpdateGlobalDeviceSettings(new_settings);
    }

    /// <summary>
    /// Updates the device manager with the given new value
    /// the user set for the time until tags go gray.
    /// </summary>
    /// <param name="new_val">The new time the user inputted.</param>
    private void UpdateTagTimeUntilGray(string new_val) {
        DeviceSettings new_settings = m_device_manager.m_global_settings.Copy();
        // The stored value and the per-tag update use the same parsed seconds, from 1 to 3600.
        // Existing tags pick up the new time at once instead of waiting for new packets.
        new_settings.m_tag_time_until_gray = int.Parse(new_val);
        m_device_manager.UpdateGlobalDeviceSettings(new_settings);
        m_device_manager.UpdateAllTagTimeUntilGray(int.Parse(new_val));
    }

    /// <summary>
    /// Updates the device manager with the given new value
    /// the user set for the time tags go remove is gone.
    /// </summary>
    /// <param name="new_val">The new time the user inputted.</param>
    private void UpdateTagTimeUntilRemove(string new_val) {
        DeviceSettings new_settings = m_device_manager.m_global_settings.Copy();
        new_settings.m_tag_time_until_remove = int.Parse(new_val);
        m_device_manager.UpdateGlobalDeviceSettings(new_settings);
        // The new remove time is saved to the settings first, so existing tags read it when they
        // are updated.
        m_device_manager.UpdateAllTagTimeUntilRemove();
    }

    /// <summary>
    /// Updates the device manager with the given new value
    /// for trail length the user set.
    /// </summary>
    /// <param name="new_val">The new trail length the user inputted.</param>
    private void UpdateTrailLength(string new_val) {
        DeviceSettings new_settings = m_device_manager.m_global_settings.Copy();
        // Trail length accepts decimals, for example "2.5" seconds, within 0 to 10. It is parsed
        // once and used for both the stored setting and the live trails.
        float final_val = float.Parse(new_val);
        new_settings.m_tag_trail_length = final_val;
        m_device_manager.UpdateGlobalDeviceSettings(new_settings);
        m_device_manager.UpdateAllTagTrailLength(final_val);
    }

    /// <summary>
    /// Toggles the visibility of all the serial number labels of the tags.
    /// </summary>
    /// <param name="is_to_show"><c>true</c> if the serial number labels are to be shown. <c>false</c> if the labels are to be hidden.</param>
    private void UpdateTagLabelVisibility(bool is_to_show) {
        m_device_manager.UpdateTagLabelVisibility(is_to_show);
    }

    /// <summary>
    /// Toggles the visibility of all the serial number labels of the anchors.
    /// </summary>
    /// <param name="is_to_show"><c>true</c> if the serial number labels are to be shown. <c>false</c> if the labels are to be hidden.</param>
    private void UpdateAnchorLabelVisibility(bool is_to_show) {
        m_device_manager.UpdateAnchorLabelVisibility(is_to_show);
    }

    /// <summary>
    /// Updates the device manager with what state the serial numbers are to be in before any initialization happens
    /// based on the three check boxes to toggle the state of the serial numbers for tag and anchors.
    /// </summary>
    /// <param name="state">Which devices are to have their serial numbers visible: ALL, TAGS, ANCHORS, or NONE.</param>
    private void UpdateDeviceLabelVisibilityInSettings(DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE state)
    {
        // Writes the state to the global settings without touching the live labels. The live
        // labels are updated separately by the visibility methods.
        DeviceSettings new_settings = m_device_manager.m_global_settings.Copy();
        new_settings.m_show_serial_numbers = state;
        m_device_manager.UpdateGlobalDeviceSettings(new_settings);
    }
}
