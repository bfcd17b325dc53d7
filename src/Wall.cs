using Godot;

public partial class Wall : MeshInstance3D
{
    //Constants------------------------------------------------------------------
    private const float ONE_METER_CULL_DISTANCE = 300.0f;
    /// <summary>
    /// The five meter lines keep their minimum width up to 150 units, then widen until 2000 units
    /// and stay at the maximum beyond.
    /// </summary>
    private const float FIVE_METER_GROW_DISTANCE = 150.0f;
    private const float FIVE_METER_CULL_DISTANCE = 2000.0f;
    private const float MIN_ONE_METER_LINE_THICKNESS = 0.025f;
    private const float MAX_ONE_METER_LINE_THICKNESS = 0.125f;
    private const float MIN_FIVE_METER_LINE_THICKNESS = 0.125f;
    private const float MAX_FIVE_METER_LINE_THICKNESS = 1.25f;
    public const int RENDER_PRIORITY = 3;
    //Members--------------------------------------------------------------------
    public ShaderMaterial m_five_meter_shader;
    public ShaderMaterial m_one_meter_shader;
    private Camera3D m_camera;

    public override void _Ready()
    {
        // References to viewport and its dependents
        m_five_meter_shader = Mesh.SurfaceGetMaterial(0) as ShaderMaterial;
        // Both passes share one priority so the grid draws in a fixed order against other
        // transparent surfaces.
        m_five_meter_shader.RenderPriority = RENDER_PRIORITY;
        // The one meter pattern must be set as the next pass of surface 0's material; if it is not
        // a ShaderMaterial this line leaves null and later calls fail.
        m_one_meter_shader = m_five_meter_shader.NextPass as ShaderMaterial;
        m_one_meter_shader.RenderPriority = RENDER_PRIORITY;
        // Relies on the camera sitting three levels up from this wall in the scene tree.
        m_camera = GetNode<Camera3D>("../../../Camera3D");
    }

    public override void _Process(double delta)
    {
        var camera_distance = this.GlobalPosition.DistanceTo(m_camera.GlobalPosition);
        // Past 300 units the one meter lines are hidden by setting their spacing to 0 rather than
        // thinning them.
        if (camera_distance > ONE_METER_CULL_DISTANCE)
        {
            //Make the one meter pattern invisible
            m_one_meter_shader.SetShaderParameter("gridlineOnEvery", 0);
        }
        else
        {
            //Adjust the line thickness of the one meter pattern
            var new_line_thickness = MathUtilities.Interpolate(camera_distance, 0.0f, ONE_METER_CULL_DISTANCE, MIN_ONE_METER_LINE_THICKNESS, MAX_ONE_METER_LINE_THICKNESS);
            m_one_meter_shader.SetShaderParameter("lineThickness", new_line_thickness);
            
            //Make the one meter pattern visible
            m_one_meter_shader.SetShaderParameter("gridlineOnEvery", 1);
        }

        // The "gridlineOnEvery" value of 5 is set only inside the growth range, so the material's
        // own value applies until the camera first passes 150 units.
        if (camera_distance > FIVE_METER_CULL_DISTANCE)
        {
            //Stop growing the five meter pattern
            m_five_meter_shader.SetShaderParameter("lineThickness", MAX_FIVE_METER_LINE_THICKNESS);
        }
        else
        {
            if (camera_distance > FIVE_METER_GROW_DISTANCE)
            {
                //Adjust the line thickness of the five meter pattern
                var new_line_thickness = MathUtilities.Interpolate(camera_distance, FIVE_METER_GROW_DISTANCE, FIVE_METER_CULL_DISTANCE, MIN_FIVE_METER_LINE_THICKNESS, MAX_FIVE_METER_LINE_THICKNESS);
                m_five_meter_shader.SetShaderParameter("lineThickness", new_line_thickness);
                
                //Make the five meter shader visible
                m_five_meter_shader.SetShaderParameter("gridlineOnEvery", 5);
            }
            else
            {
               //Keep the five meter pattern at the minimum thickness
               m_five_meter_shader.SetShaderParameter("lineThickness", MIN_FIVE_METER_LINE_THICKNESS);
            }
        }
    }

    /// <summary>
    /// Returns the RID of the child Area3D, not this mesh, hiding the inherited GetRid so picking
    /// code can match collision hits to the wall.
    /// </summary>
    public Rid GetRid()
    {
        return GetNode<Area3D>("Area3D").GetRid();
    }
}
