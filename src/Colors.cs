/*
 * Central palette and color constants for the UI. It holds priority levels that rank competing
 * color sources, negative sentinel quality values, fixed colors for status, labels, console
 * severity levels and measurement lines, and three ready-made heatmap gradients.
 * HeatmapColorScheme is a Godot Gradient that can be built from an offset-to-color map, which must
 * contain offsets 0 and 1. It can also be built from a plain color list, which it first spreads
 * evenly over 0..1 into such a map. The three heatmap schemes are created once, as static readonly
 * fields of Colors.
 */
using Godot;
using System.Collections.Generic;

internal static class Colors
{
    // Color Priority Levels (Higher Priority Overrules Lower Priority When Both Are True)
    internal const int DEFAULT_PRIORITY     = 0; // Overridden By All Others
    internal const int CUSTOM_COLOR_PRIORITY = 1; // Overridden By Packet Data, Custom Mode
    internal const int PACKET_DATA_PRIORITY = 2; // Only Overriden By Custom Mode
    internal const int CUSTOM_MODE_PRIORITY = 3; // Cannot Be Overriden

    // Quality Values for Anchors and Tags
    internal const float INACTIVE_QUALITY = -1.0f;
    internal const float BAD_QUALITY      = -2.0f;

    // Custom Colors for Status, Valid Quality, Inactive Quality, and Bad Quality
    internal static readonly Godot.Color INACTIVE = new Godot.Color(0.75f, 0.75f, 0.75f, 1);
    /// <summary>
    /// BAD has the same RGBA as BLACK, but they are separate fields and can be changed
    /// independently.
    /// </summary>
    internal static readonly Godot.Color BAD      = new Godot.Color(0.0f, 0.0f, 0.0f, 1);
    /// <summary>
    /// TAG_ACTIVE and ANCHOR_ACTIVE match BLUE and GREEN component for component.
    /// </summary>
    internal static readonly Godot.Color TAG_ACTIVE     = new Godot.Color(0.0f, 0.0f, 1.0f, 1);
    internal static readonly Godot.Color ANCHOR_ACTIVE  = new Godot.Color(0.0f, 1.0f, 0.0f, 1);
    internal static readonly Godot.Color ANCHOR_WARNING = new Godot.Color(1.0f, 1.0f, 0.0f, 1);

    internal static readonly Godot.Color WHITE  = new Godot.Color(1.0f, 1.0f, 1.0f, 1);
    internal static readonly Godot.Color BLACK  = new Godot.Color(0.0f, 0.0f, 0.0f, 1);
    internal static readonly Godot.Color SELECTED_LABEL = new Godot.Color(1.0f, 0.0f, 1.0f, 1);
    internal static readonly Godot.Color BLACK_TRANSPARENT = new Godot.Color(0.0f, 0.0f, 0.0f, 0.8f);
    internal static readonly Godot.Color LIGHT_GREY = new Godot.Color(0.6f, 0.6f, 0.6f, 1.0f);
    internal static readonly Godot.Color DARK_GREY = new Godot.Color(0.2f, 0.2f, 0.2f, 1.0f);
    internal static readonly Godot.Color MEDIUM_GREY = new Godot.Color(0.4f, 0.4f, 0.4f, 1.0f);
    internal static readonly Godot.Color INVALID_TEXT_COLOR = new Godot.Color(0.803922f, 0.360784f, 0.360784f, 1.0f);
    internal static readonly Godot.Color RED = new Godot.Color(1.0f, 0.0f, 0.0f, 1.0f);

    internal static readonly Godot.Color GREEN = new Godot.Color(0.0f, 1.0f, 0.0f, 1.0f);
    internal static readonly Godot.Color DARK_GREEN = new Godot.Color(0.0f, 0.6f, 0.0f, 1.0f);
    internal static readonly Godot.Color BLUE = new Godot.Color(0.0f, 0.0f, 1.0f, 1.0f);

    // Measurement Tool Line Color
    internal static readonly Godot.Color MEASUREMENT_LINE_COLOR = new Godot.Color("#650000");
    /// <summary>
    /// The unselected color gives no alpha digits, so Godot parses it as opaque. The selected color
    /// spells out alpha ff, which is also opaque.
    /// </summary>
    internal static readonly Godot.Color MEASUREMENT_LINE_SELECTED_COLOR = new Godot.Color("#970000ff");

    // Console Colors
    internal static readonly Godot.Color MESSAGE_TIMESTAMP_COLOR = new Godot.Color("#5a6673");

    // Color Scales
    internal enum HEATMAP_COLOR_SCHEMES
    {
        /// <summary>
        /// Members take the integer values 0, 1 and 2 in declaration order, so reordering them
        /// changes those values.
        /// </summary>
        GREEN_TO_RED,
        IRONBOW,
        BLUE_MONO
    };

    // syslog color scheme
    internal static readonly Godot.Color EMERGENCY_MESSAGE_COLOR = new Godot.Color(1.0f, 0.0f, 0.0f, 1.0f);
    /// <summary>
    /// Godot parses these hex strings without a leading '#' the same as with one.
    /// </summary>
    internal static readonly Godot.Color ALERT_MESSAGE_COLOR = new Godot.Color("ff8400");
    internal static readonly Godot.Color CRITICAL_MESSAGE_COLOR = new Godot.Color("ff009d");
    internal static readonly Godot.Color ERROR_MESSAGE_COLOR = new Godot.Color(1.0f, 1.0f, 0.0f, 1.0f);
    internal static readonly Godot.Color WARNING_MESSAGE_COLOR = new Godot.Color("d380ff");
    internal static readonly Godot.Color NOTICE_MESSAGE_COLOR = new Godot.Color(0.0f, 1.0f, 0.0f, 1.0f);
    internal static readonly Godot.Color INFO_MESSAGE_COLOR = new Godot.Color(1.0f, 1.0f, 1.0f, 1.0f);
    internal static readonly Godot.Color CDP_MESSAGE_COLOR = new Godot.Color(0.0f, 1.0f, 1.0f, 1.0f);

    internal static readonly Godot.Color GREY_TRANSPARENT = new Godot.Color(0.4f, 0.4f, 0.4f, 0.4f);

    // Color Schemes
    // You Can Find More Color Gradients At: https://uigradients.com/#Mantle,  https://colordesigner.io/gradient-generator
    internal static readonly HeatmapColorScheme HEATMAP_IRONBOW = new HeatmapColorScheme(new List<Godot.Color> { new Godot.Color("#36008e"),
                                                                                                     new Godot.Color("#7c009d"), 
                                                                                                     new Godot.Color("#cb1385"), 
                                                                                                     new Godot.Color("#e13a30"), 
                                                                                                     new Godot.Color("#f26e01"), 
                                                                                                     new Godot.Color("#feaf00"), 
                                                                                                     new Godot.Color("#ffe224") });

    /// <summary>
    /// The list runs red first and green last, so low values map to red. With four colors, the
    /// points sit at offsets 0, 1/3, 2/3 and 1.
    /// </summary>
    internal static readonly HeatmapColorScheme HEATMAP_GREEN_TO_RED = new HeatmapColorScheme(new List<Godot.Color> { new Godot.Color("#ff1901"),
                                                                                                          new Godot.Color("#ff7300"),
                                                                                                          new Godot.Color("#fee701"),
                                                                                                          new Godot.Color("#07fd02") });

    internal static readonly HeatmapColorScheme HEATMAP_BLUE_MONO = new HeatmapColorScheme(new List<Godot.Color> { new Godot.Color("#012032"),
                                                                                                   new Godot.Color("#023958"),
                                                                                                   new Godot.Color("#005278"),
                                                                                                   new Godot.Color("#0093d6"),
                                                                                                   new Godot.Color("#35d1ff"),
                                                                                                   new Godot.Color("#7ae5ff"),
                                                                                                   new Godot.Color("#d0f6ff") });

}

public partial class HeatmapColorScheme : Godot.Gradient
{
    /// <summary>
    /// A new Godot Gradient starts with two points, at offsets 0 and 1. This constructor recolors
    /// those two in place and then inserts every other offset as an extra point.
    /// </summary>
    public HeatmapColorScheme(Dictionary<float, Godot.Color> points)
    {
        // The endpoint keys are matched exactly as floats. A missing 0.0f or 1.0f key throws
        // ArgumentException before the gradient is changed.
        if (!points.ContainsKey(0.0f) || !points.ContainsKey(1.0f))
        {
            throw new System.ArgumentException("Gradient Must Include Both Endpoints (offsets 0 and 1)");
        }

        // Indices 0 and 1 here are the gradient's two default points, not offsets. They must be
        // set before AddPoint inserts more points.
        this.SetColor(0, points[0.0f]);
        this.SetColor(1, points[1.0f]);
        foreach ((float offs, Godot.Color col) in points)
        {
            // Endpoints are skipped because they were already applied above, and adding them again
            // would create duplicate points at 0 and 1.
            if (offs != 0.0f && offs != 1.0f)
            {
                this.AddPoint(offs, col);
            }
        }
    }

    /// <summary>
    /// The list is converted to an evenly spaced map, and the dictionary constructor does the
    /// actual building.
    /// </summary>
    public HeatmapColorScheme(List<Godot.Color> colors)
     : this(CreateEvenGradient(colors)) { }

    /// <summary>
    /// The first n-1 colors are placed at multiples of 1/(n-1), and the last color is pinned to
    /// exactly 1.0. For seven colors, the step is about 0.1667, giving offsets 0, 0.1667 and so on
    /// up to about 0.8333, plus 1.0.
    /// </summary>
    private static Dictionary<float, Godot.Color> CreateEvenGradient(List<Godot.Color> colors)
    {
        float offset = 0.0f;
        // With one color this is 1/0, which gives infinity rather than an exception. The loop then
        // adds nothing, key 0 is missing, and the constructor throws. With an empty list, indexing
        // at -1 below throws instead.
        float pointDistance = 1f / (colors.Count - 1);
        Dictionary<float, Godot.Color> points = new Dictionary<float, Godot.Color>();

        for (int i = 0; i < colors.Count - 1; i++)
        {
            points.Add(offset, colors[i]);
            offset += pointDistance;
        } 

        // The last key is written as a literal 1.0f rather than an accumulated sum. Adding
        // pointDistance repeatedly can drift slightly from 1.0, and the constructor requires the
        // exact key.
        points.Add(1.0f, colors[colors.Count - 1]);

        return points;
    }
}
