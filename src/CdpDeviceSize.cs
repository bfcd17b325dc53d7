using BitConverter = System.BitConverter;
using Godot;

/// <summary>
/// The payload is exactly 16 bytes: a 4-byte serial number and three 4-byte floats for the X, Y and
/// Z scale.
/// </summary>
public class CdpDeviceSize
{
	//
	// Static Constants
	//

	// Each CDP data element is given a "type", a value unique to that element.
	// The type value lets a packet handler identify the type value and handle
	// accordingly.
	public const int TYPE = 0x000080C2;

	//
	// Member Data Variables
	//
	// The following variables are the elements that compose the device size
	// CDP packet
	// mSerialNumber is the serial number of the device.
	public uint mSerialNumber;
	// mScaleX is the x value of the devices scale.
	public float mScaleX;
	// mScaleY is the y value of the devices scale.
	public float mScaleY;
	// mScaleZ is the z value of the devices scale.
	public float mScaleZ;

	// SIZE is the sum of the sizes in bytes of the member variables above.
	private const ushort SIZE = 16;

	// Constructor
	public CdpDeviceSize(byte[] itemData)
	{
		ReplaceWithBufferContents(itemData);
	}

	// The default constructor
	public CdpDeviceSize()
	{
		mSerialNumber = 0;
		// With no data, the scale is 1 on each axis.
		mScaleX = mScaleY = mScaleZ = 1.0f;
	}

	// This function replaces the data item with the data in the buffer.
	// This is used by for the constructor by converting the data in the buffer
	// to CDP data.
	public void ReplaceWithBufferContents(byte[] itemData)
	{
		// The serial number parameter
		mSerialNumber = BitConverter.ToUInt32(itemData, 0);
		// These are the scaling factors
		mScaleX = BitConverter.ToSingle(itemData, 4);
		mScaleY = BitConverter.ToSingle(itemData, 8);
		mScaleZ = BitConverter.ToSingle(itemData, 12);
	}

	/// <summary>
	/// Checks whether the data size is valid for this item.
	/// </summary>
	// The versionType is not used but is required.
	public static bool SizeIsValid(ushort dataSize, ushort versionType)
	{
		return dataSize == SIZE;
	}

    public Vector3 GetVector()
    {
        // Y and Z are swapped here: mScaleZ becomes the vector's Y and mScaleY its Z.
        return new Vector3(mScaleX, mScaleZ, mScaleY);
    }
};
