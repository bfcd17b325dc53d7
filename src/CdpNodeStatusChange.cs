using System.Runtime.Serialization.Json;
using BitConverter = System.BitConverter;

/// <summary>
/// V1 is a 4-byte serial number followed by a status byte. V2 puts an interface ID byte between
/// them.
/// </summary>
[System.Serializable]
public class CdpNodeStatusChange
{
	// There are two different versions of the Node Status Change. These are
	// mapped from the two different types.
	private enum StatusChangeVersion
	{
		V1 = 0,
		V2
	};

	// Only V1 and V2 have string names that may be used to query them. Once
	// the name has been mapped to a type the remainder of the code need only
	// deal with types and can ignore names.
	public const ushort TYPE_V1 = 0x0108;
	public const ushort TYPE_V2 = 0x010D;

    //
	// Static Constants
	//

	public const ushort STATUS__INACTIVE = 0x0001;

	//
	// Member Data Variables
	//

	// The following variables are the elements that compose the Node Status
	// Change CDP packet

	// mSerialNumber is the serial number of the device we received the status
	// on
	public uint mSerialNumber;
	// mInterfaceID is the interface id that received the status packet
	public byte mInterfaceID;
	// mStatus is the status bit mask
	public byte mStatus;

	//
	// Private Member Data Variables
	//

	// This contains the version enum that identifies the version of the class
	// instance
	private StatusChangeVersion mVersion;

	// SIZE is the sum of the sizes in bytes of the member variables above.
	private const ushort SIZE_V1 = 5;
	private const ushort SIZE_V2 = 6;	// V2 adds the interface ID

	// Constructor
	public CdpNodeStatusChange(byte[] itemData, ushort versionType)
	{
		SetVersionType(versionType);
		ReplaceWithBufferContents(itemData);
	}

	// The default constructor
	public CdpNodeStatusChange()
	{
		mSerialNumber = 0;
		// mStatus stays 0 and mVersion stays at its default, V1.
		mInterfaceID = 0;
	}

	// This function sets the data in the packet before sending
	// The versionType sets which version of the packet to send
	public void SetData(ushort versionType, uint serialNumber, byte status, byte interfaceID=0)
	{
		mSerialNumber = serialNumber;
		mStatus = status;
		mInterfaceID = interfaceID;
		// The version is set last. A type other than TYPE_V1 or TYPE_V2 keeps the version the
		// instance already had.
		SetVersionType(versionType);
	}

	// This function replaces the data item with the data in the buffer.
	// This is used by for the constructor by converting the data in the buffer
	// to CDP data.
	public void ReplaceWithBufferContents(byte[] itemData)
	{
		var index = 0;
		// The serial number parameter
		mSerialNumber = BitConverter.ToUInt32(itemData, index);
		index += 4;
		// Similarly, the interface ID is only in V2 of the packet; if V1 then
		// set it to 0
		if (IsVersion1())
		{
			mInterfaceID = 0;
		}
		else
		{
			mInterfaceID = itemData[index];
			index++;
		}
		mStatus = itemData[index];
		index++;
	}

	//
	// Private Member Function Implementations
	//

	// This function converts the type version to the appropriate enum value
	private void SetVersionType(ushort versionType)
	{
		// An unmatched type leaves mVersion unchanged, which is V1 on a new instance.
		if (versionType == TYPE_V1)
		{
			mVersion = StatusChangeVersion.V1;
		}
		else if (versionType == TYPE_V2)
		{
			mVersion = StatusChangeVersion.V2;
		}
	}

	// This function checks whether the version is the V1 version.
	// returns true if mVersion is V1, false otherwise.
	private bool IsVersion1()
	{
		return (mVersion == StatusChangeVersion.V1);
	}

	// This function checks whether the version is the V2 version.
	// returns true if mVersion is V2, false otherwise.
	private bool IsVersion2()
	{
		return (mVersion == StatusChangeVersion.V2);
	}

	/// <summary>
	/// Checks whether the data size is valid for this item.
	/// </summary>
	// The size depends on which version.
	public static bool SizeIsValid(ushort dataSize, ushort versionType)
	{
		// Sizes are exact, 5 for V1 and 6 for V2, and any other type is never valid.
		if (versionType == TYPE_V1)
		{
			return (dataSize == SIZE_V1);
		}
		else if (versionType == TYPE_V2)
		{
			return (dataSize == SIZE_V2);
		}
		else
		{
			return false;
		}
	}
};
