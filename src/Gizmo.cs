/*
 * Turns six clickable axis handles into a camera snap control with a hover highlight. The Area3D
 * signals for each handle are wired by name in _Ready. Each handle's SnapTo method passes an axis,
 * a sign and four candidate rotations to SnapToHelper. On a left-button release, the camera moves
 * onto that axis at its current distance from the grid's Center node. Its other two coordinates
 * come from a focus point raycast from the screen center, and it takes the candidate rotation
 * nearest its current one. Camera, grid, wall RIDs and Center are looked up once in _Ready, so
 * every other method needs _Ready to have run first.
 */
using Godot;
using System.Collections.Generic;

public partial class Gizmo : Node3D
{
	private Camera3D m_camera;
	private BoundaryGrid m_grid;
	private VisibleOnScreenNotifier3D m_center;
	private Rid[] m_wall_rids;

	/// <summary>
	/// Weight on the Y-axis term in RotationalDifference, so a candidate that tilts the camera's up
	/// direction costs 1.5 times as much as the same angle on X or Z.
	/// </summary>
	private const float VERTICAL_BIAS = 1.5f;


	/// <summary>
	/// Identity plus 90°, 180° and -90° turns about Z. Like the other lists, it is indexed by
	/// ClosestCameraAngle, which reads element 0, so each list must stay non-empty.
	/// </summary>
	private readonly List<Quaternion> X_AXIS_ANGLES = [
		new Quaternion(0, 0, 0, 1).Normalized(),
		new Quaternion(0, 0, 1, 1).Normalized(),
		new Quaternion(0, 0, 1, 0).Normalized(),
		new Quaternion(0, 0, -1, 1).Normalized()
	];

	private readonly List<Quaternion> NEGATIVE_X_AXIS_ANGLES = [
		new Quaternion(0, 1, 0, 0).Normalized(),
		new Quaternion(1, 1, 0, 0).Normalized(),
		new Quaternion(1, 0, 0, 0).Normalized(),
		new Quaternion(-1, 1, 0, 0).Normalized()
	];

	private readonly List<Quaternion> Y_AXIS_ANGLES = [
		new Quaternion(0, 1, 0, 1).Normalized(),
		new Quaternion(0.5f, 0.5f, 0.5f, 0.5f).Normalized(),
		new Quaternion(1, 0, 1, 0).Normalized(),
		new Quaternion(0.5f, -0.5f, 0.5f, -0.5f).Normalized()
	];

	private readonly List<Quaternion> NEGATIVE_Y_AXIS_ANGLES = [
		new Quaternion(0, -1, 0, 1).Normalized(),
		new Quaternion(-0.5f, -0.5f, 0.5f, 0.5f).Normalized(),
		new Quaternion(1, 0, -1, 0).Normalized(),
		new Quaternion(0.5f, -0.5f, -0.5f, 0.5f).Normalized()
	];

	private readonly List<Quaternion> Z_AXIS_ANGLES = [
		new Quaternion(-1, 0, 0, 1).Normalized(),
		new Quaternion(-0.5f, 0.5f, 0.5f, 0.5f).Normalized(),
		new Quaternion(0, 1, 1, 0).Normalized(),
		new Quaternion(-0.5f, -0.5f, -0.5f, 0.5f).Normalized()
	];

	private readonly List<Quaternion> NEGATIVE_Z_AXIS_ANGLES = [
		new Quaternion(1, 0, 0, 1).Normalized(),
		new Quaternion(0.5f, -0.5f, 0.5f, 0.5f).Normalized(),
		new Quaternion(0, 1, -1, 0).Normalized(),
		new Quaternion(0.5f, 0.5f, -0.5f, 0.5f).Normalized()
	];

	public override void _Ready()
	{
		m_camera = GetNode<Camera3D>("../../../../Environment/Camera3D");
		m_grid = GetNode<BoundaryGrid>("../../../../Environment/BoundaryGrid");
		// Fetched once; ExcludedWalls indexes this array by BoundaryGrid.WALLS values, so its
		// order must match that enum.
		m_wall_rids = m_grid.GetWallRids();
		m_center = m_grid.GetNode<VisibleOnScreenNotifier3D>("Center");

		var x = GetNode<Area3D>("Collisions/X");
		// Handlers are bound by method name string, so renaming a SnapTo or Toggle method breaks
		// its connection without any compile error.
		x.Connect("input_event", new Callable(this, "SnapToX"));
		// Entering and exiting both call the same toggle, so the axis and highlight nodes swap
		// visibility on every crossing. They must start in opposite states for just one to show at
		// a time.
		x.Connect("mouse_entered", new Callable(this, "ToggleXHighlight"));
		x.Connect("mouse_exited", new Callable(this, "ToggleXHighlight"));

		var y = GetNode<Area3D>("Collisions/Y");
		y.Connect("input_event", new Callable(this, "SnapToY"));
		y.Connect("mouse_entered", new Callable(this, "ToggleYHighlight"));
		y.Connect("mouse_exited", new Callable(this, "ToggleYHighlight"));

		var z = GetNode<Area3D>("Collisions/Z");
		z.Connect("input_event", new Callable(this, "SnapToZ"));
		z.Connect("mouse_entered", new Callable(this, "ToggleZHighlight"));
		z.Connect("mouse_exited", new Callable(this, "ToggleZHighlight"));

		var negative_x = GetNode<Area3D>("Collisions/-X");
		negative_x.Connect("input_event", new Callable(this, "SnapToNegativeX"));
		negative_x.Connect("mouse_entered", new Callable(this, "ToggleNegativeXHighlight"));
		negative_x.Connect("mouse_exited", new Callable(this, "ToggleNegativeXHighlight"));

		var negative_y = GetNode<Area3D>("Collisions/-Y");
		negative_y.Connect("input_event", new Callable(this, "SnapToNegativeY"));
		negative_y.Connect("mouse_entered", new Callable(this, "ToggleNegativeYHighlight"));
		negative_y.Connect("mouse_exited", new Callable(this, "ToggleNegativeYHighlight"));

		var negative_z = GetNode<Area3D>("Collisions/-Z");
		negative_z.Connect("input_event", new Callable(this, "SnapToNegativeZ"));
		negative_z.Connect("mouse_entered", new Callable(this, "ToggleNegativeZHighlight"));
		negative_z.Connect("mouse_exited", new Callable(this, "ToggleNegativeZHighlight"));
	}

	public void SnapToHelper(InputEvent input_event, Vector3.Axis axis, bool is_negative, List<Quaternion> angles)
	{
		if (input_event is InputEventMouseButton)
		{
			// Only a left-button release acts; presses and other buttons fall through, and motion
			// events are already filtered out above.
			if (input_event.IsReleased())
			{
				if (((InputEventMouseButton)input_event).ButtonIndex == MouseButton.Left)
				{
					Vector3 newOrigin = CalculateNewPosition(axis, is_negative);

					// Picks, from the handle's four candidates, the one needing the least turn
					// from the current orientation.
					Quaternion newRotation = angles[ClosestCameraAngle(newOrigin, angles)];

					// The snap keeps whichever projection mode the camera already uses.
					var perspective = m_camera.Projection == Camera3D.ProjectionType.Perspective;
					var settings = new Camera3D.CameraSettings(newOrigin, newRotation, perspective);

					// Only the rotation is compared, so when it already matches, the position
					// computed above is dropped as well.
					if (m_camera.Basis == new Basis(newRotation))
					{
						// Nothing to change here, don't waste player time on a camera transition
						return;
					}

					m_camera.LoadCameraFromSettings(settings);
				}
			}
		}
	}

	public void ToggleHighlightHelper(Node3D axis, Node3D highlight)
	{
		axis.Visible = !axis.Visible;
		highlight.Visible = !highlight.Visible;
	}

	private Vector3 CalculateNewPosition(Vector3.Axis axis, bool negative)
	{
		float distanceToOrigin = (m_camera.Position - m_center.Position).Length();

		Vector3 focusPoint = FindFocusPoint(ExcludedWalls(axis, negative));

		Vector3 newPosition = new(0, 0, 0);

		// Example: camera at (0,0,10) and Center at the origin give distance 10, and a positive Z
		// snap with focus point (2,3,0) returns (2,3,10).
		for (int i = 0; i < 3; i++)
		{
			if (i == (int)axis)
			{
				// The chosen axis gets the signed distance; the other two copy the focus point, so
				// the camera lines up with what it was looking at.
				newPosition[i] = distanceToOrigin * (negative ? -1 : 1);
			}
			else
			{
				newPosition[i] = focusPoint[i];
			}
		}

		return newPosition;
	}

	/// <summary>
	/// The raycast ignores the wall the camera will sit in front of, so the focus point lies on the
	/// scene behind it. This relies on m_wall_rids being ordered by the BoundaryGrid.WALLS values. An
	/// axis with no match leaves the index at -1, which keeps every wall.
	/// </summary>
	private Godot.Collections.Array<Rid> ExcludedWalls(Vector3.Axis axis, bool negative)
	{
		int excluded_index = -1;

		if (axis == Vector3.Axis.X)
		{
			if (!negative)
			{
				excluded_index = (int)BoundaryGrid.WALLS.NORTH;
			}
			else
			{
				excluded_index = (int)BoundaryGrid.WALLS.SOUTH;
			}
		}
		else if (axis == Vector3.Axis.Y)
		{
			if (!negative)
			{
				excluded_index = (int)BoundaryGrid.WALLS.TOP;
			}
			else
			{
				excluded_index = (int)BoundaryGrid.WALLS.BOTTOM;
			}
		}
		else if (axis == Vector3.Axis.Z)
		{
			if (!negative)
			{
				excluded_index = (int)BoundaryGrid.WALLS.EAST;
			}
			else
			{
				excluded_index = (int)BoundaryGrid.WALLS.WEST;
			}
		}

		Godot.Collections.Array<Rid> remainingRIDs = [];

		for (int i = 0; i < m_wall_rids.Length; i++)
		{
			if (i != excluded_index)
			{
				remainingRIDs.Add(m_wall_rids[i]);
			}
		}

		return remainingRIDs;
	}

	private Vector3 FindFocusPoint(Godot.Collections.Array<Rid> excluded_walls)
	{
		// Half the visible rect is the screen center, e.g. (960, 540) for a 1920x1080 viewport.
		Vector2 center = m_camera.GetViewport().GetVisibleRect().Size / 2;
		var hit = m_camera.RaycastFromCamera(center, true, false, 0, excluded_walls, Camera3D.FAR_DISTANCE);

		// A hit is a dictionary whose position entry is the struck point; an empty one means
		// nothing was hit within FAR_DISTANCE.
		if (hit.Count > 0)
		{
			return hit["position"].As<Vector3>();
		}

		// Second choice when the ray hits nothing: the grid's Center, if the camera reports it on
		// screen.
		if (m_camera.m_center_is_visible)
		{
			return m_center.Position;
		}

		Vector3 ray_origin = m_camera.ProjectRayOrigin(center);
		Vector3 ray_normal = m_camera.ProjectRayNormal(center);
		// Last fallback: a point along the center ray, as far from the ray origin as Center's
		// global position is.
		return ray_origin + (ray_normal * ray_origin.DistanceTo(m_center.GlobalPosition));
	}

	private int ClosestCameraAngle(Vector3 newOrigin, List<Quaternion> list)
	{
		// Linear search seeded with index 0. The strict comparison keeps the earlier index on a
		// tie.
		float diff = RotationalDifference(m_camera.Transform.Basis, list[0]);
		int bestIdx = 0;

		for (int i = 1; i < list.Count; i++)
		{
			var newDiff = RotationalDifference(m_camera.Transform.Basis, list[i]);
			if (newDiff < diff)
			{
				diff = newDiff;
				bestIdx = i;
			}
		}
		
		return bestIdx;
	}

	float RotationalDifference(Basis basis, Quaternion angle)
	{
		Basis otherBasis = new(angle);

		// Sums the angle between each pair of matching basis axes. A 90° turn about Z moves X and
		// Y by π/2, giving π/2 + 1.5·π/2 ≈ 3.93. A 90° turn about Y moves X and Z, giving π ≈
		// 3.14, so candidates that keep the up axis win.
		float x = Mathf.Abs(basis.X.AngleTo(otherBasis.X));
		float y = Mathf.Abs(basis.Y.AngleTo(otherBasis.Y)) * VERTICAL_BIAS;
		float z = Mathf.Abs(basis.Z.AngleTo(otherBasis.Z));

		return x + y + z;
	}

	public void ToggleXHighlight()
	{
		// Node paths are resolved on every hover rather than cached in _Ready.
		ToggleHighlightHelper(GetNode<Node3D>("Axes/X"), GetNode<Node3D>("Highlights/X"));
	}

	public void ToggleYHighlight()
	{
		ToggleHighlightHelper(GetNode<Node3D>("Axes/Y"), GetNode<Node3D>("Highlights/Y"));
	}

	public void ToggleZHighlight()
	{
		ToggleHighlightHelper(GetNode<Node3D>("Axes/Z"), GetNode<Node3D>("Highlights/Z"));
	}

	public void ToggleNegativeXHighlight()
	{
		ToggleHighlightHelper(GetNode<Node3D>("Axes/-X"), GetNode<Node3D>("Highlights/-X"));
	}

	public void ToggleNegativeYHighlight()
	{
		ToggleHighlightHelper(GetNode<Node3D>("Axes/-Y"), GetNode<Node3D>("Highlights/-Y"));
	}

	public void ToggleNegativeZHighlight()
	{
		ToggleHighlightHelper(GetNode<Node3D>("Axes/-Z"), GetNode<Node3D>("Highlights/-Z"));
	}

	public void SnapToX(Node camera, InputEvent input_event, Vector3 position, Vector3 normal, int shape_idx)
	{
		// The handle named X snaps along Vector3.Axis.Z, Y along X and Z along Y. The negative
		// handles keep the same pairing with is_negative set, and each also selects which wall
		// ExcludedWalls drops.
		SnapToHelper(input_event, Vector3.Axis.Z, false, X_AXIS_ANGLES);
	}

	public void SnapToY(Node camera, InputEvent input_event, Vector3 position, Vector3 normal, int shape_idx)
	{
		SnapToHelper(input_event, Vector3.Axis.X, false, Y_AXIS_ANGLES);
	}

	public void SnapToZ(Node camera, InputEvent input_event, Vector3 position, Vector3 normal, int shape_idx)
	{
		SnapToHelper(input_event, Vector3.Axis.Y, false, Z_AXIS_ANGLES);
	}

	public void SnapToNegativeX(Node camera, InputEvent input_event, Vector3 position, Vector3 normal, int shape_idx)
	{
		SnapToHelper(input_event, Vector3.Axis.Z, true, NEGATIVE_X_AXIS_ANGLES);
	}

	public void SnapToNegativeY(Node camera, InputEvent input_event, Vector3 position, Vector3 normal, int shape_idx)
	{
		SnapToHelper(input_event, Vector3.Axis.X, true, NEGATIVE_Y_AXIS_ANGLES);
	}

	public void SnapToNegativeZ(Node camera, InputEvent input_event, Vector3 position, Vector3 normal, int shape_idx)
	{
		SnapToHelper(input_event, Vector3.Axis.Y, true, NEGATIVE_Z_AXIS_ANGLES);
	}
}
