using Godot;
using System.Linq;

// manages placement + deletion of measurements
public partial class MeasurementManager : Node3D
{
    // measurement line instance
    MeasurementLine m_tool_instance;
    PackedScene m_measurement_scene;

    // 3D camera node
    Camera3D m_camera;

    // start object of measurement
    Node3D m_start_object;

    Main m_main;
    BoundaryGrid m_boundary_grid;

    Callable m_object_freed_callable;

    // currently selected measurement
    MeasurementLine m_selected_measurement;

    bool m_is_in_measurement_mode = false;
    bool m_is_measuring = false;

    // the collision mask bit only for interactable objects and grid lines, like models and devices
    const int DEVICE_AND_OBJECT_COLLISION_MASK = 0b000000001;

    const float MEASUREMENT_FINISHED_DELAY = 0.2f;
    const float RAY_NO_COLLISION_MOVE_AMOUNT = 5.0f;

    public override void _Ready()
    {
        m_measurement_scene = GD.Load<PackedScene>("res://Scenes/measurement_line.tscn");

        // save a reference to the camera
        m_camera = GetNode<Camera3D>("../Camera3D");

        m_boundary_grid = GetNode<BoundaryGrid>("../BoundaryGrid");
        
        // save a reference to main
        m_main = GetNode<Main>("../../../Main");

        m_object_freed_callable = Callable.From(OnObjectFreedBeforeConnection);
    }

    // creates a new instance of the measurement line scene
    public void BeginMeasurement(IFocusable start_object)
    {
        // Ignored outside measurement mode and while a measurement is already running, so only one
        // line is drawn at a time.
        if (m_is_in_measurement_mode && !m_is_measuring)
        {
            // create a new measurement tool instance
            m_is_measuring = true;

            // record the start object
            m_start_object = (Node3D)start_object;
            // Aborts the in-progress measurement if the start object leaves the tree first; every
            // path that ends a measurement must disconnect this before dropping m_start_object.
            m_start_object.Connect(Node3D.SignalName.TreeExiting, m_object_freed_callable);

            m_tool_instance = m_measurement_scene.Instantiate<MeasurementLine>();
            AddChild(m_tool_instance);
        }
    }

    // when the start object of a measurement is destroyed before the measurement finishes, stop measuring
    private void OnObjectFreedBeforeConnection()
    {
        m_start_object = null;
        m_is_measuring = false;

        // destroy the current measurement being made
        m_tool_instance.QueueFree();
        m_tool_instance = null;

        m_main.SelectFocus(null);
    }

    private void ClearCurrentMeasurement()
    {
        m_tool_instance.QueueFree();
        m_is_measuring = false;
        // deselect the current object
        m_main.SelectFocus(null);
    }

    public void FinishMeasurement()
    {
        // Disconnected up front because the start object stays connected nowhere once the
        // measurement either completes or is discarded.
        m_start_object.Disconnect(Node3D.SignalName.TreeExiting, m_object_freed_callable);

        if (CheckEndObject(GetViewport().GetMousePosition(), out Node3D end_object))
        {
            // finish the measurement
            m_tool_instance.FinishConnection(m_start_object, end_object);
            // Captured in a local so the TreeExiting handler keeps pointing at this line after
            // m_tool_instance is set to null below.
            var instance_copy = m_tool_instance;
            // Clears the selection when a selected line is freed, so m_selected_measurement never
            // refers to a freed node.
            m_tool_instance.TreeExiting += () =>
            {
                if (instance_copy == m_selected_measurement)
                    m_selected_measurement = null;
            };
            m_tool_instance.Connect(MeasurementLine.SignalName.line_selected_signal, Callable.From<MeasurementLine>(OnMeasurementSelected));

            // can start new measurements after some delay
            GetTree().CreateTimer(MEASUREMENT_FINISHED_DELAY).Timeout += () =>
            {
                m_is_measuring = false;
                m_main.SelectFocus(null);
            };
        }
        else
        {
            // No valid end object under the mouse, so the line in progress is discarded.
            ClearCurrentMeasurement();
        }

        // Cleared on both branches; a finished line now lives on as a child of this node.
        m_tool_instance = null;
        m_start_object = null;
    }

    public bool GetIsMeasuring()
    {
        return m_is_measuring;
    }

    public void SetMeasurementMode(bool new_val)
    {
        m_is_in_measurement_mode = new_val;

        if (m_is_in_measurement_mode == true)
        {
            // deselect the current object
            m_main.SelectFocus(null);
        }
        else
        {
            // Leaving measurement mode mid-measurement discards the unfinished line.
            if (m_start_object != null)
            {
                m_start_object.Disconnect(Node3D.SignalName.TreeExiting, m_object_freed_callable);
                ClearCurrentMeasurement();
                m_start_object = null;
            }
        }
    }

    public bool GetMeasurementMode()
    {
        return m_is_in_measurement_mode;
    }

    // clears all of the measurements in the scene
    public void ClearMeasurements()
    {
        if (m_start_object != null)
        {
            m_start_object.Disconnect(Node3D.SignalName.TreeExiting, m_object_freed_callable);
        }
        m_start_object = null;
        m_is_measuring = false;
        m_tool_instance = null;

        // Every child is assumed to be a MeasurementLine; this also frees a line still being
        // drawn, which is why the in-progress state is reset above.
        foreach (var child in GetChildren().Cast<MeasurementLine>())
        {
            child.QueueFree();
        }
    }

    void OnMeasurementSelected(MeasurementLine selected_measurement)
    {
        // Selecting a line deselects any focused object, so only one thing is highlighted.
        m_main.SelectFocus(null);
        // set the highlight of the currently selected measurement to false
        m_selected_measurement?.SetShowHighlight(false);

        m_selected_measurement = selected_measurement;
        m_selected_measurement.SetShowHighlight(true);
    }

    public override void _Process(double delta)
    {
        // move the end of the current measure to where the mouse is pointing if there is a measurement being made
        if (m_is_measuring && m_tool_instance != null)
        {
            var mouse_pos = GetMouseWorldPosition(GetViewport().GetMousePosition());
            m_tool_instance.ConnectPoints(m_start_object.Position, mouse_pos);
        }
    }

    Vector3 GetMouseWorldPosition(Vector2 mouse_pos)
    {
        var origin = m_camera.ProjectRayOrigin(mouse_pos);
        var dir = m_camera.ProjectRayNormal(mouse_pos);
        
        var hit = GetRayIntersection(origin, dir);

        if (hit.Count > 0)
        {
            // Snaps to the position of the hit object rather than the exact hit point.
            return hit["collider"].As<Area3D>().GetParent<Node3D>().GlobalPosition;
        }

        // With no hit, falls back to the ground plane y = 0; if the ray is parallel to it, to a
        // point RAY_NO_COLLISION_MOVE_AMOUNT units along the ray.
        var intersection_plane = new Plane(Vector3.Up, 0);
        var mouse_world_pos = intersection_plane.IntersectsRay(origin, dir);

        return mouse_world_pos ?? (origin + dir * RAY_NO_COLLISION_MOVE_AMOUNT);
    }

    bool CheckEndObject(Vector2 mouse_pos, out Node3D end_object)
    {
        // test if the point being hovered over is a focus - whether the measurement line can end there
        var origin = m_camera.ProjectRayOrigin(mouse_pos);
        var dir = m_camera.ProjectRayNormal(mouse_pos);
        
        var hit = GetRayIntersection(origin, dir);

        if (hit.Count > 0)
        {
            // valid focus
            end_object = hit["collider"].As<Area3D>().GetParent<MeshInstance3D>().GetParent<Node3D>();
            return true;
        }
        end_object = null;
        return false;
    }

    // get the results of the first ray collision, or an empty dictionary if no success
    Godot.Collections.Dictionary GetRayIntersection(Vector3 ray_origin, Vector3 ray_dir)
    {
        PhysicsRayQueryParameters3D ray_query = new PhysicsRayQueryParameters3D()
        {
            From = ray_origin,
            To = ray_origin + (ray_dir * m_camera.Far),
            CollideWithAreas = true,
            CollisionMask = DEVICE_AND_OBJECT_COLLISION_MASK
        };

        var ray_result = GetWorld3D().DirectSpaceState.IntersectRay(ray_query);
        return ray_result;
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton mouse_button)
        {
            if (mouse_button.ButtonIndex == MouseButton.Left)
            {
                // deselect an object if clicked off
                var hit = m_camera.RaycastFromCamera(GetViewport().GetMousePosition(), true, false);

                // A left click hitting nothing drops the highlight and selection.
                if (hit.Count == 0)
                {
                    // didn't hit an object, same as if deleted
                    m_selected_measurement?.SetShowHighlight(false);
                    m_selected_measurement = null;
                }
            }
            if (mouse_button.ButtonIndex == MouseButton.Left && m_is_in_measurement_mode)
            {
                // finish measurement
                if (m_is_measuring && m_tool_instance != null)
                {
                    FinishMeasurement();
                }
            }
        }
    }

    public void DeleteSelectedMeasurement()
    {
        m_selected_measurement?.QueueFree();
        m_selected_measurement = null;
    }
}
