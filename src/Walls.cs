using Godot;

public partial class Walls : Node3D
{
    const int TOTAL_NUM_WALLS = 6;
    public Wall[] m_walls = new Wall[TOTAL_NUM_WALLS];

    public override void _Ready()
    {
        // Each BoundaryGrid.WALLS value used as an index must be 0 to 5, or this assignment throws.
        m_walls[(int)BoundaryGrid.WALLS.WEST] = (Wall)GetNode("West");
        m_walls[(int)BoundaryGrid.WALLS.EAST] = (Wall)GetNode("East");
        m_walls[(int)BoundaryGrid.WALLS.SOUTH] = (Wall)GetNode("South");
        m_walls[(int)BoundaryGrid.WALLS.NORTH] = (Wall)GetNode("North");
        m_walls[(int)BoundaryGrid.WALLS.BOTTOM] = (Wall)GetNode("Bottom");
        m_walls[(int)BoundaryGrid.WALLS.TOP] = (Wall)GetNode("Top");
    }
}
