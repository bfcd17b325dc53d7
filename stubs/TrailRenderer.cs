// Stand-in for the third-party TrailRenderer/LineRenderer addon, which no package registry serves.
// It holds only the settings Tag.cs gives a tag's trail; it draws nothing.
using Godot;

public partial class LineRenderer : Node3D
{
	public enum Alignment { View }

	public enum TextureMode { PerSegment }

	public Alignment LineAlignment { get; set; } = Alignment.View;

	public TextureMode TextureSamplingMode { get; set; } = TextureMode.PerSegment;

	public Curve Curve { get; set; }

	public Material material { get; set; }
}

public partial class TrailRenderer : LineRenderer
{
	public float Lifetime { get; set; }

	public float MinVertexDistance { get; set; }

	public bool Emitting { get; set; }
}
