/*
 * Shows a Godot ColorPicker, starting at the given color, inside a dark, bordered, rounded panel.
 * Swatches, alpha editing and presets are turned off. m_color_picker is public so callers can read
 * the chosen color.
 */
using Godot;

public partial class ColorPickerPopup : Popup
{
    private VBoxContainer m_modal_container;
    public ColorPicker m_color_picker;

    private const int BORDER_WIDTH = 2;
    private const int CORNER_RADIUS = 10;
    private Color FONT_COLOR = Godot.Colors.Black;
    private const int CONTENT_MARGIN = 10;

    public ColorPickerPopup(Color starting_color) : base(1f, 1f, false)
    {
        m_title_label.Text = "Color Picker";

        m_color_picker = new ColorPicker();
        m_color_picker.Color = starting_color;
        m_color_picker.CanAddSwatches = false;
        m_color_picker.EditAlpha = false;
        m_color_picker.PresetsVisible = false;

        PanelContainer color_picker_panel = new PanelContainer();
        // Gives a minimum height of 200 but no minimum width, so width comes from the picker and
        // the parent.
        color_picker_panel.CustomMinimumSize = new Vector2(0, 200);
        StyleBoxFlat custom_panel_style = new StyleBoxFlat();
        custom_panel_style.BgColor = Colors.DARK_GREY;
        custom_panel_style.SetBorderWidthAll(BORDER_WIDTH);
        custom_panel_style.SetCornerRadiusAll(CORNER_RADIUS);
        custom_panel_style.SetContentMarginAll(CONTENT_MARGIN);
        color_picker_panel.AddThemeStyleboxOverride("panel", custom_panel_style);
        color_picker_panel.AddChild(m_color_picker);

        m_panel.AddChild(color_picker_panel);
    }

    /// <summary>
    /// Consumes the current input event and releases GUI focus before emitting
    /// m_move_to_top_signal, so other nodes do not also get the event.
    /// </summary>
    protected void HandleUiFocus()
    {
        GetViewport().SetInputAsHandled();
        GetViewport().GuiReleaseFocus();
        EmitSignal(SignalName.m_move_to_top_signal);
    }
}
