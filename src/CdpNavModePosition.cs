using BitConverter = System.BitConverter;

/// <summary>
/// The payload is exactly 16 bytes: a 4-byte serial number followed by the coordinates, which
/// leaves 12 bytes for them.
/// </summary>
public class CdpNavModePosition
{
    //
    // Member Data Variables
    //

    // The following variables are the elements that compose the Nav Mode
    // Position CDP packet

    // mSerialNumber is the serial number of the device
    public uint mSerialNumber;
    // mCoordinates is the most recent position solution
    public CdpDataCoordinates mCoordinates;

    //
    // Static Constants
    //

    // Each CDP data element is given a "type", a value unique to that element.
    // The type value lets a packet handler identify the type value and handle
    // accordingly.
    public const ushort TYPE = 0x00000120;

    // SIZE is the sum of the sizes in bytes of the member variables above.
    private const ushort SIZE = 16;

	// Constructor
	public CdpNavModePosition(byte[] itemData)
	{
		// Set the sizes and types
		mCoordinates = new CdpDataCoordinates();
		// mCoordinates must exist first, since ReplaceWithBufferContents writes into it rather
		// than replacing it.
		ReplaceWithBufferContents(itemData);
	}

	// The default constructor
	public CdpNavModePosition()
	{
		mSerialNumber = 0;
		mCoordinates = new CdpDataCoordinates();
	}

	// This function replaces the data item with the data in the buffer.
	// This is used by for the constructor by converting the data in the buffer
	// to CDP data.
	public void ReplaceWithBufferContents(byte[] itemData)
	{
        var index = 0;
		mSerialNumber = BitConverter.ToUInt32(itemData, index);
		index += 4;
		mCoordinates.ReplaceWithBufferContents(itemData, index);
		index += CdpDataCoordinates.SIZE;
	}

    // This function converts the CDP Nav Mode Position to CDP Position
    public CdpDataPosition ConvertToPositionData()
    {
        // Only X, Y and Z are copied, so the serial number is not carried over.
        var dataPosition = new CdpDataPosition(CdpDataPosition.TYPE_V1);
        dataPosition.mCoordinates.mX = mCoordinates.mX;
        dataPosition.mCoordinates.mY = mCoordinates.mY;
        dataPosition.mCoordinates.mZ = mCoordinates.mZ;
        return dataPosition;
    }

    /// <summary>
    /// Checks whether the data size is valid for this item.
    /// </summary>
    // The versionType is not used but is required
    public static bool SizeIsValid(ushort dataSize, ushort versionType)
    {
        return dataSize == SIZE;
    }
};
