using System;

/// <summary>
/// A gyroscope reading holding only its three components.
/// </summary>
public class Gyroscope {
	public double x;
	public double y;
	public double z;

	public Gyroscope(double x, double y, double z) {
		this.x = x;
		this.y = y;
		this.z = z;
	}

	/// <summary>
	/// The decimal cast throws OverflowException for NaN, infinity or magnitudes beyond decimal
	/// range.
	/// </summary>
	public override string ToString() {
		return "(" + Math.Round((decimal)x, 2) + ", "
			   + Math.Round((decimal)y, 2) + ", "
			   + Math.Round((decimal)z, 2) + ")";
	}
}
