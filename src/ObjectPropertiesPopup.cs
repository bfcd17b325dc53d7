/*
 * Builds a popup that shows and edits one registered 3D object: its type, color, name, position,
 * rotation, scale, aspect lock and object lock, plus a delete button. The constructor looks the
 * object up in the ObjectManager dictionary by name and wires every widget to handlers that write
 * straight back to that object or to the manager. Renames go through UpdateObjectName, which
 * re-keys the manager's dictionary and tells the navbar through its name-changed signal. _Process
 * runs every frame to copy the object's current color into the swatch and refresh the transform
 * boxes after the object sets its m_modified flag. ToggleObjectLocked switches the editable state
 * of the widgets when the lock checkbox changes.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// Allows the user to modify the properties of an object.
/// </summary>
public partial class ObjectPropertiesPopup : Popup, IObjectLinked
{
    // Constants
    private readonly Color FONT_COLOR = Godot.Colors.Black;
    private const int BORDER_WIDTH = 2;         // px
    private const int CONTENT_MARGIN = 4;       // px
    private const int BG_CORNER_RADIUS = 10;    // px
    private const int BUTTON_CORNER_RADIUS = 3; // px
    private const int BUTTON_CORNER_DETAIL = 5;
    private const int ASPECT_INDENTATION = 11;  // px

    // Objects
    private ObjectManager m_objects;
    /// <summary>
    /// The object being edited, fixed at construction; only its dictionary key (m_object_name)
    /// changes on rename.
    /// </summary>
    private Object3D m_object;
    private Navbar m_navbar;
    private Main m_main;

    // UI Elements
    private OptionButton m_type_dropdown;
    /// <summary>
    /// Style of the color swatch; _Process changes its BgColor each frame, and the click handler
    /// reads it back as the current color.
    /// </summary>
    private StyleBoxFlat m_background_style;
    private LineEdit m_name_textbox;
    private LineEdit m_pos_x_textbox, m_pos_y_textbox, m_pos_z_textbox;
    private LineEdit m_rot_x_textbox, m_rot_y_textbox, m_rot_z_textbox;
    private LineEdit m_scale_x_textbox, m_scale_y_textbox, m_scale_z_textbox;
    private CheckBox m_lock_aspect_checkbox;
    private CheckBox m_lock_object_checkbox;
    /// <summary>
    /// Style of the central panel; ToggleObjectLocked repaints it to show whether the object is
    /// locked.
    /// </summary>
    private StyleBoxFlat m_locked_style;

    // Current Object Values
    public string m_object_name { get; set; }
    /// <summary>
    /// Integer id of the type that was selected before the current change; IsDefaultName matches
    /// names against this old type.
    /// </summary>
    private int m_prev_type_selected;

    //------------------------------------------------------------------

    public ObjectPropertiesPopup(string name, ObjectManager objects, Navbar navbar, Main main
                                 ) : base(1.0f, 1.0f, false)
    {
        m_objects = objects; m_navbar = navbar; m_main = main;
        // The dictionary indexer throws if the name is not registered, so the popup can only be
        // built for an existing object.
        m_object_name = name; m_object = m_objects.m_object_dict[m_object_name];
        m_title_label.Text = "Object Properties";

        // CONTENTS
        VBoxContainer contents = new();

        // OBJECT TYPE DROPDOWN
        contents.AddChild(m_panel.CreateLabel("Object Type:", FONT_COLOR));
        // Item ids are the enum's integer values, so ids and list positions can differ and are
        // converted with GetItemIndex and GetItemId.
        m_type_dropdown = new();
        
        // Add Custom Types Text if Custom Type, All Other Types Otherwise
        if (Object3D.CUSTOM_TYPES.Contains(m_object.m_object_properties.m_type))
        {
            // A custom-type object gets a one-entry dropdown holding only its own type, so it
            // cannot be switched to another type here.
            m_type_dropdown.AddItem(m_object.m_object_properties.m_type.ToString(),
                                    (int)m_object.m_object_properties.m_type);
        }
        else
        {
            foreach (Object3D.ObjectType type in System.Enum.GetValues(typeof(Object3D.ObjectType)))
            {
                // Non-custom objects can choose any non-custom type; custom types are left out of
                // the list.
                if (!Object3D.CUSTOM_TYPES.Contains(type))
                    m_type_dropdown.AddItem(type.ToString(), (int)type);
            }
        }
        
        // Select takes a list position, so the type's id is first mapped to its item index.
        m_prev_type_selected = (int)m_object.m_object_properties.m_type;
        m_type_dropdown.Select(m_type_dropdown.GetItemIndex(m_prev_type_selected));
        // The order inside this handler matters: the type is set, then UpdateObjectName runs while
        // m_prev_type_selected still holds the old type, so IsDefaultName can tell whether the
        // name was the old default. Only after that is the previous type moved forward.
        m_type_dropdown.ItemSelected += (long index) =>
        {
            // Update Object Type in ObjectManager
            m_objects.SetObjectType(m_object_name,
                                    (Object3D.ObjectType)m_type_dropdown.GetItemId(m_type_dropdown.Selected),
                                    false);
            
            // Update Name if Default Type Name Only (otherwise user-defined name remains same)
            UpdateObjectName();

            // Update Dropdown Selected Value
            m_prev_type_selected = m_type_dropdown.GetItemId(m_type_dropdown.Selected);
        };
        contents.AddChild(m_type_dropdown);

        // OBJECT COLOR PICKER
        contents.AddChild(m_panel.CreateLabel("Color:", FONT_COLOR));
        Godot.Panel object_color_panel = new();
        object_color_panel.CustomMinimumSize = new Vector2(100, 35);

        // Set Background Style Box (color changes by getting set in _Process())
        m_background_style = new();
        // The swatch starts with the stored color; from then on _Process keeps it in step with the
        // object's m_current_color.
        m_background_style.BgColor = m_object.m_object_properties.m_color.ToColor();
        m_background_style.SetBorderWidthAll(BORDER_WIDTH);
        m_background_style.SetCornerRadiusAll(BG_CORNER_RADIUS);
        m_background_style.BorderColor = Colors.BLACK;

        // Set the Background Color and Add Event Handler
        object_color_panel.AddThemeStyleboxOverride("panel", m_background_style);
        // Acts only on a left mouse button release, so a single click opens the picker once
        // instead of on both press and release.
        object_color_panel.GuiInput += (InputEvent input_event) =>
        {
            // Don't Open Color Picker If Panel Locked
            if (m_object.m_object_properties.m_object_locked)
                return;
            
            // Open Color Picker if Panel Clicked
            InputEventMouseButton mouseEvent = input_event as InputEventMouseButton;
            if ((mouseEvent != null) && mouseEvent.IsReleased() && mouseEvent.ButtonIndex == MouseButton.Left)
            {
                // The picker receives the swatch color with the object's transparency as its
                // alpha.
                m_navbar.CreateObjectColorPickerPopup(m_object_name, new Color(m_background_style.BgColor,
                                                      m_object.m_object_properties.m_transparency));
            }
        };

        contents.AddChild(object_color_panel);

        // OBJECT NAME TEXTBOX
        contents.AddChild(m_panel.CreateLabel("Name:", FONT_COLOR));
        m_name_textbox = new();
        m_name_textbox.Text = m_object_name;
        // The rename runs on focus loss rather than on each keystroke, so partial names never
        // reach the manager.
        m_name_textbox.FocusExited += () =>
        {
            // Don't take string input if locked
            if (m_object.m_object_properties.m_object_locked)
                return;
            
            // Update Name on Focus Exit Event (this allows for users to type out their desired name)
            UpdateObjectName();
        };
        contents.AddChild(m_name_textbox);

        // OBJECT POSITION TEXTBOXES
        VBoxContainer transform_container = new();
        transform_container.AddChild(m_panel.CreateLabel("Position:", FONT_COLOR));
        
        HBoxContainer position_container = new();
        position_container.AddChild(m_panel.CreateLabel("X:", Colors.RED));
        // On screen the X box shows and edits Position.Z, Y shows Position.X and Z shows
        // Position.Y. The same order is used in UpdatePositionTextboxes, and the axis letter is
        // passed on to UpdatePosition unchanged.
        m_pos_x_textbox = CreateCoordTextbox(changed_action: (string text) =>
                                            {
                                                // Every keystroke that leaves the text parseable
                                                // sends the value at once; text that does not parse,
                                                // such as "" or "-", is ignored.
                                                ParseCoord(text, 'x', m_object.UpdatePosition);
                                            }, exited_action: () =>
                                            {
                                                // On focus loss the three boxes are rewritten from
                                                // the node, which replaces any text that did not
                                                // parse.
                                                UpdatePositionTextboxes();
                                            }, initial_val: m_object.Position.Z.ToString() ?? "");
        position_container.AddChild(m_pos_x_textbox);

        position_container.AddChild(m_panel.CreateLabel("Y:", Colors.GREEN));
        m_pos_y_textbox = CreateCoordTextbox(changed_action: (string text) =>
                                            {
                                                ParseCoord(text, 'y', m_object.UpdatePosition);
                                            }, exited_action: () =>
                                            {
                                                UpdatePositionTextboxes();
                                            }, initial_val: m_object.Position.X.ToString() ?? "");
        position_container.AddChild(m_pos_y_textbox);

        position_container.AddChild(m_panel.CreateLabel("Z:", Colors.BLUE));
        m_pos_z_textbox = CreateCoordTextbox(changed_action: (string text) =>
                                            {
                                                ParseCoord(text, 'z', m_object.UpdatePosition);
                                            }, exited_action: () =>
                                            {
                                                UpdatePositionTextboxes();
                                            }, initial_val: m_object.Position.Y.ToString() ?? "");
        position_container.AddChild(m_pos_z_textbox);

        transform_container.AddChild(position_container);

        // OBJECT ROTATION TEXTBOXES
        transform_container.AddChild(m_panel.CreateLabel("Rotation:", FONT_COLOR));
        HBoxContainer rotation_container = new();
        
        rotation_container.AddChild(m_panel.CreateLabel("X:", Colors.RED));
        // The rotation boxes show degrees and use the same Z, X, Y order as the position boxes.
        m_rot_x_textbox = CreateCoordTextbox(changed_action: (string text) =>
                                            {
                                                ParseCoord(text, 'x', m_object.UpdateRotation);
                                            }, exited_action: () =>
                                            {
                                                UpdateRotationTextboxes();
                                            }, initial_val: m_object.RotationDegrees.Z.ToString() ?? "");
        rotation_container.AddChild(m_rot_x_textbox);

        rotation_container.AddChild(m_panel.CreateLabel("Y:", Colors.GREEN));
        m_rot_y_textbox = CreateCoordTextbox(changed_action: (string text) =>
                                            {
                                                ParseCoord(text, 'y', m_object.UpdateRotation);
                                            }, exited_action: () =>
                                            {
                                                UpdateRotationTextboxes();
                                            }, initial_val: m_object.RotationDegrees.X.ToString() ?? "");
        rotation_container.AddChild(m_rot_y_textbox);

        rotation_container.AddChild(m_panel.CreateLabel("Z:", Colors.BLUE));
        m_rot_z_textbox = CreateCoordTextbox(changed_action: (string text) =>
                                            {
                                                ParseCoord(text, 'z', m_object.UpdateRotation);
                                            }, exited_action: () =>
                                            {
                                                UpdateRotationTextboxes();
                                            }, initial_val: m_object.RotationDegrees.Y.ToString() ?? "");
        rotation_container.AddChild(m_rot_z_textbox);

        transform_container.AddChild(rotation_container);

        // OBJECT SCALE TEXTBOXES
        HBoxContainer scale_container = new();
        scale_container.AddChild(m_panel.CreateLabel("Scale:", FONT_COLOR));

        // Indent Checkbox Container
        scale_container.AddChild(m_panel.CreateIndentationContainer(ASPECT_INDENTATION));

        // Aspect Ratio Checkbox
        m_lock_aspect_checkbox =
                            m_panel.CreateCheckBox(m_object.m_object_properties.m_aspect_ratio_locked,
                                                   (bool toggled) =>
                                                   {
                                                       m_object.m_object_properties.m_aspect_ratio_locked = toggled;
                                                   });
        scale_container.AddChild(m_panel.CreateLabel("Lock Aspect Ratio", FONT_COLOR));
        scale_container.AddChild(m_lock_aspect_checkbox);

        transform_container.AddChild(scale_container);
        HBoxContainer scale_coords = new();

        scale_coords.AddChild(m_panel.CreateLabel("X:", Colors.RED));
        // The scale boxes also use the Z, X, Y order and pass scale = true, which makes ParseCoord
        // send a ratio instead of the typed value.
        m_scale_x_textbox = CreateCoordTextbox(changed_action: (string text) =>
                                              {
                                                  ParseCoord(text, 'x', m_object.UpdateScale, true);
                                              }, exited_action: () =>
                                              {
                                                  UpdateScaleTextboxes();
                                              }, initial_val: m_object.Scale.Z.ToString() ?? "");
        scale_coords.AddChild(m_scale_x_textbox);

        scale_coords.AddChild(m_panel.CreateLabel("Y:", Colors.GREEN));
        m_scale_y_textbox = CreateCoordTextbox(changed_action: (string text) =>
                                              {
                                                  ParseCoord(text, 'y', m_object.UpdateScale, true);
                                              }, exited_action: () =>
                                              {
                                                  UpdateScaleTextboxes();
                                              }, initial_val: m_object.Scale.X.ToString() ?? "");
        scale_coords.AddChild(m_scale_y_textbox);

        scale_coords.AddChild(m_panel.CreateLabel("Z:", Colors.BLUE));
        m_scale_z_textbox = CreateCoordTextbox(changed_action: (string text) =>
                                              {
                                                  ParseCoord(text, 'z', m_object.UpdateScale, true);
                                              }, exited_action: () =>
                                              {
                                                  UpdateScaleTextboxes();
                                              }, initial_val: m_object.Scale.Y.ToString() ?? "");
        scale_coords.AddChild(m_scale_z_textbox);

        transform_container.AddChild(scale_coords);

        // Main Container
        VBoxContainer main_container = new();
        HBoxContainer top_container = new();
        top_container.AddThemeConstantOverride("separation", 5);

        // Put Inside Stylized Panel Container
        PanelContainer centerPanel = new();
        centerPanel.CustomMinimumSize = new Vector2(0, 200);
        // The lock style is created before ToggleObjectLocked is first called, since that method
        // paints it.
        m_locked_style = new();
        m_locked_style.SetBorderWidthAll(BORDER_WIDTH);
        m_locked_style.SetCornerRadiusAll(BG_CORNER_RADIUS);
        m_locked_style.SetContentMarginAll(CONTENT_MARGIN);
        centerPanel.AddThemeStyleboxOverride("panel", m_locked_style);

        top_container.AddChild(contents);
        top_container.AddChild(transform_container);
        centerPanel.AddChild(top_container);
        main_container.AddChild(centerPanel);

        // OBJECT FILE PATH
        if (Object3D.CUSTOM_TYPES.Contains(m_object.m_object_properties.m_type))
        {
            HBoxContainer filepath_container = new();
            filepath_container.AddThemeConstantOverride("separation", 20);
            filepath_container.AddChild(m_panel.CreateLabel("File:", FONT_COLOR));
            filepath_container.AddChild(m_panel.CreateLabel(m_object.m_object_properties.m_file_path, FONT_COLOR));
            main_container.AddChild(filepath_container);
        }

        // OBJECT DELETE BUTTON
        HBoxContainer bottom_container = new();
        bottom_container.AddThemeConstantOverride("separation", 20);
        Button delete_button = m_panel.CreateButton("Delete");
        // A value of 0 clears the expand and fill flags, so the button keeps its minimum width.
        delete_button.SizeFlagsHorizontal = 0;  // Shrink Size Horizontally
        StyleBoxFlat normal_style = new();
        normal_style.BgColor = new Color(1, 0, 0, 0.6f);  // Red
        normal_style.CornerDetail = BUTTON_CORNER_DETAIL;
        normal_style.SetCornerRadiusAll(BUTTON_CORNER_RADIUS);
        normal_style.SetContentMarginAll(CONTENT_MARGIN);
        StyleBoxFlat hover_style = new();
        hover_style.BgColor = new Color(0.8f, 0, 0, 0.6f);  // Dark Red
        hover_style.CornerDetail = BUTTON_CORNER_DETAIL;
        hover_style.SetCornerRadiusAll(BUTTON_CORNER_RADIUS);
        hover_style.SetContentMarginAll(CONTENT_MARGIN);
        StyleBoxFlat pressed_style = new();
        pressed_style.BgColor = new Color(0.6f, 0, 0, 0.6f);  // Very Dark Red
        pressed_style.CornerDetail = BUTTON_CORNER_DETAIL;
        pressed_style.SetCornerRadiusAll(BUTTON_CORNER_RADIUS);
        pressed_style.SetContentMarginAll(CONTENT_MARGIN);

        delete_button.AddThemeStyleboxOverride("normal", normal_style);
        delete_button.AddThemeStyleboxOverride("hover", hover_style);
        delete_button.AddThemeStyleboxOverride("pressed", pressed_style);
        // Focus is cleared and the navbar is told the name became empty before the manager deletes
        // the entry under m_object_name.
        delete_button.Pressed += () =>
        {
            m_main.SelectFocus(null);
            m_navbar.EmitSignal(Navbar.SignalName.m_object_name_changed_signal, m_object_name, "");
            m_objects.DeleteObject(m_object_name);
        };
        bottom_container.AddChild(delete_button);

        // OBJECT LOCK CHECKBOX
        HBoxContainer object_lock_container = new();
        m_lock_object_checkbox = m_panel.CreateCheckBox(m_object.m_object_properties.m_object_locked);
        // Applies the saved lock state once at build time, because Toggled fires only on later
        // user changes.
        ToggleObjectLocked(m_object.m_object_properties.m_object_locked);

        m_lock_object_checkbox.Toggled += (toggled) =>
        {
            ToggleObjectLocked(toggled);
            m_object.m_object_properties.m_object_locked = toggled;
            // A locked object is marked not clickable, which together with the deselect below
            // keeps it out of selection.
            m_object.m_clickable = !toggled;

            // Unselect Object When Locked
            if (toggled)
            {
                if (m_main.GetFocusedItem() == m_object)
                {
                    m_main.SelectFocus(null);
                }
            }
            
            // Reselect Object When Unlocked if Nothing Else is Selected
            else
            {
                // On unlock the object is reselected only when nothing else has focus or it
                // already has focus, so another object's selection is not taken over.
                if (m_main.GetFocusedItem() == null || m_main.GetFocusedItem() == m_object)
                    m_main.SelectFocus(m_object);
            }
        };
        object_lock_container.AddChild(m_panel.CreateLabel("Lock Object", FONT_COLOR));
        object_lock_container.AddChild(m_lock_object_checkbox);
        bottom_container.AddChild(object_lock_container);

        main_container.AddChild(bottom_container);
        m_panel.AddChild(main_container);
    }

    //------------------------------------------------------------------

    /// <summary>
    /// Use _Process() to update object colors outside of initial click event (for things like
    /// object id updates that don't come through the color picker).
    /// </summary>
    /// <param name="delta"></param>
    public override void _Process(double delta)
    {
        base._Process(delta);
        // The key check skips all updates once the name is no longer registered, for example after
        // deletion through the delete button.
        if (m_objects.m_object_dict.ContainsKey(m_object_name))
        {
            // The color is read through the dictionary under the current name, so changes not made
            // through the picker still show on the swatch.
            m_background_style.BgColor = m_objects.m_object_dict[m_object_name].m_current_color;

            // Update Textboxes if Object Data Modified Through Gizmo
            if (m_object.m_modified)
            {
                UpdatePositionTextboxes();
                UpdateRotationTextboxes();
                UpdateScaleTextboxes();
                // The flag is cleared after the refresh, so the boxes are rewritten once for each
                // time the object is modified, not every frame.
                m_object.m_modified = false;
            }
        }
    }

    /// <summary>
    /// Update transform position values without messing cursor position.
    /// </summary>
    /// <param name="cursor_position"></param>
    private void UpdatePositionTextboxes(int cursor_position = 0)
    {
        // Adding 0 turns a negative zero into positive zero, so a value such as -0 shows as "0".
        // The caret is reset to the given column, which is 0 by default.
        m_pos_x_textbox.Text = $"{m_object.Position.Z + 0}";
        m_pos_x_textbox.CaretColumn = cursor_position;

        m_pos_y_textbox.Text = $"{m_object.Position.X + 0}";
        m_pos_y_textbox.CaretColumn = cursor_position;

        m_pos_z_textbox.Text = $"{m_object.Position.Y + 0}";
        m_pos_z_textbox.CaretColumn = cursor_position;
    }

    /// <summary>
    /// Update transform rotation values without messing cursor position.
    /// </summary>
    /// <param name="cursor_position"></param>
    private void UpdateRotationTextboxes(int cursor_position = 0)
    {
        // Rotation is shown in degrees, in the same Z, X, Y order as position.
        m_rot_x_textbox.Text = $"{m_object.RotationDegrees.Z + 0}";
        m_rot_x_textbox.CaretColumn = cursor_position;

        m_rot_y_textbox.Text = $"{m_object.RotationDegrees.X + 0}";
        m_rot_y_textbox.CaretColumn = cursor_position;

        m_rot_z_textbox.Text = $"{m_object.RotationDegrees.Y + 0}";
        m_rot_z_textbox.CaretColumn = cursor_position;
    }

    /// <summary>
    /// Update transform scale values without messing cursor position.
    /// </summary>
    /// <param name="cursor_position"></param>
    private void UpdateScaleTextboxes(int cursor_position = 0)
    {
        // ParseCoord calls this with the edited box's caret column, so rewriting all three boxes
        // leaves the caret where the user was typing.
        m_scale_x_textbox.Text = $"{m_object.Scale.Z + 0}";
        m_scale_x_textbox.CaretColumn = cursor_position;

        m_scale_y_textbox.Text = $"{m_object.Scale.X + 0}";
        m_scale_y_textbox.CaretColumn = cursor_position;

        m_scale_z_textbox.Text = $"{m_object.Scale.Y + 0}";
        m_scale_z_textbox.CaretColumn = cursor_position;
    }

    /// <summary>
    /// Update object name in textbox.
    /// </summary>
    private void UpdateDefaultName(bool ignore_if_default = false)
    {
        // The name is replaced only when it still looks like the default for the previous type,
        // unless ignore_if_default forces the replacement. A name the user chose is kept.
        if (ignore_if_default || IsDefaultName(m_name_textbox.Text))
        {
            // The textbox first receives the new type's plain name, and then the first free name
            // that NextValidName derives from it.
            m_name_textbox.Text = ((Object3D.ObjectType)m_type_dropdown.GetItemId(m_type_dropdown.Selected)).ToString();
            m_name_textbox.Text = m_objects.NextValidName(m_name_textbox.Text);
        }
    }

    /// <summary>
    /// Determine if the object name being displayed is the default name (should be the previous
    /// object's type at time of call, since the function is called before awhile object's type
    /// is updated).
    /// </summary>
    /// <returns></returns>
    private bool IsDefaultName(string current_name)
    {
        string prev_object_name = ((Object3D.ObjectType)m_prev_type_selected).ToString();
        // Matches the bare type name, optionally followed by a number in parentheses. For a
        // previous type named T, "T" and "T(3)" match, while "T (3)", "T3" and "MyT" do not.
        string pattern = $"^{prev_object_name}(\\(\\d+\\))?$";
        return Regex.IsMatch(current_name, pattern);
    }

    /// <summary>
    /// Toggle gui color and accessiblity based on object lock state.
    /// </summary>
    /// <param name="toggled"></param>
    private void ToggleObjectLocked(bool toggled)
    {
        // Object Lock Style
        if (toggled)
        {
            // Locked shows a black border on a dark grey fill; unlocked makes both border and fill
            // GREY_TRANSPARENT.
            m_locked_style.BorderColor = Colors.BLACK;
            m_locked_style.BgColor = Colors.DARK_GREY;
        }
        else
        {
            m_locked_style.BorderColor = Colors.GREY_TRANSPARENT;
            m_locked_style.BgColor = Colors.GREY_TRANSPARENT;
        }

        // Disable Other UI Elements
        m_type_dropdown.Disabled = toggled;
        m_type_dropdown.TooltipText = (toggled) ? "Disable Object Lock to Edit" : "";
        
        m_name_textbox.Editable = !toggled;
        m_name_textbox.TooltipText = (toggled) ? "Disable Object Lock to Edit" : "";

        m_pos_x_textbox.Editable = !toggled;
        m_pos_x_textbox.TooltipText = (toggled) ? "Disable Object Lock to Edit" : "";
        m_pos_y_textbox.Editable = !toggled;
        m_pos_y_textbox.TooltipText = (toggled) ? "Disable Object Lock to Edit" : "";
        m_pos_z_textbox.Editable = !toggled;
        m_pos_z_textbox.TooltipText = (toggled) ? "Disable Object Lock to Edit" : "";

        m_rot_x_textbox.Editable = !toggled;
        m_rot_x_textbox.TooltipText = (toggled) ? "Disable Object Lock to Edit" : "";
        m_rot_y_textbox.Editable = !toggled;
        m_rot_y_textbox.TooltipText = (toggled) ? "Disable Object Lock to Edit" : "";
        m_rot_z_textbox.Editable = !toggled;
        m_rot_z_textbox.TooltipText = (toggled) ? "Disable Object Lock to Edit" : "";

        m_scale_x_textbox.Editable = !toggled;
        m_scale_x_textbox.TooltipText = (toggled) ? "Disable Object Lock to Edit" : "";
        m_scale_y_textbox.Editable = !toggled;
        m_scale_y_textbox.TooltipText = (toggled) ? "Disable Object Lock to Edit" : "";
        m_scale_z_textbox.Editable = !toggled;
        m_scale_z_textbox.TooltipText = (toggled) ? "Disable Object Lock to Edit" : "";
        
        m_lock_aspect_checkbox.Disabled = toggled;
        m_lock_aspect_checkbox.TooltipText = (toggled) ? "Disable Object Lock to Edit" : "";
    }

    //------------------------------------------------------------------

    /// <summary>
    /// Update the object's name and the manager's registration of the object (this makes
    /// sure that user-inputted names don't overwrite other objects, if necessary).
    /// </summary>
    private void UpdateObjectName()
    {
        // The old name is kept so the navbar signal can report both the old and the new name.
        string prev_name = m_object_name;
        
        // Remove Previous Reference And Update Try Add New Object Name
        m_objects.m_object_dict.Remove(m_object_name);
        UpdateDefaultName();
        
        // Any name the user typed is passed through NextValidName before being stored, so the
        // dictionary Add below receives the name that NextValidName returned.
        m_object_name = m_objects.NextValidName(m_name_textbox.Text);
        m_object.m_name = m_object_name;
        // The object is re-added under its new key, keeping the dictionary key and m_object.m_name
        // the same.
        m_objects.m_object_dict.Add(m_object_name, m_object);

        // Update UI Element (in case name was modified to avoid conflicts with another object's name)
        m_name_textbox.Text = m_object_name;
        
        // Update Object Name in Navbar
        m_navbar.EmitSignal(Navbar.SignalName.m_object_name_changed_signal, prev_name, m_object_name);
    }

    /// <summary>
    /// Parse values into Updater method.
    /// </summary>
    /// <param name="text"></param>
    /// <param name="axis"></param>
    /// <param name="update_method"></param>
    private void ParseCoord(string text, char axis, Action<char, float> update_method, bool scale=false)
    {
        // Parse Coordinate
        if (float.TryParse(text, out float coord))
        {
            // float.TryParse uses the current culture, so "1.5" and "1,5" are read according to
            // the system locale.
            if (scale)
            {
                // Make Sure Scale isn't Zero or Less + User isn't Still
                // Typing out Number (with "." at the end)
                if (coord <= 0 || text[^1] == '.')
                    return;

                // The typed value is divided by the node's current scale on the matching displayed
                // axis, so the update receives a ratio. For example, with Scale.Z = 2, typing 3 in
                // the X box sends 1.5 with axis 'x'.
                switch(axis)
                {
                    case 'x':
                        coord /= m_object.Scale.Z;
                        break;
                    case 'y':
                        coord /= m_object.Scale.X;
                        break;
                    case 'z':
                        coord /= m_object.Scale.Y;
                        break;
                }
            }

            // Update Object Value
            update_method(axis, coord);

            // Update Textboxes (that aren't the textbox currently being modified)
            if (scale)
            {
                // For scale, all three boxes are rewritten from the node right away, which shows
                // any change UpdateScale made to other axes. Position and rotation boxes are
                // refreshed only on focus exit or through _Process.
                switch(axis)
                {
                    case 'x':
                        UpdateScaleTextboxes(m_scale_x_textbox.CaretColumn);
                        break;
                    case 'y':
                        UpdateScaleTextboxes(m_scale_y_textbox.CaretColumn);
                        break;
                    case 'z':
                        UpdateScaleTextboxes(m_scale_z_textbox.CaretColumn);
                        break;
                }
            }

            // Color Display Box in _Process() using m_objects data
        }
    }

    /// <summary>
    /// Create a LineEdit with optional event handlers and an initial value (see usage
    /// above for example keyword parameter usage).
    /// </summary>
    /// <param name="initial_val"></param>
    /// <param name="changed_action"></param>
    /// <param name="exited_action"></param>
    /// <returns></returns>
    private LineEdit CreateCoordTextbox(string initial_val, LineEdit.TextChangedEventHandler changed_action=null,
                                        Action exited_action=null)
    {
        // The initial text is set before the handlers are attached, so filling the box does not go
        // through changed_action.
        LineEdit textbox = new();
        textbox.Text = initial_val;
        if (changed_action is not null)
        {
            textbox.TextChanged += changed_action;
        }
        if (exited_action is not null)
        {
            textbox.FocusExited += exited_action;
        }

        return textbox;
    }
}
