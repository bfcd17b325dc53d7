/*
 * Holds the latest pressure, temperature, accelerometer, gyroscope, magnetometer and quaternion
 * readings for one sensor. Each Update method overwrites one reading, and GetStats hands back all
 * of them in one call. Every field starts at zero until its first update.
 */
using Godot;

public class SensorStats
{
    private float mPressure;
    private float mTemperature;
    /// <summary>
    /// Godot.Vector3 is a struct, so updates change this field in place and GetStats returns a
    /// copy.
    /// </summary>
    private Vector3 mAccelerometer = new Vector3(0F, 0F, 0F);
    private Gyroscope mGyroscope = new Gyroscope(0.0, 0.0, 0.0);
    private Vector3 mMagnetometer = new Vector3(0F, 0F, 0F);
    /// <summary>
    /// Stores doubles, while UpdateQuaternionData reads them from a float Godot.Quaternion.
    /// </summary>
    private DQuaternion mQuaternion = new DQuaternion(0.0, 0.0, 0.0, 0.0);

    public void UpdatePressureData(float pressure)
    {
        this.mPressure = pressure;
    }

    public void UpdateTemperatureData(float temperature)
    {
        this.mTemperature = temperature;
    }

    /// <summary>
    /// The values are narrowed from double to float to fit Godot.Vector3.
    /// </summary>
    public void UpdateAccelerometerData(double x, double y, double z)
    {
        this.mAccelerometer.X = (float)x;
        this.mAccelerometer.Y = (float)y;
        this.mAccelerometer.Z = (float)z;
    }

    public void UpdateGyroscopeData(double x, double y, double z)
    {
        this.mGyroscope.x = x;
        this.mGyroscope.y = y;
        this.mGyroscope.z = z;
    }

    public void UpdateMagnetometerData(float x, float y, float z)
    {
        this.mMagnetometer.X = x;
        this.mMagnetometer.Y = y;
        this.mMagnetometer.Z = z;
    }

    /// <summary>
    /// Copies all four components at once, so w is set together with x, y and z.
    /// </summary>
    public void UpdateQuaternionData(Godot.Quaternion quat)
    {
        this.mQuaternion.x = quat.X;
        this.mQuaternion.y = quat.Y;
        this.mQuaternion.z = quat.Z;
        this.mQuaternion.w = quat.W;
    }

    /// <summary>
    /// Get sensor statistics.
    /// </summary>
    /// <param name="pressure">Pressure measured in Millibars</param>
    /// <param name="temperature">Temperature measured in Celsius</param>
    /// <param name="accelerometer">Accelerometer Vector X,Y,Z values</param>
    /// <param name="gyroscope">Gyroscope object <see cref="Gyroscope"/></param>
    /// <param name="magnetometer">Magnetometer Vector X,Y,Z values measured in Microteslas</param>
    /// <param name="quaternion">Quaternion X,Y,Z,W values.</param>
    public void GetStats(out float pressure, out float temperature, out Godot.Vector3 accelerometer,
                            out Gyroscope gyroscope, out Godot.Vector3 magnetometer, out DQuaternion quaternion
                        )
    {
        // Reads all six fields in sequence with no lock, returning whatever values the last update
        // left.
        pressure = mPressure;
        temperature = mTemperature;
        accelerometer = mAccelerometer;
        gyroscope = mGyroscope;
        magnetometer = mMagnetometer;
        quaternion = mQuaternion;
    }
}
