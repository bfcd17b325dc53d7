/*
 * Builds a "Camera Views" popup with one grid row per camera position index. Each row has a label,
 * a radio-style "default" box, a "perspective" box and a reset button. User actions write through
 * to the camera: the default box sets the default view, the perspective box rebuilds that index's
 * settings, and reset restores the defaults. Changes made on the camera side come back through its
 * updated-settings signal. The three lists are filled in the same loop, so position i in each list
 * belongs to row i.
 */
using System.Collections.Generic;
using Godot;

public partial class CameraDefaultsPopup : Popup
{
    private Camera3D m_camera;
    private readonly Color FONT_COLOR = Colors.BLACK;
    private const int NUM_GRID_COLUMNS = 4;
    private const int GRID_CONTAINER_H_SEPARATION = 10;
    /// <summary>
    /// Rows use indices 0 to 9 into both m_camera_settings and DEFAULT_CAMERA_SETTINGS, so each
    /// needs at least this many entries.
    /// </summary>
    private const int NUM_KEYS = 10;
    private List<CheckBox> m_default_check_boxes = new List<CheckBox>(); // List of all the "default" check boxes to allow one check box per row (for each index)
    private List<CheckBox> m_perspective_check_boxes = new List<CheckBox>(); // List of all the "perspective" check boxes
    private List<Button> m_reset_buttons = new List<Button>();               // List of the reset buttons in each row

    public CameraDefaultsPopup(Camera3D camera) : base(1f, 1f, false)
    {
        m_title_label.Text = "Camera Views";
        m_camera = camera;
        m_camera.Connect(Camera3D.SignalName.m_updated_settings_signal, Callable.From<int, bool>(UpdatedSettingsInCamera));

        GridContainer grid_container = new GridContainer();
        m_panel.AddChild(grid_container);
        grid_container.Columns = NUM_GRID_COLUMNS;
        grid_container.AddThemeConstantOverride("h_separation", GRID_CONTAINER_H_SEPARATION);

        // Header Row
        grid_container.AddChild(new Label() { });
        grid_container.AddChild(m_panel.CreateLabel("Default", FONT_COLOR));
        grid_container.AddChild(m_panel.CreateLabel("Perspective", FONT_COLOR));
        grid_container.AddChild(new Label() { });

        // Rows
        for (int i = 0; i < NUM_KEYS; i++)
        {
            grid_container.AddChild(m_panel.CreateLabel("Position " + i, FONT_COLOR));
            // The lambdas capture this per-iteration copy; capturing i itself would give every
            // handler the final loop value, 10.
            int index_copy = i;

            CheckBox new_default_check_box = m_panel.CreateRadioButton();
            new_default_check_box.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
            new_default_check_box.FocusMode = Control.FocusModeEnum.None;

            // Pre-checks the camera's current default without firing Toggled.
            if (m_camera.m_default_position_index == i)
            {
                new_default_check_box.SetPressedNoSignal(true);
            }
            m_default_check_boxes.Add(new_default_check_box);
            new_default_check_box.Toggled += (is_toggled) => 
            {
                m_camera.UpdateDefaultView(index_copy);
                // Camera state is updated first, then every other default box is cleared, so only
                // one row stays checked.
                UpdateDefaultCheckBoxes(index_copy);
            };
            grid_container.AddChild(new_default_check_box);

            // Only the perspective flag changes; the settings entry is rebuilt with its old
            // position and rotation.
            CheckBox perspective_check_box = m_panel.CreateCheckBox(m_camera.m_camera_settings[i].m_perspective, (is_toggled) => 
            {
                m_camera.m_camera_settings[index_copy] = new Camera3D.CameraSettings(
                    m_camera.m_camera_settings[index_copy].m_position,
                    m_camera.m_camera_settings[index_copy].m_rotation,
                    is_toggled);

                // Visibility follows the comparison, so switching perspective back to its default
                // value hides the reset button again.
                if (CheckIsSettingSameAsDefault(index_copy))
                {
                    HideResetButton(m_reset_buttons[index_copy]);
                }
                else
                {
                    ShowResetButton(m_reset_buttons[index_copy]);
                }
            });
            m_perspective_check_boxes.Add(perspective_check_box);
            perspective_check_box.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
            perspective_check_box.FocusMode = Control.FocusModeEnum.None;
            grid_container.AddChild(perspective_check_box);

            Button reset_button = new Button();
            m_reset_buttons.Add(reset_button);
            reset_button.AddThemeFontSizeOverride("font_size", 14);
            reset_button.FocusMode = Control.FocusModeEnum.None;
            reset_button.Text = "Reset";
            reset_button.Pressed += () => 
            {
                m_camera.ResetCameraSettingToDefault(index_copy);
                HideResetButton(reset_button);
            };

            // Sets the starting state: rows already matching their defaults begin with the reset
            // button hidden.
            if (CheckIsSettingSameAsDefault(i))
            {
                HideResetButton(reset_button);
            }
            grid_container.AddChild(reset_button);
        }
    }

    /// <summary>
    /// A row counts as default only when position, rotation and perspective all equal the entry at
    /// the same index in DEFAULT_CAMERA_SETTINGS.
    /// </summary>
    private bool CheckIsSettingSameAsDefault(int index)
    {
        return m_camera.m_camera_settings[index].m_position == m_camera.DEFAULT_CAMERA_SETTINGS[index].m_position 
            && m_camera.m_camera_settings[index].m_rotation == m_camera.DEFAULT_CAMERA_SETTINGS[index].m_rotation
            && m_camera.m_camera_settings[index].m_perspective == m_camera.DEFAULT_CAMERA_SETTINGS[index].m_perspective;
    }

    /// <summary>
    /// Compares boxes by reference and unchecks the others without signals, so clearing them does
    /// not re-enter their Toggled handlers.
    /// </summary>
    private void UpdateDefaultCheckBoxes(int new_default_index)
    {
        foreach (CheckBox check_box in m_default_check_boxes)
        {
            if (check_box != m_default_check_boxes[new_default_index])
            {
                check_box.SetPressedNoSignal(false);
            }
        }
    }

    /// <summary>
    /// Handles the camera's signal. The reset button is shown without comparing against the
    /// defaults, and the perspective box is set without a signal so its handler does not write the
    /// value back to the camera.
    /// </summary>
    private void UpdatedSettingsInCamera(int index, bool is_perspective)
    {
        ShowResetButton(m_reset_buttons[index]);
        m_perspective_check_boxes[index].SetPressedNoSignal(is_perspective);
    }

    /// <summary>
    /// Disables the button and makes it fully transparent instead of hiding it, so it keeps its
    /// grid cell and later cells do not shift into the wrong columns.
    /// </summary>
    private void HideResetButton(Button button)
    {
        button.Disabled = true;
        button.Modulate = new Color(0, 0, 0, 0);
    }

    private void ShowResetButton(Button button)
    {
        button.Disabled = false;
        button.Modulate = new Color(1, 1, 1, 1);
    }
}
