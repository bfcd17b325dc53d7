/*
 * A Device node can't be built here, so gyroscope and orientation items are decoded and their
 * values checked the way SensorData handles them. Gyroscope values are scaled to degrees, stored
 * in radians in a SensorStats, and printed rounded to two places. Orientation quaternions are read
 * as fixed point with 2^30 as one and reordered into scene axes, negated for the ENU case and
 * normalised when flagged as not normalised.
 */
using System;
using Godot;
using Xunit;

// SensorData hands each reading to a Device node, which can't be made here, so the readings are
// decoded and stored in a SensorStats the way SensorData does it.
public class SensorTests
{
    [Fact]
    public void AGyroscopeReadingIsStoredInRadiansAndShownRounded()
    {
        // With scale 180 and the expected output, int.MaxValue maps to about 180 degrees, π ≈
        // 3.14, and -int.MaxValue/2 maps to about -π/2 ≈ -1.57.
        byte[] data = CdpBytes.Join(0x33u, 1000UL, int.MaxValue, -int.MaxValue / 2, 0, (ushort)180);
        CdpDataItem item = CdpBytes.Item(314, data, CdpDataGyroscope.SizeIsValid);
        var gyroscope_data = new CdpDataGyroscope(item.GetData(), item.GetItemType());
        Assert.Equal(0x33u, gyroscope_data.mSerialNumber);

        // SensorData: value * scale / GYROSCOPE__SCALE_MAX degrees, stored in radians.
        double ToRadians(int value) => value * ((double)gyroscope_data.mScale / CdpDataGyroscope.GYROSCOPE__SCALE_MAX) * Math.PI / 180.0;
        var stats = new SensorStats();
        stats.UpdateGyroscopeData(ToRadians(gyroscope_data.mX), ToRadians(gyroscope_data.mY), ToRadians(gyroscope_data.mZ));
        stats.UpdateTemperatureData(21.5f);

        // Only the temperature and the gyroscope reading are checked.
        stats.GetStats(out _, out float temperature, out _, out Gyroscope gyroscope, out _, out _);

        Assert.Equal(21.5f, temperature);
        // Gyroscope.ToString rounds each axis to two decimal places, and zero prints as "0".
        Assert.Equal("(3.14, -1.57, 0)", gyroscope.ToString());
    }

    [Fact]
    public void AnOrientationItemIsTurnedIntoSceneAxes()
    {
        // Fixed point with 2^30 as one, so 0.1 becomes round(0.1 × 1073741824).
        int Fixed(double value) => (int)Math.Round(value * (1 << 30));
        byte[] data = CdpBytes.Join(0x44u, 1000UL, Fixed(0.1), Fixed(0.2), Fixed(0.3), Fixed(0.4),
            CdpDataQuaternion.QUATERNION__PHASE_BASED, (ushort)100);
        CdpDataItem item = CdpBytes.Item(376, data, CdpDataQuaternion.SizeIsValid);

        var quaternion = new CdpDataQuaternion(item.GetData(), item.GetItemType());

        Assert.Equal(0x44u, quaternion.mSerialNumber);
        // The wire (x, y, z, w) = (0.1, 0.2, 0.3, 0.4) becomes (0.2, 0.3, 0.1, 0.4). This is the
        // axis order used for positions, with w unchanged.
        Assert.True(new Quaternion(0.2f, 0.3f, 0.1f, 0.4f).IsEqualApprox(quaternion.GetConvertedQuaternionData(false)));
        // The ENU conversion that UpdateOrientation uses when the sender reports itself.
        Assert.True(new Quaternion(-0.2f, -0.3f, -0.1f, 0.4f).IsEqualApprox(quaternion.GetConvertedQuaternionData(true)));
    }

    [Fact]
    public void ANonNormalizedOrientationIsNormalized()
    {
        int one = 1 << 30;
        // Each component is 1, so the quaternion has length 2 and normalising halves every
        // component to 0.5.
        byte[] data = CdpBytes.Join(0x44u, 1000UL, one, one, one, one, CdpDataQuaternion.QUATERNION__NON_NORMALIZED, (ushort)100);

        // The item is built straight from the data with TYPE_V3, without going through the size
        // check.
        Quaternion converted = new CdpDataQuaternion(data, CdpDataQuaternion.TYPE_V3).GetConvertedQuaternionData(true);

        // The ENU conversion negates x, y and z of the normalised (0.5, 0.5, 0.5, 0.5).
        Assert.True(new Quaternion(-0.5f, -0.5f, -0.5f, 0.5f).IsEqualApprox(converted), converted.ToString());
    }
}
