/*
 * Builds a popup that edits a BoundaryGrid's sizing, wall visibility and position limits, with
 * each control seeded from the grid's current getters. Every control writes back through a grid
 * setter when the user toggles it or commits text. Text boxes recolor as the user types, showing
 * whether the value would be accepted. A value is applied on Enter or on focus loss, and only if
 * it still validates. Two override checkboxes set whether the six wall-size boxes and six
 * visibility checkboxes can be used, and the constructor applies that initial state once all
 * twelve controls exist.
 */
using Godot;

public partial class ConfigureGridPopup : Popup
{
    // Core interaction
    private BoundaryGrid m_boundary_grid;

    // Auto sizing & Wall Visibility overrides
    private CheckBox m_override_auto_sizing_check_box;
    /// <summary>
    /// Kept as a field alongside the auto-sizing box so both override controls can be reached after
    /// construction.
    /// </summary>
    private CheckBox m_override_wall_visiblity_check_box;
    /// <summary>
    /// The six visibility checkboxes are stored so SetCheckBoxesInteractable can disable or enable
    /// them together when the visibility override changes.
    /// </summary>
    private CheckBox m_positive_x_visibility_check_box;
    private CheckBox m_negative_x_visibility_check_box;
    private CheckBox m_positive_y_visibility_check_box;
    private CheckBox m_negative_y_visibility_check_box;
    private CheckBox m_positive_z_visibility_check_box;
    private CheckBox m_negative_z_visibility_check_box;
    /// <summary>
    /// The six wall-size boxes are stored so SetLineEditsInteractable can flip their Editable flag.
    /// The position-limit boxes are never stored, so nothing here locks them.
    /// </summary>
    private LineEdit m_positive_x_sizing_line_edit;
    private LineEdit m_negative_x_sizing_line_edit;
    private LineEdit m_positive_y_sizing_line_edit;
    private LineEdit m_negative_y_sizing_line_edit;
    private LineEdit m_positive_z_sizing_line_edit;
    private LineEdit m_negative_z_sizing_line_edit;
    /// <summary>
    /// Shared by the three section headers: the two override labels and the position-limit header.
    /// </summary>
    private const int HEADER_FONT_SIZE = 15;

    // --------------------------------------------

    public ConfigureGridPopup(BoundaryGrid boundary_grid) : base(1, 1)
    {
        // Store the boundary grid reference for later accessing.
        m_boundary_grid = boundary_grid;

        // Set the title of the popup window.
        m_title_label.Text = "Configure Grid";

        // Create a GridContainer with two columns to display two labels side by side.
        var size_override_grid = new GridContainer();
        // Children fill this grid row by row. Row one holds the two override headers and row two
        // holds two blank spacers. Row three holds the sizing grid on the left and the visibility
        // grid on the right, so each control group sits under its own header.
        size_override_grid.Columns = 2;
        m_panel.AddChild(size_override_grid);

        // Create a horizontal box for the override checkbox.
        var override_size_hbox = new HBoxContainer();
        // The header label and its checkbox share one horizontal box so they occupy a single cell
        // of the two-column grid.
        size_override_grid.AddChild(override_size_hbox);
        // Add a label.
        override_size_hbox.AddChild(CreateLabelWithFontSizeAndColor("Override Auto Sizing", Colors.BLACK, HEADER_FONT_SIZE));
        // Add a checkbox for toggling.
        m_override_auto_sizing_check_box = m_panel.CreateCheckBox(m_boundary_grid.GetIsManualSizing(), ToggledOverrideAutoSizing);
        // The checkbox starts from the grid's current manual-sizing flag, and
        // ToggledOverrideAutoSizing receives later changes.
        override_size_hbox.AddChild(m_override_auto_sizing_check_box);

        var override_visibility_hbox = new HBoxContainer();
        size_override_grid.AddChild(override_visibility_hbox);
        // Add a label.
        override_visibility_hbox.AddChild(CreateLabelWithFontSizeAndColor("Override Wall Visibilities", Colors.BLACK, HEADER_FONT_SIZE));
        // Add a checkbox for toggling.
        m_override_wall_visiblity_check_box = m_panel.CreateCheckBox(m_boundary_grid.GetIsManualVisibility(), ToggledOverrideWallVisibility);
        // Starts from the grid's manual-visibility flag, and ToggledOverrideWallVisibility handles
        // its toggles.
        override_visibility_hbox.AddChild(m_override_wall_visiblity_check_box);

        // Two empty labels fill row two in full, so the next children start row three in the
        // correct columns.
        size_override_grid.AddChild(new Label());
        size_override_grid.AddChild(new Label());

        // Add an hbox to act as something to center the grid.
        var wall_sizing_centering_hbox = new HBoxContainer();

        // Create a GridContainer with two columns to display each bound's
        // label next to its value.
        var wall_sizing_grid = new GridContainer();
        // The sizing grid is nested in a centering box rather than added directly, so it sits
        // centered within its cell instead of left-aligned.
        wall_sizing_centering_hbox.AddChild(wall_sizing_grid);

        wall_sizing_centering_hbox.Alignment = BoxContainer.AlignmentMode.Center;
        // Added as the left cell of row three, beneath the auto-sizing header.
        size_override_grid.AddChild(wall_sizing_centering_hbox);

        // Two columns make each bound label sit beside its text box, which gives six rows in the
        // order max X, min X, max Y, min Y, max Z, min Z.
        wall_sizing_grid.Columns = 2;

        // Row 1
        wall_sizing_grid.AddChild(m_panel.CreateLabel("Max X:", Colors.RED));
        // Each wall-size box gets its bound key, the grid's current custom size as starting text,
        // UpdateCustomBounds to commit and IsValidCustomBound to check text as it is typed.
        m_positive_x_sizing_line_edit = CreateTextBox(
            BoundaryGrid.BOUNDS.MAX_X,
            m_boundary_grid.GetCustomBoundSize(BoundaryGrid.BOUNDS.MAX_X),
            UpdateCustomBounds,
            IsValidCustomBound
        );
        // The remaining five boxes repeat this pattern, changing only the bound key.
        wall_sizing_grid.AddChild(m_positive_x_sizing_line_edit);
        wall_sizing_grid.AddChild(m_panel.CreateLabel("Min X:", Colors.RED));
        m_negative_x_sizing_line_edit = CreateTextBox(
            BoundaryGrid.BOUNDS.MIN_X,
            m_boundary_grid.GetCustomBoundSize(BoundaryGrid.BOUNDS.MIN_X),
            UpdateCustomBounds,
            IsValidCustomBound
        );
        wall_sizing_grid.AddChild(m_negative_x_sizing_line_edit);

        // Row 2
        wall_sizing_grid.AddChild(m_panel.CreateLabel("Max Y:", Colors.DARK_GREEN));
        m_positive_y_sizing_line_edit = CreateTextBox(
            BoundaryGrid.BOUNDS.MAX_Y,
            m_boundary_grid.GetCustomBoundSize(BoundaryGrid.BOUNDS.MAX_Y),
            UpdateCustomBounds,
            IsValidCustomBound
        );
        wall_sizing_grid.AddChild(m_positive_y_sizing_line_edit);
        wall_sizing_grid.AddChild(m_panel.CreateLabel("Min Y:", Colors.DARK_GREEN));
        m_negative_y_sizing_line_edit = CreateTextBox(
            BoundaryGrid.BOUNDS.MIN_Y,
            m_boundary_grid.GetCustomBoundSize(BoundaryGrid.BOUNDS.MIN_Y),
            UpdateCustomBounds,
            IsValidCustomBound
        );
        wall_sizing_grid.AddChild(m_negative_y_sizing_line_edit);

        // Row 3
        wall_sizing_grid.AddChild(m_panel.CreateLabel("Max Z:", Colors.BLUE));
        m_positive_z_sizing_line_edit = CreateTextBox(
            BoundaryGrid.BOUNDS.MAX_Z,
            m_boundary_grid.GetCustomBoundSize(BoundaryGrid.BOUNDS.MAX_Z),
            UpdateCustomBounds,
            IsValidCustomBound
        );
        wall_sizing_grid.AddChild(m_positive_z_sizing_line_edit);
        wall_sizing_grid.AddChild(m_panel.CreateLabel("Min Z:", Colors.BLUE));
        m_negative_z_sizing_line_edit = CreateTextBox(
            BoundaryGrid.BOUNDS.MIN_Z,
            m_boundary_grid.GetCustomBoundSize(BoundaryGrid.BOUNDS.MIN_Z),
            UpdateCustomBounds,
            IsValidCustomBound
        );
        wall_sizing_grid.AddChild(m_negative_z_sizing_line_edit);

        // Create a new grid for wall visibility controls.
        var visibility_centering_hbox = new HBoxContainer();
        var wall_visibility_grid = new GridContainer();
        visibility_centering_hbox.AddChild(wall_visibility_grid);
        visibility_centering_hbox.Alignment = BoxContainer.AlignmentMode.Center;
        // Added as the right cell of row three, beneath the visibility override header.
        size_override_grid.AddChild(visibility_centering_hbox);

        wall_visibility_grid.Columns = 2;
        // Adds 12 units of vertical space between checkbox rows.
        wall_visibility_grid.AddThemeConstantOverride("v_separation", 12);

        wall_visibility_grid.AddChild(m_panel.CreateLabel("Positive X:", Colors.RED));
        // The out argument stores the new checkbox in its field, and the same instance is returned
        // for AddChild. The axis signs map to walls as follows: positive X is EAST, negative X is
        // WEST, positive Y is NORTH, negative Y is SOUTH, positive Z is TOP and negative Z is
        // BOTTOM.
        wall_visibility_grid.AddChild(CreateVisibilityCheckBox(out m_positive_x_visibility_check_box, BoundaryGrid.WALLS.EAST, m_boundary_grid.GetCustomWallVisibility(BoundaryGrid.WALLS.EAST)));
        wall_visibility_grid.AddChild(m_panel.CreateLabel("Negative X:", Colors.RED));
        wall_visibility_grid.AddChild(CreateVisibilityCheckBox(out m_negative_x_visibility_check_box, BoundaryGrid.WALLS.WEST, m_boundary_grid.GetCustomWallVisibility(BoundaryGrid.WALLS.WEST)));
        wall_visibility_grid.AddChild(m_panel.CreateLabel("Positive Y:", Colors.DARK_GREEN));
        wall_visibility_grid.AddChild(CreateVisibilityCheckBox(out m_positive_y_visibility_check_box, BoundaryGrid.WALLS.NORTH, m_boundary_grid.GetCustomWallVisibility(BoundaryGrid.WALLS.NORTH)));
        wall_visibility_grid.AddChild(m_panel.CreateLabel("Negative Y:", Colors.DARK_GREEN));
        wall_visibility_grid.AddChild(CreateVisibilityCheckBox(out m_negative_y_visibility_check_box, BoundaryGrid.WALLS.SOUTH, m_boundary_grid.GetCustomWallVisibility(BoundaryGrid.WALLS.SOUTH)));
        wall_visibility_grid.AddChild(m_panel.CreateLabel("Positive Z:", Colors.BLUE));
        wall_visibility_grid.AddChild(CreateVisibilityCheckBox(out m_positive_z_visibility_check_box, BoundaryGrid.WALLS.TOP, m_boundary_grid.GetCustomWallVisibility(BoundaryGrid.WALLS.TOP)));
        wall_visibility_grid.AddChild(m_panel.CreateLabel("Negative Z:", Colors.BLUE));
        wall_visibility_grid.AddChild(CreateVisibilityCheckBox(out m_negative_z_visibility_check_box, BoundaryGrid.WALLS.BOTTOM, m_boundary_grid.GetCustomWallVisibility(BoundaryGrid.WALLS.BOTTOM)));

        // Row four of the outer grid is blank padding that separates this section from the
        // position-limit section below.
        size_override_grid.AddChild(new Label());
        size_override_grid.AddChild(new Label());

        // Position Limit section.
        var position_limit_grid = new GridContainer();
        // One column stacks the header, a spacer and the centered limit grid vertically.
        position_limit_grid.Columns = 1;
        m_panel.AddChild(position_limit_grid);
        // Header for the section, acting as a divider.
        var position_header_hbox = new HBoxContainer();
        position_limit_grid.AddChild(position_header_hbox);
        // Add a label.
        position_header_hbox.AddChild(CreateLabelWithFontSizeAndColor("Max Allowable Positions", Colors.BLACK, HEADER_FONT_SIZE));

        // Empty label used as a vertical gap under the header.
        position_limit_grid.AddChild(new Label());

        // Add an hbox to act as something to center the grid.
        var limit_centering_hbox = new HBoxContainer();
        // Create a GridContainer with two columns to display two labels horizontally.
        var limit_setting_grid = new GridContainer();
        limit_centering_hbox.AddChild(limit_setting_grid);

        limit_centering_hbox.Alignment = BoxContainer.AlignmentMode.Center;
        position_limit_grid.AddChild(limit_centering_hbox);

        limit_setting_grid.Columns = 2;
        limit_setting_grid.AddChild(m_panel.CreateLabel("Max X:", Colors.RED));
        // Position-limit boxes are built from the same helper but use the float-accepting
        // validator and UpdatePositionLimit. They are not kept in fields.
        limit_setting_grid.AddChild(CreateTextBox(BoundaryGrid.BOUNDS.MAX_X, m_boundary_grid.GetPositionLimitSize(BoundaryGrid.BOUNDS.MAX_X), UpdatePositionLimit, IsValidPositionLimit));
        limit_setting_grid.AddChild(m_panel.CreateLabel("Min X:", Colors.RED));
        limit_setting_grid.AddChild(CreateTextBox(BoundaryGrid.BOUNDS.MIN_X, m_boundary_grid.GetPositionLimitSize(BoundaryGrid.BOUNDS.MIN_X), UpdatePositionLimit, IsValidPositionLimit));
        limit_setting_grid.AddChild(m_panel.CreateLabel("Max Y:", Colors.DARK_GREEN));
        limit_setting_grid.AddChild(CreateTextBox(BoundaryGrid.BOUNDS.MAX_Y, m_boundary_grid.GetPositionLimitSize(BoundaryGrid.BOUNDS.MAX_Y), UpdatePositionLimit, IsValidPositionLimit));
        limit_setting_grid.AddChild(m_panel.CreateLabel("Min Y:", Colors.DARK_GREEN));
        limit_setting_grid.AddChild(CreateTextBox(BoundaryGrid.BOUNDS.MIN_Y, m_boundary_grid.GetPositionLimitSize(BoundaryGrid.BOUNDS.MIN_Y), UpdatePositionLimit, IsValidPositionLimit));
        limit_setting_grid.AddChild(m_panel.CreateLabel("Max Z:", Colors.BLUE));
        limit_setting_grid.AddChild(CreateTextBox(BoundaryGrid.BOUNDS.MAX_Z, m_boundary_grid.GetPositionLimitSize(BoundaryGrid.BOUNDS.MAX_Z), UpdatePositionLimit, IsValidPositionLimit));
        limit_setting_grid.AddChild(m_panel.CreateLabel("Min Z:", Colors.BLUE));
        limit_setting_grid.AddChild(CreateTextBox(BoundaryGrid.BOUNDS.MIN_Z, m_boundary_grid.GetPositionLimitSize(BoundaryGrid.BOUNDS.MIN_Z), UpdatePositionLimit, IsValidPositionLimit));

        // Set up initial interactability for things.
        SetLineEditsInteractable(m_boundary_grid.GetIsManualSizing());
        // This call has to stay after every visibility checkbox field is assigned, because
        // SetCheckBoxesInteractable dereferences all six.
        SetCheckBoxesInteractable(m_boundary_grid.GetIsManualVisibility());
    }

    /// <summary>
    /// Builds a label whose font size and color are set through theme overrides; it is used for the
    /// section headers.
    /// </summary>
    private Label CreateLabelWithFontSizeAndColor(string text, Color font_color, int font_size)
    {
        var label = new Label { Text = text };
        label.AddThemeFontSizeOverride("font_size", font_size);
        label.AddThemeColorOverride("font_color", font_color);
        return label;
    }

    /// <summary>
    /// Creates a checkbox that starts at default_toggle_val and hands it back through both the out
    /// parameter and the return value. Each toggle forwards the new state to SetWallVisibility for
    /// the captured wall, and because every call captures its own wall_direction, each checkbox
    /// drives only its own wall.
    /// </summary>
    private CheckBox CreateVisibilityCheckBox(out CheckBox check_box_var, BoundaryGrid.WALLS wall_direction, bool default_toggle_val = false)
    {
        check_box_var = m_panel.CreateCheckBox(default_toggle_val);
        check_box_var.Toggled += (bool is_toggled) => m_boundary_grid.SetWallVisibility(wall_direction, is_toggled);
        return check_box_var;
    }

    /// <summary>
    /// Builds a text box starting at default_text_val, for example 5f shown as "5". The action
    /// callback runs with the box and its bound on Enter and on focus loss, and valid, when given,
    /// recolors the text on every edit.
    /// </summary>
    private LineEdit CreateTextBox(
        BoundaryGrid.BOUNDS wall_bound,
        float default_text_val,
        System.Action<LineEdit, BoundaryGrid.BOUNDS> action,
        System.Func<string, BoundaryGrid.BOUNDS, bool>? valid = null
    )
    {
        var text_input_var = new LineEdit();
        // The starting text is set before any handler is attached.
        text_input_var.Text = default_text_val.ToString();

        // Allow selecting all.
        text_input_var.SelectAllOnFocus = true;

        // Update the value when submitted.
        text_input_var.TextSubmitted += (string _) => action(text_input_var, wall_bound);

        // Update the value when clicked out of too.
        text_input_var.FocusExited += () => action(text_input_var, wall_bound);

        // Dynamically update the color if the value is to be considered within 
        // the expected range.
        if (valid != null)
        {
            // Each edit reruns the validator. Text that passes turns white and text that fails
            // turns INVALID_TEXT_COLOR, but the grid is not changed until the action fires.
            text_input_var.TextChanged += (string new_text) =>
            {
                if (valid(new_text, wall_bound))
                    text_input_var.AddThemeColorOverride("font_color", Colors.WHITE);
                else
                    text_input_var.AddThemeColorOverride("font_color", Colors.INVALID_TEXT_COLOR);
            };
        }

        // Set the text color of the default value.
        text_input_var.AddThemeColorOverride("font_color", Colors.WHITE);

        // The starting text is always shown in white, even if the grid's current value would fail
        // the validator.
        return text_input_var;
    }

    // Return whether the input value is a valid custom bound.
    private bool IsValidCustomBound(string text_val, BoundaryGrid.BOUNDS wall_bound)
    {
        // The regex check runs first, and short-circuiting means ToInt is reached only for text
        // that looks like a signed integer. The grid then decides whether that integer is allowed
        // for this bound. For example, "-3" for MIN_X passes the regex and goes on to the grid
        // check, while "2.5" fails the regex.
        return (
            Panel.SIGNED_INT_REGEX.IsMatch(text_val) &&
            m_boundary_grid.IsValidWallPosition(wall_bound, text_val.ToInt())
        );
    }

    // Return whether the input value is a valid position limit.
    private bool IsValidPositionLimit(string text_val, BoundaryGrid.BOUNDS wall_bound)
    {
        // Matches the integer version, but the regex also accepts decimals and the text is parsed
        // with ToFloat before the grid's limit check.
        return (
            Panel.SIGNED_INT_OR_FLOAT_REGEX.IsMatch(text_val) &&
            m_boundary_grid.IsValidPositionLimit(wall_bound, text_val.ToFloat())
        );
    }

    private void UpdateCustomBounds(LineEdit textbox, BoundaryGrid.BOUNDS wall_bound)
    {
        // Invalid text is dropped without feedback beyond its color. The box keeps the rejected
        // text and the grid keeps its previous size.
        if (IsValidCustomBound(textbox.Text, wall_bound))
            m_boundary_grid.SetWallSize(wall_bound, textbox.Text.ToInt());
    }

    private void UpdatePositionLimit(LineEdit textbox, BoundaryGrid.BOUNDS wall_bound)
    {
        // As with the wall sizes, a value that fails validation leaves the grid's limit untouched.
        if (IsValidPositionLimit(textbox.Text, wall_bound))
            m_boundary_grid.SetPositionLimit(wall_bound, textbox.Text.ToFloat());
    }

    private void ToggledOverrideAutoSizing(bool is_toggled)
    {
        // The grid's override flag is updated first, and then the six wall-size boxes are made
        // editable exactly when the override is on.
        m_boundary_grid.SetOverrideAutoSizing(is_toggled);
        if (is_toggled)
            SetLineEditsInteractable(true);
        else
            SetLineEditsInteractable(false);
    }

    private void SetLineEditsInteractable(bool is_editable)
    {
        // Only Editable changes here: the boxes stay focusable, and their text and validation
        // colors are kept.
        m_positive_x_sizing_line_edit.Editable = is_editable;
        m_negative_x_sizing_line_edit.Editable = is_editable;
        m_positive_y_sizing_line_edit.Editable = is_editable;
        m_negative_y_sizing_line_edit.Editable = is_editable;
        m_positive_z_sizing_line_edit.Editable = is_editable;
        m_negative_z_sizing_line_edit.Editable = is_editable;
    }

    private void ToggledOverrideWallVisibility(bool is_toggled)
    {
        // Records the visibility override on the grid, then enables the six wall checkboxes only
        // while it is on.
        m_boundary_grid.SetOverrideVisibility(is_toggled);
        if (is_toggled)
            SetCheckBoxesInteractable(true);
        else
            SetCheckBoxesInteractable(false);
    }

    private void SetCheckBoxesInteractable(bool is_interactable)
    {
        // Disabled is the inverse of the requested state, so passing true clears Disabled on all
        // six checkboxes.
        m_positive_x_visibility_check_box.Disabled = !is_interactable;
        m_negative_x_visibility_check_box.Disabled = !is_interactable;
        m_positive_y_visibility_check_box.Disabled = !is_interactable;
        m_negative_y_visibility_check_box.Disabled = !is_interactable;
        m_positive_z_visibility_check_box.Disabled = !is_interactable;
        m_negative_z_visibility_check_box.Disabled = !is_interactable;

        // When the checkboxes are locked, each one gets a tooltip explaining how to unlock it. An
        // empty string removes the tooltip once they are editable again.
        m_negative_z_visibility_check_box.TooltipText = is_interactable ? string.Empty : "Toggle override to edit";
        m_positive_x_visibility_check_box.TooltipText = is_interactable ? string.Empty : "Toggle override to edit";
        m_negative_x_visibility_check_box.TooltipText = is_interactable ? string.Empty : "Toggle override to edit";
        m_positive_y_visibility_check_box.TooltipText = is_interactable ? string.Empty : "Toggle override to edit";
        m_negative_y_visibility_check_box.TooltipText = is_interactable ? string.Empty : "Toggle override to edit";
        m_positive_z_visibility_check_box.TooltipText = is_interactable ? string.Empty : "Toggle override to edit";
        m_negative_z_visibility_check_box.TooltipText = is_interactable ? string.Empty : "Toggle override to edit";
    }
}
