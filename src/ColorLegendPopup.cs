/*
 * Builds a read-only color legend popup with two titled sections. The "Standard" section is a
 * bordered, rounded panel holding five rows of color swatch and text. The "Heatmap" section takes
 * its content from HeatmapPopup.CreateHeatmapLegend, which uses the DeviceManager passed to the
 * constructor. CreateHeader, CreateColorBoxAndLabel and CreateLegendBackgroundPanel return
 * detached controls for the constructor to place. The constructor finds the panel's inner list by
 * child index, so it depends on the nesting that CreateLegendBackgroundPanel builds.
 */
using Godot;

public partial class ColorLegendPopup : Popup
{
    private const int HEADER_FONT_SIZE = 20;
    private const int COLOR_AND_LABEL_SEPARATION = 15;
    private const int CONTAINER_VERTICAL_MARGIN = 10;
    private const int CONTAINER_LEFT_MARGIN = 20;
    private const int BORDER_WIDTH = 2;
    private const int CORNER_RADIUS = 10;

    private readonly Color FONT_COLOR = Colors.BLACK;
    private readonly Vector2 COLOR_DISPLAY_SIZE = new Vector2(80, 20);
    private readonly Vector2 INNER_COLOR_CONTAINER_ENTRY_SIZE = new Vector2(300, 300);

    public ColorLegendPopup(DeviceManager device_manager) : base(1f, 1f, false)
    {
        m_title_label.Text = "Color Legend";
        m_panel.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        m_panel.Alignment = BoxContainer.AlignmentMode.Center;
        // The minimum width comes from the scroll container's size when this line runs, minus 10;
        // later resizes do not update it.
        m_panel.CustomMinimumSize = new Vector2(m_scroll_container.Size.X - 10, 0);

        // Centers the whole legend horizontally inside the panel.
        CenterContainer main_vertical_container = new CenterContainer();
        m_panel.AddChild(main_vertical_container);

        VBoxContainer color_legend_vertical_wrapper = new VBoxContainer();
        main_vertical_container.AddChild(color_legend_vertical_wrapper);
        color_legend_vertical_wrapper.AddChild(CreateHeader("Standard"));

        PanelContainer color_legend_panel = CreateLegendBackgroundPanel();
        // Reaches the VBoxContainer through child index 0 twice. This only works while the
        // background panel's first child is the MarginContainer and that container's first child
        // is the VBoxContainer.
        VBoxContainer color_legend_inner_container = (color_legend_panel.GetChild<MarginContainer>(0)).GetChild<VBoxContainer>(0);
        color_legend_vertical_wrapper.AddChild(color_legend_panel);

        // Rows appear top to bottom in the order they are added here.
        color_legend_inner_container.AddChild(CreateColorBoxAndLabel(Colors.INACTIVE, "Inactive"));
        color_legend_inner_container.AddChild(CreateColorBoxAndLabel(Colors.RED, "Error"));
        color_legend_inner_container.AddChild(CreateColorBoxAndLabel(Colors.ANCHOR_WARNING, "Warning"));
        color_legend_inner_container.AddChild(CreateColorBoxAndLabel(Colors.ANCHOR_ACTIVE, "Good"));
        color_legend_inner_container.AddChild(CreateColorBoxAndLabel(Colors.TAG_ACTIVE, "Located"));

        color_legend_vertical_wrapper.AddChild(CreateHeader("Heatmap"));
        // device_manager is used only here, to build the heatmap section.
        color_legend_vertical_wrapper.AddChild(HeatmapPopup.CreateHeatmapLegend(device_manager));
    }

    private CenterContainer CreateHeader(string header_text)
    {
        CenterContainer header_margin_wrapper = new CenterContainer();
        Label header_label = m_panel.CreateLabel(header_text, FONT_COLOR);
        header_label.AddThemeFontSizeOverride("font_size", HEADER_FONT_SIZE);
        header_margin_wrapper.AddChild(header_label);

        return header_margin_wrapper;
    }

    private HBoxContainer CreateColorBoxAndLabel(Color preview_color, string label_text)
    {
        // Each row is a swatch, a 15-pixel gap and then the text label.
        HBoxContainer hbox_container = new HBoxContainer() { Size = INNER_COLOR_CONTAINER_ENTRY_SIZE };
        hbox_container.AddThemeConstantOverride("separation", COLOR_AND_LABEL_SEPARATION);

        // A Panel with a minimum size gives the swatch a fixed 80 by 20 box. The style box fills
        // it with the color and draws a 2-pixel black border.
        Godot.Panel color_display_wrapper = new Godot.Panel();
        color_display_wrapper.CustomMinimumSize = COLOR_DISPLAY_SIZE;
        StyleBoxFlat flat_style_box = new StyleBoxFlat();
        flat_style_box.BgColor = preview_color;
        flat_style_box.SetBorderWidthAll(BORDER_WIDTH);
        flat_style_box.BorderColor = Colors.BLACK;
        color_display_wrapper.AddThemeStyleboxOverride("panel", flat_style_box);
        hbox_container.AddChild(color_display_wrapper);

        Godot.Label color_label = new Godot.Label();
        color_label.Text = label_text;
        color_label.AddThemeColorOverride("font_color", FONT_COLOR);
        hbox_container.AddChild(color_label);

        return hbox_container;
    }

    /// <summary>
    /// Nests PanelContainer, then MarginContainer, then VBoxContainer, and returns the outer panel.
    /// Margins are 10 at top and bottom and 20 on the left; the right margin is not overridden.
    /// </summary>
    private PanelContainer CreateLegendBackgroundPanel()
    {
        PanelContainer color_legend_panel = new PanelContainer();
        MarginContainer margin_container = new MarginContainer();
        margin_container.AddThemeConstantOverride("margin_top", CONTAINER_VERTICAL_MARGIN);
        margin_container.AddThemeConstantOverride("margin_left", CONTAINER_LEFT_MARGIN);
        margin_container.AddThemeConstantOverride("margin_bottom", CONTAINER_VERTICAL_MARGIN);
        color_legend_panel.AddChild(margin_container);

        StyleBoxFlat panel_style_box = new StyleBoxFlat();
        panel_style_box.BorderColor = Colors.BLACK;
        panel_style_box.SetBorderWidthAll(BORDER_WIDTH);
        panel_style_box.SetCornerRadiusAll(CORNER_RADIUS);
        color_legend_panel.AddThemeStyleboxOverride("panel", panel_style_box);

        VBoxContainer inner_container = new VBoxContainer();
        inner_container.Alignment = BoxContainer.AlignmentMode.Begin;
        margin_container.AddChild(inner_container);

        return color_legend_panel;
    }
}
