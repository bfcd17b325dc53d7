/*
 * Turns incoming CDP sensor data items into physical values and stores them on the Device
 * registered under the matching key. Each public Process method decodes one item type and picks
 * the key, from the sender serial or, for version 2 and 3 items, from the serial the item carries.
 * It then scales the raw integers and hands them to a private Update method, which writes to the
 * device's sensor only if the key is registered. Each Update method holds the mutex for its own
 * sensor type, so different sensor types never wait on one another.
 */
using System;
using System.Collections.Generic;
using Godot;


public class SensorData
{
    /// <summary>
    /// Devices keyed by the value from SerialNumber.GenerateDictionaryKey; items whose key has no
    /// entry are silently dropped.
    /// </summary>
    private Dictionary<ulong, Device> mNodes;
    /// <summary>
    /// One mutex per sensor type, looked up by the exact names used in the Update methods; a
    /// misspelled name throws KeyNotFoundException.
    /// </summary>
    private Dictionary<string, System.Threading.Mutex> mMutexs;

    /// <summary>
    /// Full-scale raw count used to scale the Mpu gyroscope, Mpu accelerometer and Mpu magnetometer
    /// readings.
    /// </summary>
    private const int GYRO_AND_MAG_MAX_SCALE = 32767;
    private const float GYRO_AND_MAG_MAX_SCALE_FLOAT = 32767.0f;

    // Serial number for when x, y, and z values from device should be swapped.
    private const UInt32 SERIAL_NUMBER_ENU_TO_XYZ = 0xFFFFFFFF;


    public SensorData()
    {
        mNodes = new Dictionary<ulong, Device>();
        // Protect each sensor by a seperate mutex to allow for finer grain locking
        mMutexs = new Dictionary<string, System.Threading.Mutex>
        {
          { "Pressure", new System.Threading.Mutex() },
          { "Temperature", new System.Threading.Mutex() },
          { "Gyroscope", new System.Threading.Mutex() },
          { "Accelerometer", new System.Threading.Mutex() },
          { "Magnetometer", new System.Threading.Mutex() },
          { "Quaternion", new System.Threading.Mutex() },
        };
    }

    /// <summary>
    /// Registering a key that already exists replaces the earlier device.
    /// </summary>
    public void AddNode(ulong key, Device nodeToAdd)
    {
        mNodes[key] = nodeToAdd;
    }

    /// <summary>
    /// The Lps path has no scale field, so conversion uses ConvertToMillibar's fixed divisor.
    /// </summary>
    public void ProcessPressureLpsData(uint serialNumber, uint sequence, CdpDataItem dataItem)
    {
        CdpDataPressureLps pressureData = new CdpDataPressureLps(dataItem.GetData());
        ulong dictionaryKey = SerialNumber.GenerateDictionaryKey(serialNumber, 0);
        UpdatePressure(ConvertToMillibar(pressureData), dictionaryKey);
    }

    /// <summary>
    /// Version 2 items name the device they describe, so their own serial overrides the sender
    /// serial when building the key.
    /// </summary>
    public void ProcessPressureData(uint serialNumber, uint sequence, CdpDataItem dataItem)
    {
        CdpDataPressure pressureData = new CdpDataPressure(dataItem.GetData(), dataItem.GetItemType());

        ulong dictionaryKey = SerialNumber.GenerateDictionaryKey(serialNumber, 0);
        if (pressureData.IsVersion2())
        {
            dictionaryKey = SerialNumber.GenerateDictionaryKey(pressureData.mSerialNumber, 0);
        }

        UpdatePressure(
            (float)ConvertWithScale(
                pressureData.mPressure, pressureData.mScale, CdpDataPressure.PRESSURE__SCALE_MAX
            ),
            dictionaryKey
        );
    }

    /// <summary>
    /// Takes a value already converted by the caller.
    /// </summary>
    private void UpdatePressure(float pressure, ulong key)
    {
        mMutexs["Pressure"].WaitOne();
        if (mNodes.TryGetValue(key, out Device nodeToUpdate))
        {
            nodeToUpdate.Sensor.UpdatePressureData(pressure);
        }
        mMutexs["Pressure"].ReleaseMutex();
    }

    /// <summary>
    /// The Lps path converts through ConvertToCelsius's fixed offset and divisor rather than a
    /// transmitted scale.
    /// </summary>
    public void ProcessTemperatureLpsData(uint serialNumber, uint sequence, CdpDataItem dataItem)
    {
        CdpDataTemperatureLps temperatureData = new CdpDataTemperatureLps(dataItem.GetData());
        ulong dictionaryKey = SerialNumber.GenerateDictionaryKey(serialNumber, 0);
        UpdateTemperature(ConvertToCelsius(temperatureData), dictionaryKey);
    }

    public void ProcessTemperatureData(uint serialNumber, uint sequence, CdpDataItem dataItem)
    {
        CdpDataTemperature temperatureData = new CdpDataTemperature(dataItem.GetData(), dataItem.GetItemType());

        ulong dictionaryKey = SerialNumber.GenerateDictionaryKey(serialNumber, 0);
        if (temperatureData.IsVersion2())
        {
            dictionaryKey = SerialNumber.GenerateDictionaryKey(temperatureData.mSerialNumber, 0);
        }

        UpdateTemperature(
            (float)ConvertWithScale(
            temperatureData.mTemperature, temperatureData.mScale, CdpDataTemperature.TEMPERATURE__SCALE_MAX
            ),
            dictionaryKey
        );
    }

    private void UpdateTemperature(float temperature, ulong key)
    {
        mMutexs["Temperature"].WaitOne();
        if (mNodes.TryGetValue(key, out Device nodeToUpdate))
        {
            nodeToUpdate.Sensor.UpdateTemperatureData(temperature);
        }
        mMutexs["Temperature"].ReleaseMutex();
    }

    /// <summary>
    /// Mpu items are keyed only by the sender serial and scaled by their full-scale field against
    /// 32767.
    /// </summary>
    public void ProcessGyroscopeMpuData(uint serialNumber, uint sequence, CdpDataItem dataItem)
    {
        CdpDataGyroscopeMpu gyroscopeData = new CdpDataGyroscopeMpu(dataItem.GetData(), dataItem.GetItemType());

        ulong dictionaryKey = SerialNumber.GenerateDictionaryKey(serialNumber, 0);

        // With mFullscale 2000 and a raw value of 16384, x is 16384 * 2000 / 32767, about 1000.03.
        var x = ConvertWithScale(gyroscopeData.mX, gyroscopeData.mFullscale, GYRO_AND_MAG_MAX_SCALE);
        var y = ConvertWithScale(gyroscopeData.mY, gyroscopeData.mFullscale, GYRO_AND_MAG_MAX_SCALE);
        var z = ConvertWithScale(gyroscopeData.mZ, gyroscopeData.mFullscale, GYRO_AND_MAG_MAX_SCALE);
        UpdateGyroscope(x, y, z, dictionaryKey);
    }

    /// <summary>
    /// Versions 2 and 3 carry their own serial; the scale maximum comes from CdpDataGyroscope
    /// rather than the local constant.
    /// </summary>
    public void ProcessGyroscopeData(uint serialNumber, uint sequence, CdpDataItem dataItem)
    {
        CdpDataGyroscope gyroscopeData = new CdpDataGyroscope(dataItem.GetData(), dataItem.GetItemType());

        ulong dictionaryKey = SerialNumber.GenerateDictionaryKey(serialNumber, 0);
        if (gyroscopeData.IsVersion2() || gyroscopeData.IsVersion3())
        {
            dictionaryKey = SerialNumber.GenerateDictionaryKey(gyroscopeData.mSerialNumber, 0);
        }

        var x = ConvertWithScale(
                    gyroscopeData.mX, gyroscopeData.mScale, CdpDataGyroscope.GYROSCOPE__SCALE_MAX
                );
        var y = ConvertWithScale(
                    gyroscopeData.mY, gyroscopeData.mScale, CdpDataGyroscope.GYROSCOPE__SCALE_MAX
                );
        var z = ConvertWithScale(
                    gyroscopeData.mZ, gyroscopeData.mScale, CdpDataGyroscope.GYROSCOPE__SCALE_MAX
                );
        UpdateGyroscope(x, y, z, dictionaryKey);
    }

    /// <summary>
    /// Values arrive in degrees and are converted to radians only here, so both gyroscope paths
    /// store radians.
    /// </summary>
    private void UpdateGyroscope(double x, double y, double z, ulong key)
    {
        mMutexs["Gyroscope"].WaitOne();
        if (mNodes.TryGetValue(key, out Device nodeToUpdate))
        {
            // Taking the earlier example, 1000.03 degrees per axis becomes about 17.45 radians.
            nodeToUpdate.Sensor.UpdateGyroscopeData(ConvertToRadians(x), ConvertToRadians(y), ConvertToRadians(z));
        }
        mMutexs["Gyroscope"].ReleaseMutex();
    }

    /// <summary>
    /// Mpu magnetometer data has no scale field and is converted with a fixed factor in
    /// ConvertRawValueToMicroteslas.
    /// </summary>
    public void ProcessMagnetometerMpuData(uint serialNumber, uint sequence, CdpDataItem dataItem)
    {
        CdpDataMagnetometerMpu magnetometerData = new CdpDataMagnetometerMpu(dataItem.GetData());
        ulong dictionaryKey = SerialNumber.GenerateDictionaryKey(serialNumber, 0);
        var convertedData = ConvertRawValueToMicroteslas(magnetometerData);
        UpdateMagnetometer(convertedData.X, convertedData.Y, convertedData.Z, dictionaryKey);
    }

    /// <summary>
    /// Key selection matches the gyroscope path: versions 2 and 3 use the item's own serial.
    /// </summary>
    public void ProcessMagnetometerData(uint serialNumber, uint sequence, CdpDataItem dataItem)
    {
        CdpDataMagnetometer magnetometerData = new CdpDataMagnetometer(dataItem.GetData(), dataItem.GetItemType());

        ulong dictionaryKey = SerialNumber.GenerateDictionaryKey(serialNumber, 0);
        if (magnetometerData.IsVersion2() || magnetometerData.IsVersion3())
        {
            dictionaryKey = SerialNumber.GenerateDictionaryKey(magnetometerData.mSerialNumber, 0);
        }

        // Scaled values are narrowed to float because the magnetometer is stored as a float
        // vector.
        float x = (float)ConvertWithScale(magnetometerData.mX,
                                       magnetometerData.mScale, CdpDataMagnetometer.MAGNETOMETER__SCALE_MAX
                                     );
        float y = (float)ConvertWithScale(magnetometerData.mY,
                                       magnetometerData.mScale, CdpDataMagnetometer.MAGNETOMETER__SCALE_MAX
                                     );
        float z = (float)ConvertWithScale(magnetometerData.mZ,
                                       magnetometerData.mScale, CdpDataMagnetometer.MAGNETOMETER__SCALE_MAX
                                     );

        UpdateMagnetometer(x, y, z, dictionaryKey);
    }

    /// <summary>
    /// Unlike the gyroscope, no unit conversion happens here; callers pass final values.
    /// </summary>
    private void UpdateMagnetometer(float x, float y, float z, ulong key)
    {
        mMutexs["Magnetometer"].WaitOne();
        if (mNodes.TryGetValue(key, out Device nodeToUpdate))
        {
            nodeToUpdate.Sensor.UpdateMagnetometerData(x, y, z);
        }
        mMutexs["Magnetometer"].ReleaseMutex();
    }

    /// <summary>
    /// Mpu accelerometer items are scaled the same way as Mpu gyroscope items, with mFullscale
    /// against 32767.
    /// </summary>
    public void ProcessAccelerometerMpuData(uint serialNumber, uint sequence, CdpDataItem dataItem)
    {
        CdpDataAccelerometerMpu accelerometerData = new CdpDataAccelerometerMpu(dataItem.GetData(), dataItem.GetItemType());

        ulong dictionaryKey = SerialNumber.GenerateDictionaryKey(serialNumber, 0);

        // A raw value of -8192 with mFullscale 4 gives -8192 * 4 / 32767, about -1.0.
        var x = ConvertWithScale(accelerometerData.mX, accelerometerData.mFullscale, GYRO_AND_MAG_MAX_SCALE);
        var y = ConvertWithScale(accelerometerData.mY, accelerometerData.mFullscale, GYRO_AND_MAG_MAX_SCALE);
        var z = ConvertWithScale(accelerometerData.mZ, accelerometerData.mFullscale, GYRO_AND_MAG_MAX_SCALE);
        UpdateAccelerometer(x, y, z, dictionaryKey);
    }

    /// <summary>
    /// Scaled values stay double until SensorStats narrows them to float.
    /// </summary>
    public void ProcessAccelerometerData(uint serialNumber, uint sequence, CdpDataItem dataItem)
    {
        CdpDataAccelerometer accelerometerData = new CdpDataAccelerometer(dataItem.GetData(), dataItem.GetItemType());

        ulong dictionaryKey = SerialNumber.GenerateDictionaryKey(serialNumber, 0);
        if (accelerometerData.IsVersion2() || accelerometerData.IsVersion3())
        {
            dictionaryKey = SerialNumber.GenerateDictionaryKey(accelerometerData.mSerialNumber, 0);
        }

        var x = ConvertWithScale(
                    accelerometerData.mX, accelerometerData.mScale, CdpDataAccelerometer.ACCELEROMETER__SCALE_MAX
                );
        var y = ConvertWithScale(
                    accelerometerData.mY, accelerometerData.mScale, CdpDataAccelerometer.ACCELEROMETER__SCALE_MAX
                );
        var z = ConvertWithScale(
                    accelerometerData.mZ, accelerometerData.mScale, CdpDataAccelerometer.ACCELEROMETER__SCALE_MAX
                );
        UpdateAccelerometer(x, y, z, dictionaryKey);
    }

    /// <summary>
    /// Accelerometer values are stored without any further unit conversion.
    /// </summary>
    private void UpdateAccelerometer(double x, double y, double z, ulong key)
    {
        mMutexs["Accelerometer"].WaitOne();
        if (mNodes.TryGetValue(key, out Device nodeToUpdate))
        {
            nodeToUpdate.Sensor.UpdateAccelerometerData(x, y, z);
        }
        mMutexs["Accelerometer"].ReleaseMutex();
    }

    /// <summary>
    /// The sender serial is the default key; versions 2 and 3 may redirect it.
    /// </summary>
    public void ProcessQuaternionData(uint serialNumber, uint sequence, CdpDataItem dataItem)
    {
        CdpDataQuaternion cdpQuat = new CdpDataQuaternion(dataItem.GetData(), dataItem.GetItemType());

        ulong dictionaryKey = SerialNumber.GenerateDictionaryKey(serialNumber, 0);
        // Version 1 items skip this block and always update the sender's own device.
        if (cdpQuat.IsVersion2() || cdpQuat.IsVersion3())
        {
            // A matching serial routes the item to the ENU-to-XYZ key, which UpdateQuaternion
            // recognises and handles without touching mNodes.
            if (serialNumber == cdpQuat.mSerialNumber)
            {
                // If the inertial data serial number is the same as the Quaternion data serial number
                // the quaternion should be swapped from an ENU to an XYZ conversion. The SERIAL_NUMBER_ENU_TO_XYZ
                // serial number will be used to identify this sensor and to update the conversion.
                dictionaryKey = SerialNumber.GenerateDictionaryKey(SERIAL_NUMBER_ENU_TO_XYZ, 0);
            }
            else
            {
                dictionaryKey = SerialNumber.GenerateDictionaryKey(cdpQuat.mSerialNumber, 0);
            }
        }

        UpdateQuaternion(cdpQuat, dictionaryKey);
    }

    /// <summary>
    /// Quaternions go to Device.NewQuaternionData rather than straight to the sensor statistics.
    /// </summary>
    private void UpdateQuaternion(CdpDataQuaternion cdpQuat, ulong key)
    {
        mMutexs["Quaternion"].WaitOne();
        // This comparison must rebuild the key exactly as ProcessQuaternionData did, or the
        // conversion item would be looked up as an ordinary device.
        if (key == SerialNumber.GenerateDictionaryKey(SERIAL_NUMBER_ENU_TO_XYZ, 0))
        {
            // Set needsed conversion from ENU to XYZ
            QuaternionUtils.SetEnuToXyz(cdpQuat.GetConvertedQuaternionData(true));
        }
        else if (mNodes.TryGetValue(key, out Device nodeToUpdate))
        {
            nodeToUpdate.NewQuaternionData(cdpQuat);
        }
        mMutexs["Quaternion"].ReleaseMutex();
    }

    /// <summary>
    /// A raw value of 32767 maps to 4800 and -16384 to about -2400.07; the same factor applies to
    /// each axis.
    /// </summary>
    private Godot.Vector3 ConvertRawValueToMicroteslas(CdpDataMagnetometerMpu magnetometer)
    {
        return new Godot.Vector3
        {
            X = magnetometer.mX * 4800.0f / GYRO_AND_MAG_MAX_SCALE_FLOAT,
            Y = magnetometer.mY * 4800.0f / GYRO_AND_MAG_MAX_SCALE_FLOAT,
            Z = magnetometer.mZ * 4800.0f / GYRO_AND_MAG_MAX_SCALE_FLOAT
        };
    }

    /// <summary>
    /// A raw value of -8880 gives 42.5 - 18.5 = 24.0.
    /// </summary>
    private float ConvertToCelsius(CdpDataTemperatureLps temperatureLps)
    {
        return (42.5f + temperatureLps.mTemperature / 480.0f);
    }

    /// <summary>
    /// The ratio is computed in double, so large 64-bit scale values do not overflow; a raw value
    /// of 0 always gives 0.
    /// </summary>
    private double ConvertWithScale(Int32 value, UInt64 scale, UInt64 maxInt)
    {
        return value * ((double)scale / (double)maxInt);
    }


    /// <summary>
    /// A raw value of 8192 gives 8192 / 4096 * 100 = 200.
    /// </summary>
    private float ConvertToMillibar(CdpDataPressureLps pressureLps)
    {
        return pressureLps.mPressure / 4096.0f * 100.0f;
    }


    /// <summary>
    /// For example, 180 degrees gives Math.PI.
    /// </summary>
    private double ConvertToRadians(double degrees)
    {
        return degrees * Math.PI / 180.0;
    }
}
