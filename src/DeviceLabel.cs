/*
 * Drives a device's 3D label, which rescales with camera distance, sits beside its device offset
 * along the camera's right and up axes, and turns to face the camera every frame. It owns two
 * child labels, an underline and a connecting line, and keeps their color, render priority and
 * depth testing in step with its own. _Ready must resolve the camera, children and parent device
 * before _Process uses them. SetScale supplies the base scale read each frame, and SetFocus
 * switches between a highlighted look that draws over geometry and a grey default.
 */
using Godot;
using Godot.Collections;
using System;

public partial class DeviceLabel : Label3D
{

    private const int TEXT_SCALING_MIN_DISTANCE = 50;
    private const int TEXT_SCALING_MAX_DISTANCE = 400;

    private const float BASE_SCALE = 3.0f;
    private const float MIN_SCALE_BASED_ON_CAMERA = 3.0f;
    private const float MAX_SCALE_BASED_ON_CAMERA = 10.0f;

    private const float BASE_AABB = 1.0f;
    private const float IDEAL_AABB = 0.85f;

    private const float CONNECTOR_BOUNDING_BOX_BOTTOM_PADDING = 0.02f;
    private const float CONNECTOR_HORIZONTAL_OFFSET = 0.124f;

    public const String CONNECTING_LINE = "__";

    private const int FOCUSED_RENDER_PRIORITY = 4;

    private float m_scale = BASE_SCALE;
    private Camera3D m_camera;
    public Label3D m_underline;
    public Label3D m_connecting_line;
    public Vector3 m_connector_offset;
    private Device m_device;

    #region Godot Methods
    public override void _Ready()
    {
        // The camera is found by a fixed path four levels up, so the scene tree must keep that
        // shape or the lookup fails.
        m_camera = GetNode<Camera3D>("../../../../Camera3D");
        m_underline = GetNode<Label3D>("Underline");
        m_connecting_line = GetNode<Label3D>("Connecting Line");
        m_device = GetNode<Device>("../");
        // SetFocus touches both child labels, so it must run after they are fetched above.
        SetFocus(false);

        // Set values for the connecting lines
        m_connecting_line.Text = CONNECTING_LINE;
        m_connecting_line.NoDepthTest = false;
        m_underline.NoDepthTest = false;
        NoDepthTest = false;
    }

    public override void _Process(double delta)
    {
        // The distance is floored to an int and clamped to 50..400, so a label nearer than 50
        // scales as if it were at 50.
        int distance = Math.Clamp((int)Math.Floor(GlobalPosition.DistanceTo(m_camera.GlobalPosition)), TEXT_SCALING_MIN_DISTANCE, TEXT_SCALING_MAX_DISTANCE);

        // How much bigger is it than the base scale?
        float scale_difference = Math.Max(0.0f, m_scale / BASE_SCALE - 1.0f);
        float max_scale_based_on_camera = MathUtilities.Interpolate(distance, TEXT_SCALING_MIN_DISTANCE, TEXT_SCALING_MAX_DISTANCE, MIN_SCALE_BASED_ON_CAMERA, MAX_SCALE_BASED_ON_CAMERA);
        // Below the distance cap, the scale is interpolated from m_scale up to m_scale plus 7. At
        // or above it, the cap is used plus the extra over base, e.g. m_scale 6 adds 1, while
        // m_scale 2 adds 0 because of the Max above.
        float x = m_scale < max_scale_based_on_camera ? MathUtilities.Interpolate(distance, TEXT_SCALING_MIN_DISTANCE, TEXT_SCALING_MAX_DISTANCE, m_scale, m_scale + MAX_SCALE_BASED_ON_CAMERA - MIN_SCALE_BASED_ON_CAMERA) : max_scale_based_on_camera + scale_difference;
        Scale = new Vector3(x, x, x);

        // Figure out by how much we should move the connecting line and label to not overlap
        float padding = 0.0f;

        // A narrow underline shifts the label back, e.g. width 0.5 gives padding 0.35 subtracted
        // from the horizontal offset.
        if (m_underline.GetAabb().Size.X < BASE_AABB)
        {
            padding = IDEAL_AABB - m_underline.GetAabb().Size.X;
        }

        float horizontal_offset = (float)(m_underline.GetAabb().Size.X + Math.Sqrt(m_underline.GetAabb().Size.Y + m_underline.GetAabb().Size.Y)) - padding;
        // The vertical offset uses this label's own height, less a bottom padding that grows with
        // m_scale, e.g. 0.04 at m_scale 6.
        float connector_offset = (float)(GetAabb().Size.Y + Math.Sqrt(m_underline.GetAabb().Size.Y + m_underline.GetAabb().Size.Y)) - CONNECTOR_BOUNDING_BOX_BOTTOM_PADDING * (m_scale / BASE_SCALE);

        Vector3 X = m_camera.Basis.X.Normalized();
        Vector3 Y = m_camera.Basis.Y.Normalized();
        // Both offsets are multiplied by the applied scale over base, so the gap grows with the
        // text.
        float scale_based_offset = x / BASE_SCALE;

        Vector3 offset = Y * connector_offset * scale_based_offset + X * horizontal_offset * scale_based_offset;

        // Update the position
        Position = offset;

        // Only X changes, placing the connector 0.124 left of where the underline's box starts.
        m_connecting_line.Position = new Vector3(m_underline.GetAabb().Position.X - CONNECTOR_HORIZONTAL_OFFSET, m_connecting_line.Position.Y, m_connecting_line.Position.Z);

        // Make sure the label is always facing the camera
        GlobalRotation = m_camera.GlobalRotation;
    }
    #endregion

    #region Private Methods
    /// <summary>
    /// Sets the color of all the inner labels to be the same
    /// </summary>
    public void SetColor(Color color)
    {
        Modulate = color;
        OutlineModulate = color;
        m_underline.Modulate = color;
        m_underline.OutlineModulate = color;
        m_connecting_line.Modulate = color;
        m_connecting_line.OutlineModulate = color;
    }

    public void SetRenderPriority(int priority)
    {
        RenderPriority = priority;
        OutlineRenderPriority = priority;
        m_underline.RenderPriority = priority;
        m_underline.OutlineRenderPriority = priority;
        m_connecting_line.RenderPriority = priority;
        m_connecting_line.OutlineRenderPriority = priority;
    }

    /// <summary>
    /// Only stores the value; it takes effect on the next _Process.
    /// </summary>
    public void SetScale(float new_scale)
    {
        m_scale = new_scale;
    }

    /// <summary>
    /// True makes the labels draw over any geometry in front of them.
    /// </summary>
    private void SetNoDepthTests(bool new_val)
    {
        m_connecting_line.NoDepthTest = new_val;
        m_underline.NoDepthTest = new_val;
        NoDepthTest = new_val;
    }

    /// <summary>
    /// Focus uses priority 4 against the default 3, so a focused label sorts above unfocused ones.
    /// </summary>
    public void SetFocus(bool focus)
    {
        Color color;
        int priority;
        if (focus)
        {
            SetNoDepthTests(true);
            color = Colors.SELECTED_LABEL;
            priority = FOCUSED_RENDER_PRIORITY;
        } else
        {
            SetNoDepthTests(false);
            color = Colors.DARK_GREY;
            priority = 3;
        }
        SetColor(color);
        SetRenderPriority(priority);
    }
    #endregion
}
