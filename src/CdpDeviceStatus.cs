using BitConverter = System.BitConverter;

/// <summary>
/// A status report whose layout depends on the item type. V1 has no serial number, V2 adds one at
/// the front, and V3 also adds three 16-bit counters after the processor byte.
/// </summary>
public class CdpDeviceStatus
{
    //
    // Enums and Constants
    //

    // There are three different versions of the Device Status. These are mapped
    // from the three different types.
    private enum DeviceStatusVersion
    {
        /// <summary>
        /// V1 is 0, so an instance whose type never matched is treated as V1.
        /// </summary>
        V1 = 0,
        V2,
        V3
    };

    // Only V1 and V2 have string names that may be used to query them. Once
    // the name has been mapped to a type the remainder of the code need only
    // deal with types and can ignore names.
    public const ushort TYPE_V1 = 0x128;
    public const ushort TYPE_V2 = 0x138;
    // The V3 device status packet supports enhanced memory monitoring.
    public const ushort TYPE_V3 = 0x80D4;

    // The following are standard values for the device status attributes.
    public static float DEVICE_STATUS__MEMORY_UNKNOWN = 4.2949673e+9f;
    /// <summary>
    /// 0xFFFF is 65535, the largest value mTimeRemaining can hold. 0xFF is 255, the largest for the
    /// byte fields.
    /// </summary>
    public static float DEVICE_STATUS__TIME_UNKNOWN = (float)0xFFFF;
    public static float DEVICE_STATUS__PROCESSOR_UNKNOWN = (float)0xFF;
    public static float DEVICE_STATUS__BATTERY_UNKNOWN = (float)0xFF;
    public static float DEVICE_STATUS__TEMPERATURE_UNKNOWN = (float)0xFF;

    //
    // Member Data Variables
    //
    // The following variables are the elements that compose the Device Status
    // CDP packet

    // mSerialNumber is the serial number of the device
    public uint mSerialNumber;
    // mMemory is the percentage of memory used
    public uint mMemory;
    // mFlags is the status flags. Flags may be added in the future and since
    // there are many flags online 16 at a time it is more compact and
    // efficient to stored them all as one unsigned 32 bit integer
    public uint mFlags;
    // mTimeRemaining is the estimated time remaining if the device is on a
    // battery power source
    public ushort mTimeRemaining;
    // mBattery is the percent of power remaining if the device is on a battery
    // power source
    public byte mBattery;
    // mTemperature is the temperature in degrees Celsius
    public byte mTemperature;
    // This is the processor utilization reported as a percentage from 0 to 100
    public byte mProcessor;
    // These fields are available in version 3 and later
    public ushort mMissedPhasedPackets;
    public ushort mMissedRecoveryPackets;
    public ushort mMaxWideningFactorUsed;
    // mErrorLED is the flashing pattern the error_led parameter is currently
    // set to; different from mFlags because mFlags indicates errors but not
    // what physical condition is signalling it
    public byte[] mErrorLED;

    //
    // Private Member Data Variables
    //

    // This contains the version enum that identifies the class instance
    private DeviceStatusVersion mVersion;

    // SIZE is the sum of the sizes in bytes of the member variables above.
    private const ushort SIZE_V1 = 13;
    /// <summary>
    /// 13 is memory 4, flags 4 and time remaining 2, plus one byte each for battery, temperature
    /// and processor.
    /// </summary>
    private const ushort SIZE_V2 = SIZE_V1 + 4;	// Serial number is added to V2
    /// <summary>
    /// 6 is the three 16-bit counters, so V3 is 13 + 4 + 6 = 23 bytes.
    /// </summary>
    private const ushort SIZE_V3 = SIZE_V2 + 6;	// Only adds missed phases packets and max widening to V3

	// Constructor
	public CdpDeviceStatus(byte[] itemData, ushort versionType)
	{
		// The version must be set before parsing, since it decides every field offset.
		SetVersionType(versionType);
		ReplaceWithBufferContents(itemData);
	}

	// The default constructor
	public CdpDeviceStatus()
	{
		mSerialNumber = 0;
		mMemory = 0;
		mFlags = 0;
		mTimeRemaining = 0;
		mBattery = 0;
		mTemperature = 0;
        mProcessor = 0;
        mMissedPhasedPackets = 0;
        mMissedRecoveryPackets = 0;
        // mVersion stays at its default, V1, and mErrorLED stays null.
        mMaxWideningFactorUsed = 0;
    }

	// This function replaces the data item with the data in the buffer.
	// This is used by for the constructor by converting the data in the buffer
	// to CDP data.
	public void ReplaceWithBufferContents(byte[] itemData)
	{
        var index = 0;
		// For V1 the fields start at offset 0. For V2 and V3 they start at offset 4, after the
		// serial number.
		if (IsVersion2() || IsVersion3())
		{
			// The serial number parameter
			mSerialNumber = BitConverter.ToUInt32(itemData, index);
			// Increment the index to skip this parameter
			index += 4;
		}
		// The memory parameter is the percent of free memory available
		mMemory = BitConverter.ToUInt32(itemData, index);
		index += 4;
		// This is a bit mask of the status flags
		mFlags = BitConverter.ToUInt32(itemData, index);
		index += 4;
		// This is the estimated time remaining if the device is running on
		// batteries
		mTimeRemaining = BitConverter.ToUInt16(itemData, index);
		index += 2;
		// This is the estimated battery level if the device is running on
		// batteries
		mBattery = itemData[index];
		index++;
		// This is the measured temperature at the device
		mTemperature = itemData[index];
		index++;
        // This is the estimated processor utilization
        mProcessor = itemData[index];
        index++;
        if (IsVersion3())
        {
            // missed phases packets
            mMissedPhasedPackets = BitConverter.ToUInt16(itemData, index);
            index += 2;
            // missed recovery packets
            mMissedRecoveryPackets = BitConverter.ToUInt16(itemData, index);
            index += 2;
            // max widening factor used
            mMaxWideningFactorUsed = BitConverter.ToUInt16(itemData, index);
            index += 2;
        }
        // If there are more bytes in the buffer store them in the error LED
        if (index != itemData.Length)
		{
			var errorLEDLength = itemData.Length - index;
			mErrorLED = new byte[errorLEDLength];
			System.Buffer.BlockCopy(itemData, index, mErrorLED, 0, errorLEDLength);
		}
	}


	//
	// Private Member Function Implementations
	//

	// This function sets the version type to the appropriate value
	private void SetVersionType(ushort versionType)
	{
		// A type other than these three leaves mVersion unchanged.
		if (versionType == TYPE_V1)
		{
			mVersion = DeviceStatusVersion.V1;
		}
		else if (versionType == TYPE_V2)
		{
			mVersion = DeviceStatusVersion.V2;
		}
        else if(versionType == TYPE_V3)
        {
            mVersion = DeviceStatusVersion.V3;
        }
	}

    // This function checks whether the version type is V1
    // Returns true if the version type is V1
    public bool IsVersion1()
    {
        return mVersion == DeviceStatusVersion.V1;
    }

    // This function checks whether the version type is V2
    // NOTE: "not V1" does not work because V2 and V3 are different versions
    // Returns true if the version type is V2
    public bool IsVersion2()
    {
        return mVersion == DeviceStatusVersion.V2;
    }

    // This function checks whether the version type is V3
    public bool IsVersion3()
    {
        return mVersion == DeviceStatusVersion.V3;
    }

    /// <summary>
    /// Checks whether the data size is valid for this item.
    /// </summary>
    // The versionType helps determine which SIZE is correct, since TYPE_V1, _V2,
    // and _V3 are different lengths
    public static bool SizeIsValid(ushort dataSize, ushort versionType)
	{
		// Each version needs its exact size, and any other type is never valid.
		if (versionType == TYPE_V1)
		{
			return (dataSize == SIZE_V1);
		}
		else if (versionType == TYPE_V2)
		{
			return (dataSize == SIZE_V2);
		}
		else if (versionType == TYPE_V3)
		{
			return (dataSize == SIZE_V3);
		}
		else	// Not V1, V2 or V3
		{
			return false;
		}
	}
};
