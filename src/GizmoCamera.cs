/*
 * Each frame, this camera copies the main camera's rotation and sits at the main camera's global Z
 * basis vector.
 */
using Godot;

public partial class GizmoCamera : Godot.Camera3D
{
	Camera3D m_main_camera;
	VisibleOnScreenNotifier3D m_center;

	public override void _Process(double delta)
	{
		Position = m_main_camera.GlobalTransform.Basis.Z;
		Rotation = m_main_camera.Rotation;
	}

	public override void _Ready()
	{
		// _Process reads this camera, so it must be found here first.
		m_main_camera = GetNode<Camera3D>("../../../../Environment/Camera3D");
	}
}
