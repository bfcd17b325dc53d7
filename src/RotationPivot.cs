/*
 * Moves this static body to a given world-space position.
 */
using Godot;

public partial class RotationPivot : Godot.StaticBody3D
{
    public void SetPosition(Vector3 position)
    {
        GlobalPosition = position;
    }
}
