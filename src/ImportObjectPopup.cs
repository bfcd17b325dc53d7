/*
 * Builds a popup form for adding a 3D object and keeps a semi-transparent preview object, stored
 * in the object manager under a fixed key, in step with the form. Type, color, name, position,
 * rotation, scale and lock settings are edited in the form. The coordinate boxes push each change
 * straight into the preview and are rewritten from the preview when they lose focus. For Image and
 * Custom types an asset must be chosen, either picked from stored assets or imported through a
 * file dialog, and the preview's texture or mesh follows that choice. m_file_path and
 * m_file_imported track the current asset so an imported one can be deleted when it is replaced.
 * Submit spawns a real object from the form's values and closes the popup.
 */
using Godot;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

public partial class ImportObjectPopup : Popup
{
    // Constants
    private const string VISUALIZATION_OBJECT_NAME = "--visualization";
    private const string NO_FILE_MESSAGE = "No File Selected...";

    /// <summary>
    /// Id of the "Import New Asset" entry in the asset dropdown. The asset dropdown handler
    /// compares the picked item's id against it.
    /// </summary>
    private const int NEW_ASSET_ID = 0;

    /// <summary>
    /// Alpha used for the preview's color and when opening the color picker. The submitted object
    /// is spawned with alpha 1 instead.
    /// </summary>
    private const float VISUALIZATION_TRANSPARENCY = 0.75f;

    private const int BORDER_WIDTH = 2;
    private const int CORNER_RADIUS = 10;
    private const int CONTENT_MARGIN = 4;

    /// <summary>
    /// Width handed to CreateIndentationContainer between the Scale label and the aspect-lock
    /// controls.
    /// </summary>
    private const int ASPECT_INDENTATION = 11;

    /// <summary>
    /// Path of the chosen asset; empty means none is chosen. For imports it holds the destination
    /// returned by the loader, not the path the user browsed to.
    /// </summary>
    private string m_file_path = "";
    // Whether m_file_path was imported here, rather than picked from the stored assets
    private bool m_file_imported = false;

    // Components
    private ObjectManager m_objects;
    private Navbar m_navbar;
    private ConfigLoader m_config_loader;

    private OptionButton m_type_dropdown;
    private StyleBoxFlat m_background_style;
    private LineEdit m_name_textbox;

    private LineEdit m_pos_x_textbox, m_pos_y_textbox, m_pos_z_textbox;
    private LineEdit m_rot_x_textbox, m_rot_y_textbox, m_rot_z_textbox;
    private LineEdit m_scale_x_textbox, m_scale_y_textbox, m_scale_z_textbox;

    private CheckBox m_lock_aspect_checkbox, m_lock_object_checkbox;
    private StyleBoxFlat m_locked_style;

    /// <summary>
    /// Id of the type last handled by the type dropdown handler. IsDefaultName reads it before it
    /// is updated, and the import and asset code use it to choose the Image or Custom branch. It
    /// holds 0 until the first selection.
    /// </summary>
    private int m_prev_type_selected;
    private HBoxContainer m_import_box;
    private Label m_file_path_label;
    private Button m_submit_button;
    private OptionButton m_asset_dropdown;
    private readonly Color FONT_COLOR = Godot.Colors.Black;

    /// <summary>
    /// Builds every control and wires its handlers, then spawns the preview at the end. Handlers
    /// that reach the preview by name can only run safely after that spawn.
    /// </summary>
    public ImportObjectPopup(ObjectManager objects, Navbar navbar, ConfigLoader config_loader) : base(){
        m_objects = objects;
        m_navbar = navbar;
        m_config_loader = config_loader;

        m_title_label.Text = "Import Object";

        // Object Type Dropdown
        VBoxContainer type_name_box = new();
        type_name_box.AddChild(
            m_panel.CreateLabel("Object Type:", FONT_COLOR),
            @internal: Node.InternalMode.Disabled
        );

        m_type_dropdown = new OptionButton();
        // Adds one dropdown entry per ObjectType value, with the enum's integer as the item id, so
        // GetItemId maps back to the type with a cast.
        foreach(var id in Enum.GetValues(typeof(Object3D.ObjectType))){
            m_type_dropdown.AddItem(id.ToString(), (int)id);
        }

        m_type_dropdown.ItemSelected += (long index) => {
            // Clean up previous selection
            m_objects.SetObjectType(VISUALIZATION_OBJECT_NAME, (Object3D.ObjectType)m_type_dropdown.GetItemId(m_type_dropdown.Selected), false);

            // This must run before m_prev_type_selected changes, because IsDefaultName compares
            // the name against the old type. Example: with the old type Image and the name
            // "Image(2)", the name matches and is replaced with the new type's name; a name the
            // user typed is kept.
            UpdateDefaultName();
            m_prev_type_selected = m_type_dropdown.GetItemId(m_type_dropdown.Selected);

            // The asset dropdown is shown only for types in CUSTOM_TYPES.
            m_asset_dropdown.Visible =  Object3D.CUSTOM_TYPES.Contains((Object3D.ObjectType)m_prev_type_selected);
            // Drops the asset imported for the old type before the dropdown is rebuilt for the new
            // one. A stored asset that was only picked stays.
            if(m_file_path != "" && m_file_imported) {
                m_config_loader.DeleteAsset(m_file_path);
            }
            // ResetAssetDropdown now sees the new type in m_prev_type_selected. It clears the
            // preview's texture for Image or restores a box mesh for Custom, and it always empties
            // m_file_path and disables Submit.
            ResetAssetDropdown();

            m_import_box.Visible = Object3D.CUSTOM_TYPES.Contains((Object3D.ObjectType)m_prev_type_selected);
            // The entries are rebuilt from scratch for the new type. Types other than Image and
            // Custom get no entries at all.
            m_asset_dropdown.Clear();

            if(m_prev_type_selected == (int)Object3D.ObjectType.Image) {
                m_asset_dropdown.AddItem("Import New Asset", NEW_ASSET_ID);
                // Items added without an id take their index as id in Godot. Stored paths
                // therefore get ids from 1 upward and never collide with NEW_ASSET_ID.
                foreach(string path in m_config_loader.GetImageAssets()){
                   m_asset_dropdown.AddItem(path);
                }
            }

            else if(m_prev_type_selected == (int)Object3D.ObjectType.Custom) {
                m_asset_dropdown.AddItem("Import New Asset", NEW_ASSET_ID);
                foreach(string path in m_config_loader.GetModelAssets()){
                    m_asset_dropdown.AddItem(path);
                }
            }

            // Types that need an asset start with Submit disabled. It is enabled only after an
            // asset loads, in ImportAsset or in the asset dropdown handler.
            m_submit_button.Disabled = Object3D.CUSTOM_TYPES.Contains((Object3D.ObjectType)m_prev_type_selected);
        };

        type_name_box.AddChild(
            m_type_dropdown,
            @internal: Node.InternalMode.Disabled
        );

        type_name_box.AddChild(
            m_panel.CreateLabel("Color:", FONT_COLOR),
            @internal: Node.InternalMode.Disabled
        );

        Godot.Panel background = new Godot.Panel();
        background.CustomMinimumSize = new Vector2(100, 35);

        // Holds the chosen color. The swatch draws it, _Process refreshes it from the preview, and
        // SpawnParsedObject and the asset code read BgColor back.
        m_background_style = new StyleBoxFlat
        {
            BgColor = Colors.WHITE
        };
        m_background_style.SetBorderWidthAll(BORDER_WIDTH);
        m_background_style.SetCornerRadiusAll(CORNER_RADIUS);
        m_background_style.BorderColor = Colors.BLACK;
        background.AddThemeStyleboxOverride("panel", m_background_style);

        // Releasing the left button on the swatch opens the color picker for the preview. The
        // swatch itself is only updated later, by _Process.
        background.GuiInput += (input_event) =>
        {
            if(input_event is InputEventMouseButton mouse_input && mouse_input.IsReleased() && mouse_input.ButtonIndex == MouseButton.Left){
                m_navbar.CreateObjectColorPickerPopup(VISUALIZATION_OBJECT_NAME, new Color(m_background_style.BgColor, VISUALIZATION_TRANSPARENCY));
            }
        };

        type_name_box.AddChild(
            background,
            @internal: Node.InternalMode.Disabled
        );

        //  Name
        type_name_box.AddChild(
        m_panel.CreateLabel("Name:", FONT_COLOR),
            @internal: Node.InternalMode.Disabled
        );

        m_name_textbox = new LineEdit();
        // When the box loses focus, its name is replaced by whatever NextValidName returns for it.
        m_name_textbox.FocusExited += () => {
            m_name_textbox.Text = m_objects.NextValidName(m_name_textbox.Text);
        };

        type_name_box.AddChild(
            m_name_textbox,
            @internal: Node.InternalMode.Disabled
        );

        // Transform
        VBoxContainer transform = new();

        transform.AddChild(
            m_panel.CreateLabel("Position:", FONT_COLOR),
            @internal: Node.InternalMode.Disabled
        );

        HBoxContainer position_values = new();
        // Position X
        position_values.AddChild(
            m_panel.CreateLabel("X:", Colors.RED),
            @internal: Node.InternalMode.Disabled
        );

        // Typing in a coordinate box updates the preview on every change. Leaving the box rewrites
        // all three boxes from the preview, so text that never parsed is replaced by the current
        // value.
        m_pos_x_textbox = CreateCoordTextbox("0",
        changedAction: (string text) =>
        {
            Object3D vis = m_objects.m_object_dict[VISUALIZATION_OBJECT_NAME];
            // ParseCoord passes the box's label letter on to UpdatePosition. The refresh methods
            // show the preview's Z in the X box, X in the Y box and Y in the Z box.
            ParseCoord(text, 'x', vis.UpdatePosition);
        },
        exitedAction: () =>
        {
            UpdatePositionTextboxes();
        });

        position_values.AddChild(
            m_pos_x_textbox,
            @internal: Node.InternalMode.Disabled
        );

        // Position Y
        position_values.AddChild(
            m_panel.CreateLabel("Y:", Colors.GREEN),
            @internal: Node.InternalMode.Disabled
        );

        m_pos_y_textbox = CreateCoordTextbox("0",
        changedAction: (string text) =>
        {
            Object3D vis = m_objects.m_object_dict[VISUALIZATION_OBJECT_NAME];
            ParseCoord(text, 'y', vis.UpdatePosition);
        },
        exitedAction: () =>
        {
            UpdatePositionTextboxes();
        });

        position_values.AddChild(
            m_pos_y_textbox,
            @internal: Node.InternalMode.Disabled
        );

        // Position Z
        position_values.AddChild(
            m_panel.CreateLabel("Z:", Colors.BLUE),
            @internal: Node.InternalMode.Disabled
        );

        m_pos_z_textbox = CreateCoordTextbox("0",
        changedAction: (string text) =>
        {
            Object3D vis = m_objects.m_object_dict[VISUALIZATION_OBJECT_NAME];
            ParseCoord(text, 'z', vis.UpdatePosition);
        },
        exitedAction: () =>
        {
            UpdatePositionTextboxes();
        });

        position_values.AddChild(
            m_pos_z_textbox,
            @internal: Node.InternalMode.Disabled
        );
        transform.AddChild(position_values);

        // Rotation
        transform.AddChild(
            m_panel.CreateLabel("Rotation:", FONT_COLOR),
            @internal: Node.InternalMode.Disabled
        );

        HBoxContainer rotation_values = new();
        // Rotation X
        rotation_values.AddChild(
            m_panel.CreateLabel("X:", Colors.RED),
            @internal: Node.InternalMode.Disabled
        );

        // The rotation boxes work the same way and are refreshed from RotationDegrees, so they
        // hold degrees.
        m_rot_x_textbox = CreateCoordTextbox("0",
        changedAction: (string text) =>
        {
            Object3D vis = m_objects.m_object_dict[VISUALIZATION_OBJECT_NAME];
            ParseCoord(text, 'x', vis.UpdateRotation);
        },
        exitedAction: () =>
        {
            UpdateRotationTextboxes();
        });

        rotation_values.AddChild(
            m_rot_x_textbox,
            @internal: Node.InternalMode.Disabled
        );

        // Rotation Y
        rotation_values.AddChild(
            m_panel.CreateLabel("Y:", Colors.GREEN),
            @internal: Node.InternalMode.Disabled
        );

        m_rot_y_textbox = CreateCoordTextbox("0",
        changedAction: (string text) =>
        {
            Object3D vis = m_objects.m_object_dict[VISUALIZATION_OBJECT_NAME];
            ParseCoord(text, 'y', vis.UpdateRotation);
        },
        exitedAction: () =>
        {
            UpdateRotationTextboxes();
        });

        rotation_values.AddChild(
            m_rot_y_textbox,
            @internal: Node.InternalMode.Disabled
        );

        // Rotation Z
        rotation_values.AddChild(
            m_panel.CreateLabel("Z:", Colors.BLUE),
            @internal: Node.InternalMode.Disabled
        );

        m_rot_z_textbox = CreateCoordTextbox("0",
        changedAction: (string text) =>
        {
            Object3D vis = m_objects.m_object_dict[VISUALIZATION_OBJECT_NAME];
            ParseCoord(text, 'z', vis.UpdateRotation);
        },
        exitedAction: () =>
        {
            UpdateRotationTextboxes();
        });

        rotation_values.AddChild(
            m_rot_z_textbox,
            @internal: Node.InternalMode.Disabled
        );
        transform.AddChild(rotation_values);

        // Scale
        HBoxContainer scale_header = new();
        scale_header.AddChild(
            m_panel.CreateLabel("Scale:", FONT_COLOR),
            @internal: Node.InternalMode.Disabled
        );

        scale_header.AddChild(
            m_panel.CreateIndentationContainer(ASPECT_INDENTATION),
            @internal: Node.InternalMode.Disabled
        );

        // Starts checked. Toggling writes straight into the preview's properties, and
        // SpawnParsedObject also copies the checkbox state into the submitted object.
        m_lock_aspect_checkbox = m_panel.CreateCheckBox(true, toggle_action: (toggled) =>
        {
            m_objects.m_object_dict[VISUALIZATION_OBJECT_NAME].m_object_properties.m_aspect_ratio_locked = toggled;
        });
        scale_header.AddChild(
            m_panel.CreateLabel("Lock Aspect Ratio", FONT_COLOR),
            @internal: Node.InternalMode.Disabled
        );

        scale_header.AddChild(
            m_lock_aspect_checkbox,
            @internal: Node.InternalMode.Disabled
        );
        transform.AddChild(scale_header);

        HBoxContainer scale_values = new();
        // Scale X
        scale_values.AddChild(
            m_panel.CreateLabel("X:", Colors.RED),
            @internal: Node.InternalMode.Disabled
        );

        // Scale boxes pass scale: true, so ParseCoord rejects zero, negative and trailing-dot
        // input. After each accepted change it refreshes all three scale boxes.
        m_scale_x_textbox = CreateCoordTextbox("1",
        changedAction: (string text) =>
        {
            Object3D vis = m_objects.m_object_dict[VISUALIZATION_OBJECT_NAME];
            ParseCoord(text, 'x', vis.UpdateScale, true);
        },
        exitedAction: () =>
        {
            UpdateScaleTextboxes();
        });

        scale_values.AddChild(m_scale_x_textbox,
        @internal: Node.InternalMode.Disabled
        );

        // Scale Y
        scale_values.AddChild(
            m_panel.CreateLabel("Y:", Colors.GREEN),
            @internal: Node.InternalMode.Disabled
        );

        m_scale_y_textbox = CreateCoordTextbox("1",
        changedAction: (string text) =>
        {
            Object3D vis = m_objects.m_object_dict[VISUALIZATION_OBJECT_NAME];
            ParseCoord(text, 'y', vis.UpdateScale, true);
        },
        exitedAction: () =>
        {
            UpdateScaleTextboxes();
        });
        scale_values.AddChild(m_scale_y_textbox,
        @internal: Node.InternalMode.Disabled
        );

        // Scale Z
        scale_values.AddChild(
            m_panel.CreateLabel("Z:", Colors.BLUE),
            @internal: Node.InternalMode.Disabled
        );

        m_scale_z_textbox = CreateCoordTextbox("1",
        changedAction: (string text) =>
        {
            Object3D vis = m_objects.m_object_dict[VISUALIZATION_OBJECT_NAME];
            ParseCoord(text, 'z', vis.UpdateScale, true);
        },
        exitedAction: () =>
        {
            UpdateScaleTextboxes();
        });

        scale_values.AddChild(
            m_scale_z_textbox,
            @internal: Node.InternalMode.Disabled
        );
        transform.AddChild(scale_values);

        // Visualization Info + Import + Submit
        VBoxContainer visualization_import_submit = new();
        HBoxContainer visualization_info = new();
        PanelContainer transform_wrapper = new();
        transform_wrapper.CustomMinimumSize = new Vector2(0, 200);

        // Style of the frame around the form. The Lock Object checkbox changes only its border
        // color, as a visible cue.
        m_locked_style = new StyleBoxFlat
        {
            BgColor = Colors.GREY_TRANSPARENT,
            BorderColor = Colors.GREY_TRANSPARENT
        };
        m_locked_style.SetBorderWidthAll(BORDER_WIDTH);
        m_locked_style.SetCornerRadiusAll(CORNER_RADIUS);
        m_locked_style.SetContentMarginAll(CONTENT_MARGIN);
        transform_wrapper.AddThemeStyleboxOverride("panel", m_locked_style);

        visualization_info.AddChild(
            type_name_box,
            @internal: Node.InternalMode.Disabled
        );

        visualization_info.AddChild(
            transform,
            @internal: Node.InternalMode.Disabled
        );

        transform_wrapper.AddChild(visualization_info);
        visualization_import_submit.AddChild(transform_wrapper);

        // Import
        m_import_box = new HBoxContainer();
        m_import_box.AddThemeConstantOverride("separation", 20);
        m_import_box.Visible = false;

        Button import_button = m_panel.CreateButton("Browse");
        import_button.Pressed += () => {
            // The dialog filters by image types for Image and by model types for every other type.
            string[] file_types = m_prev_type_selected == (int)Object3D.ObjectType.Image ? ConfigLoader.SUPPORTED_IMAGE_TYPES : ConfigLoader.SUPPORTED_MODEL_TYPES;
            FileDialog import_file_dialog = m_navbar.CreateFileDialog(FileDialog.FileModeEnum.OpenFile, file_types);

            import_file_dialog.FileSelected += (path) => {
                // The size check comes first, so one file gets at most one warning. After a
                // warning the import happens only if Continue is pressed, and the return skips the
                // immediate import.
                if(m_config_loader.IsLargeAsset(path)){
                    m_panel.CreateAcceptDialog("Warning", new Vector2I(200, 100), $"Asset Size Exceeds {100:n0} MB,\nLoad Times May Increase", "Continue", () => {
                        ImportAsset(path);
                    });
                    return;
                }

                // The vertex count is checked only for Custom.
                if(m_prev_type_selected == (int)Object3D.ObjectType.Custom && m_config_loader.IsLargeVertexCount(path)){
                    m_panel.CreateAcceptDialog("Warning", new Vector2I(200, 100), $"Model Vertex Count Exceeds {ConfigLoader.LARGE_VERTEX_COUNT:n0},\nLoad Times May Increase", "Continue", () => {
                        ImportAsset(path);
                    });
                    return;
                }

                ImportAsset(path);
            };

            import_file_dialog.Show();
        };

        m_import_box.AddChild(
            import_button,
            @internal: Node.InternalMode.Disabled
        );

        m_file_path_label = m_panel.CreateLabel(NO_FILE_MESSAGE, FONT_COLOR);

        m_import_box.AddChild(
            m_file_path_label,
            @internal: Node.InternalMode.Disabled
        );

        // Submit Button
        HBoxContainer submit_box = new();
        submit_box.AddThemeConstantOverride("separation", 20);

        m_submit_button = m_panel.CreateButton("Submit");
        // The name is made valid once more because it may have been typed without leaving the box.
        // The object is then spawned with alpha 1, and the close button's pressed signal is
        // emitted so its connected handlers run.
        m_submit_button.Pressed += () =>
        {
            m_name_textbox.Text = m_objects.NextValidName(m_name_textbox.Text);
            SpawnParsedObject();
            m_close_button.EmitSignal("pressed");
        };

        submit_box.AddChild(
            m_submit_button,
            @internal: Node.InternalMode.Disabled
        );


        HBoxContainer lock_object_box = new();

        m_lock_object_checkbox = m_panel.CreateCheckBox(false);
        // Only the frame's border changes here. The lock itself is read from ButtonPressed when
        // the object is spawned.
        m_lock_object_checkbox.Toggled += (toggled) =>
        {
            if(toggled){
                m_locked_style.BorderColor = Colors.BLACK;
            } else {
                m_locked_style.BorderColor = Colors.GREY_TRANSPARENT;
            }
        };

        lock_object_box.AddChild(
            m_panel.CreateLabel("Lock Object", FONT_COLOR),
            @internal: Node.InternalMode.Disabled
        );

        lock_object_box.AddChild(
            m_lock_object_checkbox,
            @internal: Node.InternalMode.Disabled
        );

        submit_box.AddChild(
            lock_object_box,
            @internal: Node.InternalMode.Disabled
        );

        // Asset Dropdown
        m_asset_dropdown = new OptionButton();
        m_asset_dropdown.Visible = false;

        m_asset_dropdown.ItemSelected += (idx) => {
            // The "Import New Asset" entry shows the Browse row and clears the current choice
            // through ResetAssetDropdown.
            if(m_asset_dropdown.GetItemId((int)idx) == NEW_ASSET_ID){
                m_import_box.Visible = true;
                ResetAssetDropdown();
                return;
            }

            m_import_box.Visible = false;
            // Removes the asset imported before the new path is taken; a picked stored asset stays.
            if(m_file_path != "" && m_file_imported) {
                m_config_loader.DeleteAsset(m_file_path);
            }
            ResetAssetDropdown();
            // The item text is the stored asset path. m_file_imported stays false from the reset,
            // so the popup's own delete calls skip this asset.
            m_file_path = m_asset_dropdown.GetItemText((int)idx);
            m_submit_button.Disabled = false;

            if(m_prev_type_selected == (int)Object3D.ObjectType.Image) {
                (Material? image_file_texture, float image_aspect_ratio, string _) = m_objects.CreateTextureFromImage(m_file_path);
                // A null material means loading failed. Submit is disabled again and the preview
                // stays as the reset left it.
                if(image_file_texture == null) {
                    m_submit_button.Disabled = true;
                    return;
                }
                Object3D vis = m_objects.m_object_dict[VISUALIZATION_OBJECT_NAME];
                vis.m_object_properties.m_file_path = m_file_path;
                // Scale is adjusted only while it is still (1,1,1), so a scale the user set
                // survives. Example: an aspect ratio of 1.5 gives a scale of (1.5, 1, 1); after
                // the refresh the Y box shows 1.5, since that box displays X.
                if(vis.Scale == Vector3.One) {
                    vis.Scale = new Vector3(image_aspect_ratio, 1, 1);
                    UpdateScaleTextboxes();
                }
                vis.SetColor(new Color(m_background_style.BgColor, VISUALIZATION_TRANSPARENCY), true, image_file_texture);
                return;
            }

            if(m_prev_type_selected == (int)Object3D.ObjectType.Custom) {
                Mesh? asset_file_mesh = null;
                bool success = false;
                (asset_file_mesh, success, string _) = m_config_loader.LoadAsset(m_file_path, (path) => m_config_loader.LoadGltfMesh(path));
                if(!success || asset_file_mesh == null) {
                    m_submit_button.Disabled = true;
                    return;
                }
                Object3D vis = m_objects.m_object_dict[VISUALIZATION_OBJECT_NAME];
                vis.m_object_properties.m_file_path = m_file_path;
                // The collision shape is built from the same mesh, so the preview's collision
                // follows the new mesh.
                vis.UpdateMesh(asset_file_mesh, m_config_loader.CreateCollisionShape(asset_file_mesh, m_file_path));
            }
        };

        visualization_import_submit.AddChild(
            m_asset_dropdown,
            @internal: Node.InternalMode.Disabled
        );

        visualization_import_submit.AddChild(
            m_import_box,
            @internal: Node.InternalMode.Disabled
        );

        visualization_import_submit.AddChild(
            submit_box,
            @internal: Node.InternalMode.Disabled
        );

        m_panel.AddChild(
            visualization_import_submit,
            @internal: Node.InternalMode.Disabled
        );

        // Spawn initial visualization object
        SpawnParsedObject(VISUALIZATION_OBJECT_NAME, VISUALIZATION_TRANSPARENCY);

        // Marks the preview as not clickable.
        m_objects.m_object_dict[VISUALIZATION_OBJECT_NAME].m_clickable = false;

        // ignore_if_default forces the name to be set from the initial type, because the name box
        // starts empty.
        UpdateDefaultName(ignore_if_default: true);
    }

    /// <summary>
    /// Removes the preview; delete_asset is passed to DeleteObject unchanged.
    /// </summary>
    public void DeleteVisualizationObject(bool delete_asset = false)
    {
        m_objects.DeleteObject(VISUALIZATION_OBJECT_NAME, delete_asset);
    }

    /// <summary>
    /// Reads every control into a new ObjectProperties and spawns it under the typed name unless
    /// name_override is given. float.Parse throws if a box holds text that is not a number, so
    /// every coordinate box must hold a number when this runs.
    /// </summary>
    private void SpawnParsedObject(string? name_override = null, float alpha = 1f)
    {
        ObjectProperties props = new ObjectProperties();

        props.m_type = (Object3D.ObjectType)m_type_dropdown.GetItemId(m_type_dropdown.Selected);
        props.m_color = new ObjectColor(m_background_style.BgColor);
        props.m_transparency = alpha;
        props.m_position = new Vector3(float.Parse(m_pos_x_textbox.Text), float.Parse(m_pos_y_textbox.Text), float.Parse(m_pos_z_textbox.Text));
        props.m_rotation = new Vector3(float.Parse(m_rot_x_textbox.Text), float.Parse(m_rot_y_textbox.Text), float.Parse(m_rot_z_textbox.Text));
        props.m_scale = new Vector3(float.Parse(m_scale_x_textbox.Text), float.Parse(m_scale_y_textbox.Text), float.Parse(m_scale_z_textbox.Text));
        props.m_aspect_ratio_locked = m_lock_aspect_checkbox.ButtonPressed;
        props.m_object_locked = m_lock_object_checkbox.ButtonPressed;
        props.m_file_path = m_file_path;
        m_objects.SpawnObject(name_override == null ? m_name_textbox.Text : name_override, props);
    }

    /// <summary>
    /// Syncs the swatch each frame with the preview's current color, which the color picker changes
    /// on the object. The ContainsKey check lets this keep running after the preview has been
    /// deleted.
    /// </summary>
    public override void _Process(double delta)
    {
        base._Process(delta);

        // Update color
        if(m_objects.m_object_dict.ContainsKey(VISUALIZATION_OBJECT_NAME)){
            m_background_style.BgColor = m_objects.m_object_dict[VISUALIZATION_OBJECT_NAME].m_current_color;
        }
    }

    /// <summary>
    /// Rewrites the three position boxes from the preview with shifted axes: the X box shows
    /// Position.Z, the Y box shows X and the Z box shows Y. The caret goes to cursor_position,
    /// which is 0 by default.
    /// </summary>
    private void UpdatePositionTextboxes(int cursor_position = 0){
        Object3D vis = m_objects.m_object_dict[VISUALIZATION_OBJECT_NAME];
        m_pos_x_textbox.Text = vis.Position.Z.ToString();
        m_pos_x_textbox.CaretColumn = cursor_position;

        m_pos_y_textbox.Text = vis.Position.X.ToString();
        m_pos_y_textbox.CaretColumn = cursor_position;

        m_pos_z_textbox.Text = vis.Position.Y.ToString();
        m_pos_z_textbox.CaretColumn = cursor_position;
    }

    /// <summary>
    /// Rewrites the rotation boxes from RotationDegrees with the same shifted mapping as the
    /// position boxes.
    /// </summary>
    private void UpdateRotationTextboxes(int cursor_position = 0){
        Object3D vis = m_objects.m_object_dict[VISUALIZATION_OBJECT_NAME];

        m_rot_x_textbox.Text = vis.RotationDegrees.Z.ToString();
        m_rot_x_textbox.CaretColumn = cursor_position;
        m_rot_y_textbox.Text = vis.RotationDegrees.X.ToString();
        m_rot_y_textbox.CaretColumn = cursor_position;
        m_rot_z_textbox.Text = vis.RotationDegrees.Y.ToString();
        m_rot_z_textbox.CaretColumn = cursor_position;
    }

    /// <summary>
    /// Uses the same mapping for scale. ParseCoord passes the edited box's caret column, so typing
    /// continues where it was.
    /// </summary>
    private void UpdateScaleTextboxes(int cursor_position = 0){
        Object3D vis = m_objects.m_object_dict[VISUALIZATION_OBJECT_NAME];
        m_scale_x_textbox.Text = vis.Scale.Z.ToString();
        m_scale_x_textbox.CaretColumn = cursor_position;
        m_scale_y_textbox.Text = vis.Scale.X.ToString();
        m_scale_y_textbox.CaretColumn = cursor_position;
        m_scale_z_textbox.Text = vis.Scale.Y.ToString();
        m_scale_z_textbox.CaretColumn = cursor_position;
    }

    /// <summary>
    /// Replaces the name with the selected type's name, passed through NextValidName. Unless
    /// ignore_if_default is set, it does so only when the current name still looks like the
    /// previous type's default.
    /// </summary>
    private void UpdateDefaultName(bool ignore_if_default = false) {
        if(!ignore_if_default && !IsDefaultName(m_name_textbox.Text)){
            return;
        }
        m_name_textbox.Text = ((Object3D.ObjectType)m_type_dropdown.GetItemId(m_type_dropdown.Selected)).ToString();
        m_name_textbox.Text = m_objects.NextValidName(m_name_textbox.Text);
    }

    /// <summary>
    /// Matches the previous type's name alone or followed by a number in parentheses. Example: for
    /// Image, "Image" and "Image(12)" match, while "Image 2" and "MyImage" do not.
    /// </summary>
    private bool IsDefaultName(string current_name) {
        string default_name = ((Object3D.ObjectType)m_prev_type_selected).ToString();
        string pattern = @"^" + default_name + @"(\(\d+\))?$";
        return Regex.IsMatch(current_name, pattern);
    }

    /// <summary>
    /// Parses the text and hands axis and value to update_method; unparseable text is ignored.
    /// Scale input at or below zero, or ending in '.', is refused, since the refresh after a scale
    /// change would rewrite "1." as "1" mid-typing. An accepted scale is divided by the preview's
    /// component shown in that box. Example: the X box shows Scale.Z = 2, the user types 4, and
    /// update_method gets 2.
    /// </summary>
    private void ParseCoord(string text, char axis, Action<char, float> update_method, bool scale = false)
    {
        Object3D vis = m_objects.m_object_dict[VISUALIZATION_OBJECT_NAME];
        if(float.TryParse(text, out float value)){
            if(scale){
                if(value <= 0 || text[^1] == '.'){
                    return;
                }
                switch(axis){
                    case 'x':
                        value /= vis.Scale.Z; break;
                    case 'y':
                        value /= vis.Scale.X; break;
                    case 'z':
                        value /= vis.Scale.Y; break;
                }
            }
            update_method.Invoke(axis, value);
            // Position and rotation edits do not refresh the boxes, so the typed text stays as it
            // is.
            if(!scale){
                return;
            }
            switch(axis) {
                case 'x':
                    UpdateScaleTextboxes(m_scale_x_textbox.CaretColumn); break;
                case 'y':
                    UpdateScaleTextboxes(m_scale_y_textbox.CaretColumn); break;
                case 'z':
                    UpdateScaleTextboxes(m_scale_z_textbox.CaretColumn); break;
            }
        }
    }

    /// <summary>
    /// Creates a LineEdit with the initial text and hooks up whichever handlers are given.
    /// </summary>
    private LineEdit CreateCoordTextbox(string initial_val, LineEdit.TextChangedEventHandler? changedAction = null, Action? exitedAction = null){
        LineEdit textbox = new()
        {
            Text = initial_val
        };

        if(changedAction != null) {
            textbox.TextChanged += changedAction;
        }

        if(exitedAction != null) {
            textbox.FocusExited += exitedAction;
        }

        return textbox;
    }

    /// <summary>
    /// Clears the asset choice and disables Submit, then resets the preview's texture or mesh for
    /// the current type. It deletes nothing, so callers delete an imported asset before calling it,
    /// while m_file_path still holds that asset.
    /// </summary>
    private void ResetAssetDropdown() {
        m_file_path = "";
        m_file_imported = false;
        m_file_path_label.Text = NO_FILE_MESSAGE;
        m_submit_button.Disabled = true;

        if(m_prev_type_selected == (int)Object3D.ObjectType.Image) {
            ResetVisualizationTexture();
        } else if(m_prev_type_selected == (int)Object3D.ObjectType.Custom) {
            ResetVisualizationMesh();
        }
    }

    private void ResetVisualizationMesh(){
        Object3D vis = m_objects.m_object_dict[VISUALIZATION_OBJECT_NAME];
        vis.m_object_properties.m_file_path = "";
        // Puts the preview back to a box mesh with a matching box collision shape.
        vis.UpdateMesh(new BoxMesh(), new BoxShape3D());
    }

    private void ResetVisualizationTexture() {
        Object3D vis = m_objects.m_object_dict[VISUALIZATION_OBJECT_NAME];
        vis.m_object_properties.m_file_path = "";
        vis.ClearTexture();
    }

    /// <summary>
    /// Imports a browsed file. It first deletes the previously imported asset, then loads the new
    /// file as a texture for Image or as a glTF mesh otherwise. On success m_file_path holds the
    /// loader's destination and m_file_imported is set, so the next replacement or type change
    /// deletes it; on failure Submit is disabled.
    /// </summary>
    private void ImportAsset(string path) {
        if(m_file_path != "" && m_file_imported) {
            m_config_loader.DeleteAsset(m_file_path);
        }
        // The label shows only the file name. It is set before loading, so it shows even when
        // loading fails.
        m_file_path_label.Text = Path.GetFileName(path);

        if(m_prev_type_selected == (int)Object3D.ObjectType.Image) {
            (Material? image_file_texture, float image_aspect_ratio, string destination_string) = m_objects.CreateTextureFromImage(path);
            if(image_file_texture == null) {
                m_submit_button.Disabled = true;
                return;
            }
            m_file_path = destination_string;
            m_file_imported = true;
            m_submit_button.Disabled = false;
            Object3D vis_image = m_objects.m_object_dict[VISUALIZATION_OBJECT_NAME];
            vis_image.m_object_properties.m_file_path = destination_string;
            // Same rule as in the asset dropdown: the scale follows the image's aspect ratio only
            // while it is still (1,1,1).
            if(vis_image.Scale == Vector3.One) {
                vis_image.Scale = new Vector3(image_aspect_ratio, 1, 1);
                UpdateScaleTextboxes();
            }
            vis_image.SetColor(new Color(m_background_style.BgColor, VISUALIZATION_TRANSPARENCY), true, image_file_texture);
            return;
        }

        (Mesh? asset_file_mesh, bool success, string asset_destination_string) = m_config_loader.LoadAsset(path, (string path) => m_config_loader.LoadGltfMesh(path));
        if(!success || asset_file_mesh == null) {
            m_submit_button.Disabled = true;
            return;
        }
        m_file_path = asset_destination_string;
        m_file_imported = true;
        m_submit_button.Disabled = false;
        Object3D vis_asset = m_objects.m_object_dict[VISUALIZATION_OBJECT_NAME];
        vis_asset.m_object_properties.m_file_path = asset_destination_string;
        vis_asset.UpdateMesh(asset_file_mesh, m_config_loader.CreateCollisionShape(asset_file_mesh, m_file_path));
    }
}
