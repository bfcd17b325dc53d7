/*
 * Holds a double-precision quaternion as four public components and formats them to two decimals.
 */
using System;

public class DQuaternion {
	public double x;
	public double y;
	public double z;
	public double w;

	public DQuaternion(double x, double y, double z, double w) {
		this.x = x;
		this.y = y;
		this.z = z;
		this.w = w;
	}

	public override string ToString() {
		// Casting to decimal throws OverflowException for NaN, infinity or very large values.
		// Math.Round on a decimal rounds a tie to the even digit, so 0.125 prints as 0.12.
		return "(" + Math.Round((decimal)x, 2) + ", "
			   + Math.Round((decimal)y, 2) + ", "
			   + Math.Round((decimal)z, 2) + ", "
			   + Math.Round((decimal)w, 2) + ")";
	}
}
