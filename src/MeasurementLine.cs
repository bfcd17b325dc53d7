using Godot;
using System;

/// <summary>
/// A representation of a line of length between two points in a 3D space for measurement applications. <br/>
/// It illustrates the path, calculates and displays its length, and can be interacted with when the user clicks on it.
/// </summary>
public partial class MeasurementLine : MeshInstance3D {
    /// <summary>
    /// Signal that emits when the line is clicked on.
    /// </summary>
    [Signal]
    public delegate void line_selected_signalEventHandler(MeasurementLine selected_line);

    ///<summary>
    /// The mesh used to visualize the path of the line in 3D.
    /// </summary>
    private CapsuleMesh m_mesh;
    ///<summary>
    /// Whether the line is currently connected.
    /// </summary>
    private bool m_is_final_connection = false;
    /// <summary>
    /// A text label that can follow the line and always display the distance of the line.
    /// </summary>
    private Label3D m_label;
    ///<summary>
    /// One of the two objects that this line is currently connected to.
    ///</summary>
    private Node3D m_start_object;
    ///<summary>
    /// One of the two objects that this line is currently connected to.
    ///</summary>
    private Node3D m_end_object;
    /// <summary>
    /// An invisible 3D shape used for input detection.
    /// </summary>
    private StaticBody3D m_static_body;
    /// <summary>
    /// A 3D subshape used to determine 3D input detection.
    /// </summary>
    private CollisionShape3D m_collision_shape;
    /// <summary>
    /// The material applied to the mesh.
    /// </summary>
    private StandardMaterial3D m_material;
    /// <summary>
    /// The fixed thickness of the mesh.
    /// </summary>
    private const float THICKNESS = 0.1f;
    /// <summary>
    /// How far the distance label is above the height of the line.
    /// </summary>
    private const float DISTANCE_LABEL_Y_OFFSET = 1.0f;
    /// <summary>
    /// Distance necessary between start and end for the line to appear (if distance between start and end gets below this, line disappears).
    /// </summary>
    private const float MIN_DISTANCE = 0.2f;
    /// <summary>
    /// The bitmask that defines what object the collider of this instance is defined as (think of it as the user's physics 'environment') <br/> <br/>
    ///
    /// <para>
    ///
    /// Bit 1: Scanning surface <br/>
    /// Bit 2: Measurement line <br/>
    /// Bit 3: Anchor point <br/>
    /// 
    /// </para>
    /// 
    /// </summary>
    private const int COLLISION_LAYER = 2;
    /// <summary>
    /// <para>
    /// The bitmask that determines which objects this instance of MeasurementLine will collide with (think of it as the user's hands). <br/> <br/>
    ///
    /// Bit 1: Scanning surface <br/>
    /// Bit 2: Measurement line <br/>
    /// Bit 3: Anchor point <br/>
    /// 
    /// </para>
    /// </summary>
    public const int COLLISION_MASK = 2;
    /// <summary>
    /// Extra radius added to the CapsuleMesh radius used for collision and input detection. Makes the line
    /// easier to select.
    /// </summary>
    private const float COLLISION_THICKNESS_PADDING = 0.2f;

    public override void _Ready() {
        // initialize member variables
        m_static_body = GetNode<StaticBody3D>("StaticBody3D");
        m_collision_shape = GetNode<CollisionShape3D>("StaticBody3D/CollisionShape3D");
        // Collision radius = 0.1 + 0.2 = 0.3, three times the visible radius of 0.1, which makes
        // the line easier to hit with a click.
        m_collision_shape.Shape.Set("radius", THICKNESS + COLLISION_THICKNESS_PADDING);
        m_static_body.CollisionLayer = COLLISION_LAYER;
        m_static_body.CollisionMask = COLLISION_MASK;
        m_mesh = new CapsuleMesh();
        m_material = new StandardMaterial3D();
        m_material.AlbedoColor = Colors.MEASUREMENT_LINE_COLOR;
        m_material.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
        // The material is assigned to the mesh once here. SetShowHighlight then changes the same
        // instance, so highlighting needs no reassignment.
        m_mesh.Material = m_material;
        m_label = GetNode<Label3D>("Label3D");
    }

    /// <summary>
    /// Connects this line between the positions start and end <br/> <br/>
    /// start and end are position data, usually taken from the objects the line is connected to. <br/> <br/>
    /// 
    /// If the distance between start and end is below <c>MIN_DISTANCE</c>, this line is set to not visible.
    /// </summary>
    /// <param name="start">The position that this line is connected to on one side.</param>
    /// <param name="end">The position that this line is connected to on the other side.</param> 
    public void ConnectPoints(Vector3 start, Vector3 end) {
        // Visibility is reset on every call so that a line hidden while its points were too close
        // shows again once they separate.
        Visible = true;
        Vector3 lengthAndDirectionVector = end - start;
        Vector3 direction = lengthAndDirectionVector.Normalized();
        float length = lengthAndDirectionVector.Length();
        // if distance is too small:
        if (length < MIN_DISTANCE) {
            // Below 0.2 the mesh, collision shape, position and label are left as they were from
            // the last valid call, and only visibility changes. This also avoids Normalized()
            // being used on a zero-length vector.
            Visible = false;
            return;
        }
        m_mesh.Height = length;
        m_mesh.Radius = THICKNESS;

        // apply mesh
        Mesh = m_mesh;
        // The collision capsule's height is set to match the mesh, so the clickable area always
        // covers the drawn line.
        m_collision_shape.Shape.Set("height", length);

        // position it halfway between both endpoints
        GlobalPosition = (start + lengthAndDirectionVector/2);

        // build a basis where:
        // - Y points from start -> end (the CapsuleMesh's long axis)
        // - X and Z are perpendicular
        // pick any vector not parallel to direction
        Vector3 arbitrary = Mathf.Abs(direction.Dot(Vector3.Up)) > 0.99f ? Vector3.Right : Vector3.Up;

        // create orthonormal basis
        Vector3 newX = direction.Cross(arbitrary).Normalized();
        // This vector takes the third column of the basis. It is perpendicular to both newX and
        // the direction.
        Vector3 newZ = newX.Cross(direction).Normalized();

        // Columns are X, direction, then newZ, so the mesh's local Y axis (the capsule's long
        // axis) runs along start -> end. The result stays orthonormal because newX and newZ are
        // both built perpendicular to direction.
        Basis newBasis = new Basis(newX, direction, newZ);
        // GlobalPosition was set just above, so this line only replaces the rotation and keeps the
        // midpoint. For example, start (0,0,0) and end (0,4,0) give a midpoint of (0,2,0) and a
        // height of 4.
        GlobalTransform = new Transform3D(newBasis, GlobalPosition);

        // move distance label a bit above the line and update text
        m_label.Text = Math.Round(length, 3).ToString();
        // The offset is added in world Y and not along the line, so the label always sits 1.0
        // above the midpoint, whatever way the line slopes.
        Vector3 globalDistanceLabelPosition = new Vector3(GlobalPosition.X, GlobalPosition.Y + DISTANCE_LABEL_Y_OFFSET, GlobalPosition.Z);
        m_label.GlobalTransform = new Transform3D(newBasis, globalDistanceLabelPosition);
    }

    /// <summary>
    /// Finalizes the connection of this instance of MeasurementLine between the two provided Node3Ds. <br/>
    /// </summary>
    /// <param name="start_object">An object with Node3D position data used for the connection.</param>
    /// <param name="end_object">An object with Node3D position data used for the connection.</param>
    public void FinishConnection(Node3D start_object, Node3D end_object) {
        m_start_object = start_object;
        m_end_object = end_object;
        // remove this line if either points get deleted
        m_start_object.TreeExiting += () => {
            QueueFree();
        };
        m_end_object.TreeExiting += () => {
            QueueFree();
        };
        // This flag is set only after both objects are stored, so _Process can rely on them being
        // non-null.
        m_is_final_connection = true;
        // Clicks are only wired up once the connection is final. A line that is still being placed
        // never emits selection.
        m_static_body.Connect("input_event", new Callable(this, nameof(OnStaticBodyInput)));
    }

    /// <summary>
    /// Method that gets called when the line's static body receives an input event. <br/> <br/>
    /// 
    /// If the line is clicked with the left mouse button, it emits <c>line_selected_signal</c>.
    /// </summary>
    /// <param name="camera">The camera making the ray cast.</param>
    /// <param name="event">The submitted input event.</param>
    /// <param name="position">The position of intersection.</param>
    /// <param name="normal">The normal vector of intersection.</param>
    /// <param name="shape_idx">The index of the shape hit by cast.</param>
    private void OnStaticBodyInput(Node camera, InputEvent @event, Vector3 position, Vector3 normal, int shape_idx) {
        if (@event is InputEventMouseButton mouseButton) {
            // Only the press is taken. The release of the same click is ignored, so one click
            // emits the signal once.
            if (mouseButton.ButtonIndex == MouseButton.Left && @event.IsPressed()) {
                EmitSignal(SignalName.line_selected_signal, this);
            }
        }
    }

    /// <summary>
    /// If true, the color and label of this line will be highlighted.
    /// This method tells the line whether or not to highlight itself.
    /// </summary>
    /// <param name="to_show">Whether or not the current line is going to show color highlight.</param>
    public void SetShowHighlight(bool to_show) {
        m_material.AlbedoColor = to_show ? Colors.MEASUREMENT_LINE_SELECTED_COLOR : Colors.MEASUREMENT_LINE_COLOR;
        // The label uses black when not highlighted, not the line color, so the distance text
        // stays readable against the line.
        m_label.Modulate = to_show ? Colors.MEASUREMENT_LINE_SELECTED_COLOR : Colors.BLACK;
    }

    public override void _Process(double delta) {
        // if this line is a finally connected one
        if (m_is_final_connection) {
            // update it to continue being finally connected
            ConnectPoints(m_start_object.Position, m_end_object.Position);
        }
    }
}
