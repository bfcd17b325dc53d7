using System;
using System.Text.RegularExpressions;
using Godot;

/**
    DeviceConfigPopup is a popup the user can interact with to specify
    specific device settings.  This allows the user to choose a custom color
    for a device or adjust device specific sliders such as smoothing filter
    configuration. The popup will appear on the user's screen when they select
    the "Settings" button next to the device they would like to configure in 
    the Device Info menu.

    Note: several numerical entry fields can be adjusted with the slider or
    by adjusting the text in the entry.  Changing the text in the entry will
    move the slider accordingly, as long as it is in the range of the slider.
*/
public partial class DeviceConfigPopup : Popup, IDeviceLinked {
    // A container that holds all content within the popup's modal.
    private VBoxContainer m_modal_container;

    // The device's serial number the popup is configuring.
    public uint m_device_serial_num {get; set;}

    // Constants to help adjust color and spacing of option sliders and texts.
    Color FONT_COLOR = Godot.Colors.Black;

    // Refrences to the DeviceManager and Navbar.  These hold important
    // inforamtion needed to configure a device.
    private DeviceManager m_devices;
    private Navbar m_navbar;

    // Manages application wide settings and configuration.
    private ConfigLoader m_config_loader;

    // Stlyes
    private StyleBoxFlat m_background_style;
  
    // Dispaly for the current color chosen
    private Godot.Panel m_color_display;
    private Label m_color_choice_label; // indicates whether color is selected

    // Toggle visiblity of serial number of anchor or tag
    private CheckBox m_serial_number_visiblity_check_box;

    // Default Settings (represent the default values of respective tag values)
    // In seconds
    Vector2 SLIDER_MIN_SIZE = new Vector2(150, 10);
    /// <summary>
    /// This is the shared range for the grey and remove timeouts, from 1 to 3600 seconds.
    /// </summary>
    readonly int[] TAG_TIME_UNTIL_RANGE = new int[2] {1, 3600};
    LineEdit m_tag_time_until_gray;
    HSlider m_tag_time_until_gray_slider;
    LineEdit m_tag_time_until_remove;
    HSlider m_tag_time_until_remove_slider;
    // In seconds
    readonly int[] TAG_TRAIL_LENGTH_RANGE = new int[2] {0, 10};
    LineEdit m_tag_trail_length;
    HSlider m_tag_trail_length_slider;
    // In packets
    readonly int[] TAG_SMOOTHING_RANGE = new int[] {1, 250};
    LineEdit m_tag_smoothing;
    HSlider m_tag_smoothing_slider;

    // Check and user options for determining tag quality
    readonly int[] TAG_QUALITY_FILTER_RANGE = new int[] {1, 10000};

    // Scale of the anchors and tags
    LineEdit m_size_entry;
    Label m_size_label;

    // Model and asset selection for anchors and tags
    const int SUB_OPTION_INDENTATION = 3;
    const string DEFAULT_MODEL_TEXT = "Default Model";
    /// <summary>
    /// These IDs separate the two fixed dropdown entries from imported assets. _Process and the
    /// ItemSelected handler compare against NEW_ASSET_ID.
    /// </summary>
    const int NEW_ASSET_ID = 0;
    const int DEFAULT_MODEL_ID = 1;
    Label m_model_label;
    Button m_model_browse_button;
    OptionButton m_model_asset_dropdown;

    // Device setting caching/working memory to limit calls to database and
    // file system
    DeviceSettings m_settings;

    // Refreshing variables to enable continuous updating of the popup
    bool m_text_box_focused; // updates text box positions when needed
    /// <summary>
    /// This is true only between DragStarted and DragEnded.
    /// </summary>
    bool m_slider_focused;

    // Identifies which tag setting a slider row controls
    private enum SLIDER_SETTING {
        SMOOTHING = 0,
        TRAIL = 1,
        TIME_UNTIL_GRAY = 2,
        TIME_UNTIL_REMOVE = 3,
    }

    /**
        Constructor: DeviceConfigPopup()

        Description: Initializes the device configuration popup with the
        settings of the respective device.

        Parameters: 
            serial_number (uint): The serial number of the device being
                                  configured.
            devices (DeviceManager): Essential device inforamtion.
            navbar (Navbar): A refrence to give the device manager needed to
                             render new tags and anchors, referred to as
                             "Devices".
            config (ConfigLoader): Manages application wide configurations.

        Preconditions:
            - `serial_number` is a valid uint that corresponds to an existing
              device in `DeviceManager`.
            - All parameters are properly initialized and non-null.

        Postconditions:
            - The device configuration popup is initialized with the correct
              settings and UI elements for device management.
    */
    public DeviceConfigPopup(uint serial_number, DeviceManager devices, Navbar navbar, ConfigLoader config) : base(1,1,false) {
        m_device_serial_num = serial_number;
        m_devices = devices;
        m_navbar = navbar;
        m_config_loader = config;
        // Settings are chosen in this order: the live device's own settings, then the cached
        // settings of a device not currently rendered, then the global defaults. In the last case
        // every edit made in this popup writes straight into the global settings object.
        if (m_devices.m_device_dict.ContainsKey(m_device_serial_num)) {
            Device device = m_devices.m_device_dict[m_device_serial_num];
            m_settings = device.m_settings;
        } else if (m_devices.m_device_settings_cache.ContainsKey(m_device_serial_num)) {
            m_settings = m_devices.m_device_settings_cache[m_device_serial_num];
        } else {
            m_settings = m_devices.m_global_settings;
        }
        

        // Pop-up Window title
        m_title_label.Text = "Settings - " + SerialNumber.ToString(m_device_serial_num);

        // CheckBox to specify if user wants to use custom color
        HBoxContainer color_specify_choice = m_panel.CreateHBox(new Vector2(300, 300), 15);
        color_specify_choice.AddChild(m_panel.CreateLabel("Use Custom Color:", FONT_COLOR, HorizontalAlignment.Left));
        CheckBox color_checkbox = m_panel.CreateCheckBox(m_settings.m_using_custom_color, 
        (bool button_press) => { 
            // Change colors to give user visual que
            if (button_press) {
                m_color_choice_label.AddThemeColorOverride("font_color", Colors.BLACK);
            } else {
                m_color_choice_label.AddThemeColorOverride("font_color", Colors.DARK_GREY);
            }

            // Only attempt to set the color of the device if it is being
            // actively rendered.  Otherwise, adjust the settings that
            // will be inherited.
            if (m_devices.m_device_dict.ContainsKey(m_device_serial_num)) {
                m_devices.m_device_dict[m_device_serial_num].ToggleCustomColor(button_press);
            }
            m_settings.m_using_custom_color = button_press;
        });
        color_specify_choice.AddChild(color_checkbox);
        m_panel.AddChild(color_specify_choice);

        // A left click on the color display with the checkbox checked allows the user to
        // edit the color.  The label indicates if the color is being used or not.
        HBoxContainer color_choice = m_panel.CreateHBox(new Vector2(300, 300), 15);
        m_color_choice_label = m_panel.CreateLabel("Color:", m_settings.m_using_custom_color ? Colors.BLACK : Colors.DARK_GREY, HorizontalAlignment.Left);
        color_choice.AddChild(m_color_choice_label);
        m_color_display = new Godot.Panel();
        m_color_display.CustomMinimumSize = new Vector2(120, 20);
        m_background_style = new StyleBoxFlat();
        m_background_style.BgColor = m_settings.m_custom_color.GetCustomColor();
        m_background_style.SetBorderWidthAll(2);
        m_background_style.SetCornerRadiusAll(10);
        m_background_style.BorderColor = Colors.BLACK;
        m_color_display.AddThemeStyleboxOverride("panel", m_background_style);
        m_color_display.GuiInput += (InputEvent input_event) => {
            // The colour can be edited only while "Use Custom Color" is checked. The click acts on
            // the left button's release, not its press.
            if (color_checkbox.ButtonPressed) {
                if (input_event is InputEventMouseButton event_as_mouse_button) {
                    if (event_as_mouse_button.IsReleased() && event_as_mouse_button.ButtonIndex == MouseButton.Left) {
                        m_navbar.CreateDeviceColorPickerPopup(m_device_serial_num, m_background_style.BgColor);
                    }
                }
            }
        };
        color_choice.AddChild(m_color_display);
        m_panel.AddChild(color_choice);

        // Clear off any packet colors from dongle
        HBoxContainer reset_color = m_panel.CreateHBox(new Vector2(300, 300), 25);
        Button cdp_clear_color_button = m_panel.CreateButton("Clear CDP Color", () => {
            // Clearing the packet colour applies only to a device that is currently rendered.
            // Otherwise the button does nothing.
            if (m_devices.m_device_dict.ContainsKey(m_device_serial_num)) {
                m_devices.m_device_dict[m_device_serial_num].ClearPacketColor(true);
            }
        });
        cdp_clear_color_button.SizeFlagsHorizontal = Control.SizeFlags.Fill;

        reset_color.AddChild(cdp_clear_color_button);
        m_panel.AddChild(reset_color);

        // Serial Number Visiblity check box
        HBoxContainer serial_number_vis_check_box_container = new HBoxContainer();
        m_serial_number_visiblity_check_box = m_panel.CreateCheckBox(
            IsDeviceShowingSerialNumber(), 
            (bool is_toggled) => {
                // Check if the device is going to be rendered so that
                // it isn't released to the garbage collector
                if (m_devices.m_device_dict.ContainsKey(m_device_serial_num)) {
                    m_devices.m_device_dict[m_device_serial_num].UpdateDeviceLabelVisibility(is_toggled);
                }
                UpdateDeviceSerialNumberVisiblityBasedOnCurrent(is_toggled);
             });
        serial_number_vis_check_box_container.AddChild(m_serial_number_visiblity_check_box);

        serial_number_vis_check_box_container.AddChild(m_panel.CreateLabel("Serial Number", Colors.BLACK, HorizontalAlignment.Left));

        m_panel.AddChild(serial_number_vis_check_box_container);   

        // Added additional space for extra configurations if only if this
        // device is a tag, anchors do not have the same configurations.
        if (!m_settings.IsAnchor()) {
            // Option to choose how long to wait before gray
            VBoxContainer time_until_gray = new VBoxContainer();
            m_panel.AddChild(time_until_gray);
            AddSliderRow(
                time_until_gray,
                "Time Until Gray", 
                "Wait Time:", 
                "seconds", 
                SLIDER_SETTING.TIME_UNTIL_GRAY, 
                TAG_TIME_UNTIL_RANGE[0], 
                TAG_TIME_UNTIL_RANGE[1], 
                steps: 1.0,
                UpdateTagTimeUntilGray,
                ref m_tag_time_until_gray,
                ref m_tag_time_until_gray_slider,
                Panel.INT_REGEX);

            // Option to choose how long to wait before removing
            VBoxContainer time_until_remove = new VBoxContainer();
            m_panel.AddChild(time_until_remove);
            AddSliderRow(
                time_until_remove,
                "Time Until Remove",
                "Wait Time:",
                "seconds",
                SLIDER_SETTING.TIME_UNTIL_REMOVE,
                TAG_TIME_UNTIL_RANGE[0],
                TAG_TIME_UNTIL_RANGE[1],
                steps: 1.0,
                UpdateTagTimeUntilRemove,
                ref m_tag_time_until_remove,
                ref m_tag_time_until_remove_slider,
                Panel.INT_REGEX
            );

            // Option to choose the length of the tag tail
            AddSliderRow(
                m_panel,
                "Trail",
                "Trail Length (seconds):",
                "",
                SLIDER_SETTING.TRAIL,
                TAG_TRAIL_LENGTH_RANGE[0],
                TAG_TRAIL_LENGTH_RANGE[1],
                steps: 1.0,
                UpdateTrailLength,
                ref m_tag_trail_length,
                ref m_tag_trail_length_slider,
                Panel.INT_OR_FLOAT_REGEX
            );

            // Option to choose the smoothing filter's window size
            AddSliderRow(
                m_panel,
                "Smoothing",
                "Smoothing (packets):",
                "",
                SLIDER_SETTING.SMOOTHING,
                TAG_SMOOTHING_RANGE[0],
                TAG_SMOOTHING_RANGE[1],
                steps: 1.0,
                UpdateSmoothing,
                ref m_tag_smoothing,
                ref m_tag_smoothing_slider,
                Panel.INT_REGEX);
        }

        // Option to to resize the device
        HBoxContainer size_container = new HBoxContainer();
        m_size_label = m_panel.CreateLabel("Size Scale:", m_devices.m_global_settings.m_auto_scale_devices ? Colors.DARK_GREY : Colors.BLACK, HorizontalAlignment.Left);
        size_container.AddChild(m_size_label);
        m_size_entry = new LineEdit();
        m_size_entry.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        if (m_settings.IsAnchor()) {
            m_size_entry.Text = m_settings.m_anchor_scale.ToString();
            m_size_entry.TextChanged += (string new_text) => {
                if (Panel.INT_OR_FLOAT_REGEX.IsMatch(new_text)) {
                    // Only positive numbers are stored. Zero, negative or non-matching text leaves
                    // the scale unchanged and colours the entry as invalid.
                    if (float.Parse(new_text) > 0.0f) {
                        float new_val = float.Parse(new_text);
                        m_settings.m_anchor_scale = new_val;
                        m_size_entry.AddThemeColorOverride("font_color", Colors.WHITE);
                        return;
                    }
                }
                m_size_entry.AddThemeColorOverride("font_color", Colors.INVALID_TEXT_COLOR);
            };
        } else {
            m_size_entry.Text = m_settings.m_tag_scale.ToString();
            m_size_entry.TextChanged += (string new_text) => {
                if (Panel.INT_OR_FLOAT_REGEX.IsMatch(new_text)) {
                    // The same rule applies as for anchors: the tag scale must be greater than 0.
                    if (float.Parse(new_text) > 0.0f) {
                        float new_val = float.Parse(new_text);
                        m_settings.m_tag_scale = new_val;
                        m_size_entry.AddThemeColorOverride("font_color", Colors.WHITE);
                        return;
                    }
                }
                m_size_entry.AddThemeColorOverride("font_color", Colors.INVALID_TEXT_COLOR);
            };
        }
        // Focus here pauses _Process from rewriting the size text and the tag slider rows. It uses
        // the same shared flag as the slider entries.
        m_size_entry.FocusEntered += () => {
            m_text_box_focused = true;
        };
        m_size_entry.FocusExited += () => {
            m_text_box_focused = false;
        };
        size_container.AddChild(m_size_entry);
        m_panel.AddChild(size_container);

        // Model Container
        HBoxContainer model_container = new HBoxContainer();
        model_container.AddThemeConstantOverride("separation", 20);
        model_container.AddChild(m_panel.CreateLabel("Model:", FONT_COLOR, HorizontalAlignment.Left));
        if (m_settings.IsAnchor()) {
            m_model_label = m_panel.CreateLabel(m_settings.m_anchor_model_path == "" ? DEFAULT_MODEL_TEXT : m_settings.m_anchor_model_path, FONT_COLOR, HorizontalAlignment.Left);
        } else {
            m_model_label = m_panel.CreateLabel(m_settings.m_tag_model_path == "" ? DEFAULT_MODEL_TEXT : m_settings.m_tag_model_path, FONT_COLOR, HorizontalAlignment.Left);
        }
        model_container.AddChild(m_model_label);
        m_panel.AddChild(model_container);

        // Allow the user to pick an existing model asset or import a new one
        HBoxContainer browse_container = new HBoxContainer();
        m_model_browse_button = m_panel.CreateButton("Browse", null);
        m_model_browse_button.Visible = false;
        m_model_browse_button.Pressed += () => {
            FileDialog file_dialog = m_navbar.CreateFileDialog(
                FileDialog.FileModeEnum.OpenFile, 
                ConfigLoader.SUPPORTED_MODEL_TYPES
            );
            file_dialog.FileSelected += (path) => {
                // The size check comes first, so an asset that is both large and high in vertex
                // count shows only the size warning. In either case the import runs only if the
                // user presses Continue.
                if (m_config_loader.IsLargeAsset(path)) { // warn the user if the model size is too large
                    m_panel.CreateAcceptDialog(
                        "Warning",
                        new Vector2I(200, 100),
                        $"Asset Size Exceeds {100:n0} MB,\nLoad Times May Increase",
                        "Continue",
                        () => {
                            ImportMesh(path, !m_settings.IsAnchor());
                        }
                    );
                } else if (m_config_loader.IsLargeVertexCount(path)) {
                    m_panel.CreateAcceptDialog(
                        "Warning",
                        new Vector2I(200, 100),
                        $"Model Vertex Count Exceeds {ConfigLoader.LARGE_VERTEX_COUNT:n0},\nLoad Times May Increase",
                        "Continue",
                        () => {
                            ImportMesh(path, !m_settings.IsAnchor());
                        }
                    );
                } else {
                    ImportMesh(path, !m_settings.IsAnchor());
                }
            };
            file_dialog.Show();
        };
        m_model_asset_dropdown = new OptionButton();
        m_model_asset_dropdown.CustomMinimumSize = new Vector2(300, 0);
        m_model_asset_dropdown.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        m_model_asset_dropdown.ItemSelected += (long idx) => {
            // ID 0 means "Import New Asset". That choice only reveals Browse, and the actual
            // import happens after a file is chosen.
            if (m_model_asset_dropdown.GetItemId((int)idx) == NEW_ASSET_ID) {
                m_model_browse_button.Visible = true;
            } else {
                m_model_browse_button.Visible = false;
                // The item text is used as the path. For the default entry this is
                // DEFAULT_MODEL_TEXT, which ImportMesh handles as the default model.
                ImportMesh(m_model_asset_dropdown.GetItemText((int)idx), !m_settings.IsAnchor());
            }
        };
        browse_container.AddChild(m_model_asset_dropdown);
        browse_container.AddChild(m_model_browse_button);
        UpdateAssetDropdown();
        m_panel.AddChild(browse_container);
    }

    //--------------------------------------------------------------------------
    // SECTION: Model Section and Mesh Loading
    //--------------------------------------------------------------------------

    /**
        Method: UpdateAssetDropdown()

        Description: Updates the dropdown menu with available model assets,
        adding an option for "Default Model" and "Import New Model," and
        selecting the current model path.

        Parameters: 
            (void)

        Returns: void

        Preconditions:
            - The `m_model_asset_dropdown` is properly initialized.
            - `m_settings` contains a valid model path configuration.

        Postconditions:
            - The dropdown menu is updated with available model options, and
              the current model path is selected.
    */
    private void UpdateAssetDropdown() {
        // The list is rebuilt from scratch. Default comes first with ID 1, then "Import New Asset"
        // with ID 0, then one entry per asset with automatic IDs.
        m_model_asset_dropdown.Clear();
        m_model_asset_dropdown.AddItem(DEFAULT_MODEL_TEXT, DEFAULT_MODEL_ID);
        m_model_asset_dropdown.AddItem("Import New Asset", NEW_ASSET_ID);

        string model_path = m_settings.IsAnchor() ? 
                  m_settings.m_anchor_model_path :
                  m_settings.m_tag_model_path;

        foreach (var model in m_config_loader.GetModelAssets()) {
            m_model_asset_dropdown.AddItem(model);
            // The entry is selected only when an asset name equals the stored path. A device using
            // the default model, with an empty path, keeps the selection Clear leaves.
            if (model == model_path) {
                // The index is the entry just added, because ItemCount already includes it.
                m_model_asset_dropdown.Select(m_model_asset_dropdown.ItemCount - 1);
                m_model_browse_button.Visible = false;
            }
        }
    }

    /**
        Method: ImportMesh()

        Description: Imports a new mesh or sets the default model for the tag
        or anchor. Also updates the model path and shape for collision as
        needed.

        Parameters: 
            path (string): The file path of the model to be imported.
            is_tag (bool): Indicates whether the mesh is for a tag (true) or an
                           anchor (false).

        Returns: void

        Preconditions:
            - `m_config_loader` is initialized and can load meshes.
            - The model file path `path` is valid or matches the default model
              text for tags and anchors.

        Postconditions:
            - The model for the tag or anchor is updated, and the dropdown menu
              is refreshed to reflect the changes.
    */
    private void ImportMesh(string path, bool is_tag) {
        Mesh model;
        string new_model_path;
        Shape3D shape_for_collision;
        // Choosing the default model is signalled by the display text itself. It maps to an empty
        // model path, and the rest of this class shows DEFAULT_MODEL_TEXT for that path.
        if (path == DEFAULT_MODEL_TEXT) {
            // Initialize model until user selects a new model
            if (is_tag) {
                model = new SphereMesh();
                shape_for_collision = new SphereShape3D();
            } else {
                model = new BoxMesh();
                shape_for_collision = new BoxShape3D();
            }
            new_model_path = "";
        } else {
            var (mesh, success, new_model_name) = m_config_loader.LoadAsset<Mesh>(path, (string mesh_path) => {
                return m_config_loader.LoadGltfMesh(mesh_path);
            });
            model = mesh;
            new_model_path = new_model_name;
            // A failed load returns here, before any assets are deleted and before the path
            // changes. The old model is left in place.
            if (!success || model == null) return;
            shape_for_collision = m_config_loader.CreateCollisionShape(model, new_model_path);
        }

        if (is_tag) {
            // Delete the old model's assets before update
            m_config_loader.DeleteAsset(m_settings.m_tag_model_path);

            m_settings.m_tag_model_path = new_model_path;
            // While the orientation display is active, the tag's mesh is not swapped, although the
            // new path is still saved. Anchors are always updated.
            if (!m_devices.m_orientation_display_active && m_devices.m_device_dict.ContainsKey(m_device_serial_num)) {
                m_devices.m_device_dict[m_device_serial_num].UpdateMesh(model, shape_for_collision);
            }
        } else {
            // Delete the old model's assets before update
            m_config_loader.DeleteAsset(m_settings.m_anchor_model_path);

            m_settings.m_anchor_model_path = new_model_path;
            if (m_devices.m_device_dict.ContainsKey(m_device_serial_num)) {
                m_devices.m_device_dict[m_device_serial_num].UpdateMesh(model, shape_for_collision);
            }
        }
        // The dropdown is rebuilt so that a newly imported asset appears in it and is selected.
        UpdateAssetDropdown();
    }

    //--------------------------------------------------------------------------
    // SECTION: Numerical Slider Controls
    //--------------------------------------------------------------------------
    
    /**
        Method: SetSliderAndLineEdit()
        Description: Sets the value of both an HSlider and its corresponding
        LineEdit to the specified float value.

        Parameters:
            slider (ref HSlider): The slider whose value will be set.
            line_edit (ref LineEdit): The LineEdit whose text will be updated
                                      along with the slider value.
            value (float): The value to be set for both the slider and
                           the LineEdit.

        Returns: (void) Nothing.

        Preconditions:
            - `slider` and `line_edit` must be valid references.
            - `value` must be within the acceptable range for the slider.

        Postconditions:
            - The slider's value is updated to `value`.
            - The LineEdit's text is updated to reflect `value` and is styled
              accordingly.
    */
    private void SetSliderAndLineEdit(ref HSlider slider, ref LineEdit line_edit, float value) {
        // Setting Value fires ValueChanged, which also writes the entry text. SetLineEdit then
        // writes it again and resets the colour from any invalid-text colour.
        slider.Value = value;
        SetLineEdit(ref line_edit, value);
    }

    /**
        Method: SetLineEdit()
        Description: Sets the text of a LineEdit control to the specified float
        value and applies font color styling.

        Parameters:
            line_edit (ref LineEdit): The LineEdit control to be updated.
            value (float): The value to set as the text of the LineEdit.

        Returns: (void) Nothing.

        Preconditions:
            - `line_edit` must be a valid reference.
            - `line_edit` must be properly initialized.

        Postconditions:
            - The LineEdit's text is updated to reflect `value`.
            - The font color of the LineEdit is updated to be visually distinct
              (specifically, set to white).
    */
    private void SetLineEdit(ref LineEdit line_edit, float value) {
        line_edit.Text = value.ToString();
        line_edit.AddThemeColorOverride("font_color", Colors.WHITE);
    }

    /**
        Method: _Process()

        Description: Updates the UI and device settings based on the current state of tags or anchors and their respective configurations.

        Parameters:
            double delta: Time since the last update (in seconds).

        Returns: void

        Preconditions:
            - `m_settings` is properly initialized.
            - `m_panel` and other UI components are properly set up.

        Postconditions: 
            - The UI is updated to reflect the current status of the tag or anchor,
              including their colors, model path, and sliders.

        Additional Details:
            - If `m_settings` is not an anchor, updates various tag-specific settings
              using sliders and line edits.
            - If `m_settings` is an anchor, updates the text of the line editor with
              the anchor's scale.
            - Updates the model path display based on whether the device is a tag
              or anchor.
    */
    public override void _Process(double delta) {
        // Apply the settings page's background color to represent the device's color
        m_background_style.BgColor = m_settings.m_custom_color.GetCustomColor();
        // The border goes grey when the custom colour is not in use. This mirrors the label colour
        // set by the checkbox.
        m_background_style.BorderColor = m_settings.m_using_custom_color ? Colors.BLACK : Colors.DARK_GREY;
        m_color_display.AddThemeStyleboxOverride("panel", m_background_style);

        // Refresh the text and slider numbers for user navigation
        if (!m_settings.IsAnchor()) {
            // The rows are refreshed from the settings every frame. The settings can be changed
            // elsewhere, for example globally, and the popup must follow them. Refreshing is
            // skipped while any entry has focus or a slider is being dragged, so user input is not
            // overwritten.
            if (!m_text_box_focused && !m_slider_focused) {
                // If neither text field or slider is in use, contin
                // refresh both types of tracker type with device settings
                SetSliderAndLineEdit(ref m_tag_time_until_gray_slider, ref m_tag_time_until_gray, m_settings.m_tag_time_until_gray);
                SetSliderAndLineEdit(ref m_tag_time_until_remove_slider, ref m_tag_time_until_remove, m_settings.m_tag_time_until_remove);
                SetSliderAndLineEdit(ref m_tag_trail_length_slider, ref m_tag_trail_length, m_settings.m_tag_trail_length);
                SetSliderAndLineEdit(ref m_tag_smoothing_slider, ref m_tag_smoothing, m_settings.m_tag_smoothing);
            }
            if (!m_text_box_focused) { // Update the tag scale if the device is a tag.
                // If the user is typing or looking at the size, don't update the line editor.
                SetLineEdit(ref m_size_entry, m_settings.m_tag_scale);
            }
        } else {
            if (!m_text_box_focused) {
                // If user is typing or looking at the size, don't update the line editor.
                SetLineEdit(ref m_size_entry, m_settings.m_anchor_scale);
            }
        }

        // Refresh Serial Number visiblity
        m_serial_number_visiblity_check_box.SetPressedNoSignal(IsDeviceShowingSerialNumber());

        // Space for several direct setting changes:
        m_size_entry.Editable = !m_devices.m_global_settings.m_auto_scale_devices;
        m_size_entry.TooltipText = m_devices.m_global_settings.m_auto_scale_devices ? "Turn off auto scaling to resize the tags and anchors." : "";
        m_size_label.AddThemeColorOverride("font_color", m_devices.m_global_settings.m_auto_scale_devices ? Colors.DARK_GREY : Colors.BLACK);

        // Update the model path
        var model_path = m_settings.IsAnchor() ?
                  m_settings.m_anchor_model_path :
                  m_settings.m_tag_model_path;
        m_model_label.Text = model_path == "" ? DEFAULT_MODEL_TEXT : model_path;
        // The list is rebuilt every frame unless "Import New Asset" is selected. Rebuilding while
        // that item is chosen would reset the selection and hide the Browse flow.
        if (m_model_asset_dropdown.GetSelectedId() != NEW_ASSET_ID) {
            UpdateAssetDropdown();
        }

        // Must use base due to property overriding
        base._Process(delta);
    }

    //--------------------------------------------------------------------------
    // SECTION: Chaning Device Settings
    //--------------------------------------------------------------------------    

    /**
        Method: AddSliderRow()
        Description: Adds a slider row with a header to the provided row
        container, allowing for interactions with individual sliders within the
        popup.

        Parameters:
            row_container (VBoxContainer): The container to which the slider
                                           row will be added.
            header_text (string): The text for the header of the slider row.
            slider_text (string): The text for the slider's label.
            label_text (string): The text for a label displayed below or beside
                                 the slider.
            which_setting (SLIDER_SETTING): A reference to device setting for
                                            heading color.
            min (int): The minimum value for the slider.
            max (int): The maximum value for the slider.
            steps (double): The step increment for the slider.
            update_device_settings_method (Action<string>): A method to invoke
                                                            when the slider
                                                            value changes.
            member_to_set: The variable that holds the value or state of the
                           slider.
            slider_member_to_set: The variable that holds the current value of
                                  the slider.
            validation_sequence (Regex): A regular expression used to validate
                                         the input value.

        Returns: (void) Nothing.

        Preconditions: None.

        Postconditions:
            - A new slider row is added to the `row_container`.
            - The slider's value is updated based on the input and validated
              against the given regex.
    */
    private void AddSliderRow(
        VBoxContainer row_container,
        string header_text,
        string slider_text,
        string label_text,
        SLIDER_SETTING which_setting,
        int min, 
        int max, 
        double steps,
        Action<string> update_device_settings_method,
        ref LineEdit member_to_set,
        ref HSlider slider_member_to_set,
        Regex validation_sequence)
    {
        // Determine which device setting we are changing.
        float cur_val = 1;
        // A setting counts as custom only when its value differs from the global default. A custom
        // value that the user set equal to the global value therefore opens as unchecked, and it
        // then tracks the default.
        bool is_setting_default = false;
        switch (which_setting) {
            case SLIDER_SETTING.TIME_UNTIL_GRAY:
                cur_val = m_settings.m_tag_time_until_gray;
                is_setting_default = cur_val == m_devices.m_global_settings.m_tag_time_until_gray;
                break;
            case SLIDER_SETTING.TIME_UNTIL_REMOVE:
                cur_val = m_settings.m_tag_time_until_remove;
                is_setting_default = cur_val == m_devices.m_global_settings.m_tag_time_until_remove;
                break;
            case SLIDER_SETTING.TRAIL:
                cur_val = m_settings.m_tag_trail_length;
                is_setting_default = cur_val == m_devices.m_global_settings.m_tag_trail_length;                
                break;
            case SLIDER_SETTING.SMOOTHING:
                cur_val = m_settings.m_tag_smoothing;
                is_setting_default = cur_val == m_devices.m_global_settings.m_tag_smoothing;
                break;
        }

        // Header section of the setting -- this will also control the configuration
        // of the settings by checking and unchecking the box.
        HBoxContainer header_container = new HBoxContainer();
        CheckBox header_checkbox = new CheckBox();
        header_container.AddChild(header_checkbox);
        var header_label = m_panel.CreateLabel(header_text, Colors.BLACK, HorizontalAlignment.Left);
        header_label.AddThemeColorOverride("font_color", Colors.DARK_GREY);
        header_container.AddChild(header_label);
        row_container.AddChild(header_container);

        // The rest of the slider setting -- header color will subside if the user unchecks the header.
        HBoxContainer sub_container = m_panel.CreateIndentationContainer(SUB_OPTION_INDENTATION);
        row_container.AddChild(sub_container);

        VBoxContainer slider_container = new VBoxContainer();
        sub_container.AddChild(slider_container);
        slider_container.AddChild(m_panel.CreateLabel(slider_text, Colors.BLACK, HorizontalAlignment.Left));

        BoxContainer slider_setting_container = new HBoxContainer();
        slider_container.AddChild(slider_setting_container);

        var slider = m_panel.CreateSlider(min, max, steps, SLIDER_MIN_SIZE);
        slider.Value = cur_val;
        // Both controls start read-only. Only checking the header checkbox in
        // ToggledSliderCheckbox unlocks them.
        slider.Editable = false;
        slider_member_to_set = slider;
        slider_setting_container.AddChild(slider);

        var field_entry = new LineEdit();
        field_entry.Text = cur_val.ToString();
        field_entry.Editable = false;
        member_to_set = field_entry;
        field_entry.SelectAllOnFocus = true;
        slider_setting_container.AddChild(field_entry);

        // Connect slider events
        slider.DragStarted += () => {
            // While this is true, _Process stops overwriting the slider and entry from the
            // settings. Without it, a drag in progress would be reset every frame.
            m_slider_focused = true;
        };
        // The setting is applied only when the drag ends, not on every ValueChanged. During the
        // drag, ValueChanged updates only the entry text.
        slider.DragEnded += (is_value_changed) => {
            m_panel.AlteredSlider(slider.Value, field_entry, update_device_settings_method);
            m_slider_focused = false;
        };
        slider.ValueChanged += (new_val) => {
            field_entry.Text = new_val.ToString();
        };

        // Connect field entry events
        field_entry.TextChanged += (new_text) => {
            // Range and regex checks are done by EnteredSliderInput, which receives min, max and
            // the regex for this row.
            m_panel.EnteredSliderInput(new_text, min, max, field_entry, slider, update_device_settings_method, validation_sequence);
        };
        field_entry.FocusEntered += () => {
            m_text_box_focused = true;
        };
        field_entry.FocusExited += () => {
            m_text_box_focused = false;
        };

        Label slider_label = m_panel.CreateLabel(label_text, Colors.BLACK, HorizontalAlignment.Left);

        // Connect slider checkbox
        header_checkbox.Toggled += (new_state) => {
            ToggledSliderCheckbox(
                new_state, 
                header_label, 
                slider, 
                field_entry, 
                which_setting, 
                update_device_settings_method
            );
        };

        slider_setting_container.AddChild(slider_label);
        // This is set last, after the Toggled handler is connected. If it changes the box to
        // unchecked... it starts unchecked, so only a pressed value fires Toggled, which makes the
        // slider and entry editable. A setting equal to the global default stays unchecked and
        // read-only.
        header_checkbox.ButtonPressed = !is_setting_default;
    }    

    /**
        Method: UpdateTagTimeUntilGray()

        Description: Updates the time (in seconds) a tag waits before transitioning
        to the gray state within the device configuration popup. This updates
        both the device settings and the tag (referred to as a device in the
        code) behavior if the tag is currently being rendered.

        Parameters: 
            new_val (string): The new value for the wait time (in seconds) as a string.

        Returns: void

        Preconditions: 
            - `new_val` must be a valid string that represents an integer.
            - `m_settings` must be properly initialized and linked to the device.

        Postconditions:
            - The tag’s wait time before transitioning to gray is updated, and
              the tag’s behavior is adjusted accordingly, if applicable.
    */
    private void UpdateTagTimeUntilGray(string new_val) {
        // This throws on non-integer text. Callers pass text already validated against
        // Panel.INT_REGEX, or a global value that is converted to a string.
        int new_time_until_gray = int.Parse(new_val);
        m_settings.m_tag_time_until_gray = new_time_until_gray;
        // The cast assumes a live device under this serial number is a Tag. Slider rows are
        // created only when the settings are not an anchor's.
        if (m_devices.m_device_dict.TryGetValue(m_device_serial_num, out Device device)) {
            ((Tag)device).UpdateTimeUntilGray(new_time_until_gray);
        }
    }

    /**
        Method: UpdateTagTimeUntilRemove()

        Description: Updates the time after which a tag is removed if it goes
        undetected within the device configuration popup. This updates both the
        device settings and the tag's (referred to as a device in the code)
        behavior if the tag (device) is currently being rendered.

        Parameters: 
            new_val (string): The new value for the wait time (in seconds) as a string.

        Returns: void

        Preconditions: 
            - The `new_val` must be a valid string that represents an integer.
            - `m_settings` must be properly initialized and linked to the device.

        Postconditions:
            - The tag’s settings are updated, and if the tag (device) is currently being rendered, its behavior is updated accordingly.
    */
    private void UpdateTagTimeUntilRemove(string new_val) {
        int new_time_until_remove = int.Parse(new_val);
        m_settings.m_tag_time_until_remove = new_time_until_remove;
        if (m_devices.m_device_dict.TryGetValue(m_device_serial_num, out Device device)) {
            ((Tag)device).UpdateTimeUntilRemove();
        }
    }

    /**
        Method: UpdateTrailLength()

        Description: Updates the trail length (in seconds) of a tag within the
        device configuration popup. This updates both the device settings and
        the tag's (referred to as a device in the code) behavior if the tag is
        currently being rendered.

        Parameters: 
            new_val (string): The new value for the trail length (in seconds) as a string.

        Returns: void

        Preconditions: 
            - `new_val` must be a valid string that represents a floating-point number.
            - `m_settings` must be properly initialized and linked to the device.

        Postconditions:
            - The tag’s trail length is updated, and if the tag is currently being
              rendered, its behavior is updated accordingly.
    */
    private void UpdateTrailLength(string new_val) {
        // The trail row is validated with INT_OR_FLOAT_REGEX, so this uses float.Parse rather than
        // int.Parse.
        float new_trail_length = float.Parse(new_val);
        m_settings.m_tag_trail_length = new_trail_length;
        if (m_devices.m_device_dict.ContainsKey(m_device_serial_num)) {
            var tag = m_devices.m_device_dict[m_device_serial_num];
            ((Tag)tag).UpdateTrailLength(new_trail_length);
        }
    }

    /**
        Method: UpdateSmoothing()

        Description: Updates the smoothing factor of a tag in the device
        settings.

        Parameters: 
            new_val (string): The new value for the smoothing factor as a string.

        Returns: void

        Preconditions: 
            - `new_val` must be a valid string that represents a floating-point number.
            - `m_settings` must be properly initialized and linked to the device.

        Postconditions:
            - The tag's smoothing factor is updated in its settings.
    */
    private void UpdateSmoothing(string new_val) {
        // The value is stored only in the settings. Unlike the other update methods, this one does
        // not notify the live tag.
        float new_smoothing = float.Parse(new_val);
        m_settings.m_tag_smoothing = new_smoothing;
    }

    // Helper button for slider enabling and disabling
    private void ToggledSliderCheckbox(bool new_state, Label header, HSlider slider, LineEdit text_entry, SLIDER_SETTING which_setting_for_default, Action<string> update_device_settings_method) {
        if (new_state) {
            slider.Editable = true;
            text_entry.Editable = true;
            header.AddThemeColorOverride("font_color", Colors.BLACK);
        } else {
            // Use global settings:
            float val = GetWhichGlobalSettingForSliderType(which_setting_for_default);
            slider.Value = val;
            slider.Editable = false;
            text_entry.Text = val.ToString();
            text_entry.Editable = false;
            header.AddThemeColorOverride("font_color", Colors.DARK_GREY);
            // The float is passed as text because the update methods parse strings.
            // UpdateTagTimeUntilGray and UpdateTagTimeUntilRemove use int.Parse, so the global
            // time values must hold whole numbers, since a value such as "2.5" would throw.
            update_device_settings_method.Invoke(val.ToString());
        }
    } 

    // Helper to determine the global default of each device setting
    private float GetWhichGlobalSettingForSliderType(SLIDER_SETTING which_setting) {
        switch (which_setting) {
            case SLIDER_SETTING.TIME_UNTIL_GRAY:
                return m_devices.m_global_settings.m_tag_time_until_gray;
            case SLIDER_SETTING.TIME_UNTIL_REMOVE:
                return m_devices.m_global_settings.m_tag_time_until_remove;
            case SLIDER_SETTING.TRAIL:
                return m_devices.m_global_settings.m_tag_trail_length;
            case SLIDER_SETTING.SMOOTHING:
                return m_devices.m_global_settings.m_tag_smoothing;
            default:
                // This is reached only for an enum value with no case above. It matches the
                // starting value 1 in AddSliderRow.
                return 1;
        }
    }

    /**
        Method: IsDeviceShowingSerialNumber()

        Description: Determines whether the serial number is being shown for
        the device currently being configured in the popup.

        Parameters: 
            (void)

        Returns: bool - `true` if the serial number is being displayed; `false`
                        otherwise.

        Preconditions: 
            - `m_settings` must be properly initialized and contain a valid
              `m_show_serial_numbers` value.

        Postconditions: None.
    */
    private bool IsDeviceShowingSerialNumber() {
        // The state names which device kinds show labels, so the answer depends on whether this
        // device is an anchor. HIDE_ALL, and a state naming only the other kind, fall through to
        // false.
        switch (m_settings.m_show_serial_numbers) {
            case DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ALL:
                return true;
            case DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ONLY_ANCHORS:
                if (m_settings.IsAnchor()) return true;
                break;
            case DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ONLY_TAGS:
                if (!m_settings.IsAnchor()) return true;
                break;
        }
        return false;
    }

    /**
        Method: UpdateDeviceSerialNumberVisiblityBasedOnCurrent()

        Description: Updates the visibility state of the device's serial number
        based on whether it should be shown or hidden.

        Parameters: 
            is_to_show (bool): Specifies whether the serial number should be
                               shown (`true`) or hidden (`false`).

        Returns: void

        Preconditions: 
            - `m_settings` must be properly initialized and contain a valid
              `m_show_serial_numbers` value.

        Postconditions:
            - The serial number visibility state in `m_settings` is updated
              based on the `is_to_show` parameter and the current state.
    */
    private void UpdateDeviceSerialNumberVisiblityBasedOnCurrent(bool is_to_show) {
        var current_visibility_state = m_settings.m_show_serial_numbers;

        // Pretty complex logic that needs evaluation of the current visibility state
        // because the visibility state could possibly be changed by a separate device,
        // so inexplicit logic is needed to ensure correctness.
        if (m_settings.IsAnchor()) { // Anchor update logic
            // Showing an anchor's label keeps the tag half. SHOW_ALL or SHOW_ONLY_TAGS becomes
            // SHOW_ALL, and otherwise the result is SHOW_ONLY_ANCHORS.
            if (is_to_show) {
                m_settings.m_show_serial_numbers = (
                    current_visibility_state == DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ALL
                    || current_visibility_state == DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ONLY_TAGS
                        ? DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ALL
                        : DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ONLY_ANCHORS
                );
            } else {
                // Hiding an anchor's label keeps the tag half. SHOW_ALL or SHOW_ONLY_TAGS becomes
                // SHOW_ONLY_TAGS, and anything else becomes HIDE_ALL.
                m_settings.m_show_serial_numbers = (
                    current_visibility_state == DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ALL
                    || current_visibility_state == DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ONLY_TAGS
                        ? DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ONLY_TAGS
                        : DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.HIDE_ALL
                );
            }
        } else { // Tag update logic
            // Turning a tag's label on keeps the anchor half too. SHOW_ALL or SHOW_ONLY_ANCHORS
            // becomes SHOW_ALL, and SHOW_ONLY_TAGS or HIDE_ALL becomes SHOW_ONLY_TAGS.
            if (is_to_show) {
                m_settings.m_show_serial_numbers = (
                    current_visibility_state == DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ALL
                    || current_visibility_state == DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ONLY_ANCHORS
                        ? DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ALL
                        : DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ONLY_TAGS
                );
            } else {
                // Turning a tag's label off keeps the anchor half of the state. SHOW_ALL or
                // SHOW_ONLY_ANCHORS becomes SHOW_ONLY_ANCHORS, and anything else becomes
                // HIDE_ALL. The enum holds both kinds of device in one value, so each branch must
                // keep the other kind's visibility as it found it.
                m_settings.m_show_serial_numbers = (
                    current_visibility_state == DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ALL
                    || current_visibility_state == DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ONLY_ANCHORS
                        ? DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ONLY_ANCHORS
                        : DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.HIDE_ALL
                );
            }
        }
    }
}
