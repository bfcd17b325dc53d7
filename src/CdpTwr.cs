/*
 * Decodes a two-way ranging item in one of two layouts, chosen by its type code. SetVersionType
 * must run before ReplaceWithBufferContents, and the constructor calls them in that order. The two
 * layouts share the first 18 bytes: the two serial numbers, the two interface IDs and the receive
 * timestamp. They differ in the width of the distance field and in whether a quality field
 * follows.
 */
using BitConverter = System.BitConverter;
using System.Runtime.Serialization.Json;

public class CdpTwr
{
    private enum TwrVersion
    {
        V1 = 0,
        V2
    };

    public const ushort TYPE_V1 = 0x0000_0112;
    public const ushort TYPE_V2 = 0x0000_0127;
    public uint mSerialNumber1;
    public uint mSerialNumber2;
    public byte mInterfaceId1;
    public byte mInterfaceId2;
    public ulong mRxTimestamp;
    public ulong mDistance;
  public ushort mQuality;

    // Private Member Data Variables

    // This contains the version enum that identifies the class
    private TwrVersion mVersion;

    // SIZE is the sum of the sizes in bytes of the member variables above.
    private const ushort SIZE_V1 = 26;
    /// <summary>
    /// V1 totals 4+4+1+1+8+8 = 26 bytes, and V2 totals 4+4+1+1+8+4+2 = 24 bytes, because its
    /// distance is 4 bytes narrower and a 2-byte quality field follows it.
    /// </summary>
    private const ushort SIZE_V2 = 24;

	// Constructor
	public CdpTwr(byte[] itemData, ushort versionType)
	{
		SetVersionType(versionType);
		ReplaceWithBufferContents(itemData);
	}

	// The default constructor
	public CdpTwr()
	{
		mSerialNumber1 = 0;
		mSerialNumber2 = 0;
		mInterfaceId1 = 0;
		mInterfaceId2 = 0;
		mRxTimestamp = 0;
		mDistance = 0;
  		mQuality = 0;
	}

	// Converts the itemData byte buffer to the same data as the class instance.
	public void ReplaceWithBufferContents(byte[] itemData)
	{
		var index = 0;

		// Any type other than TYPE_V2 falls to the V1 branch, because mVersion starts at V1 (enum
		// value 0) when SetVersionType matches nothing.
		if (IsVersion2())
		{
			mSerialNumber1 = BitConverter.ToUInt32(itemData, index);
			index += 4;
			mSerialNumber2 = BitConverter.ToUInt32(itemData, index);
			index += 4;

			mInterfaceId1 = itemData[index];
			index++;
			mInterfaceId2 = itemData[index];
			index++;
			mRxTimestamp = BitConverter.ToUInt64(itemData, index);
			index += 8;
			// The V2 distance is a 32-bit value widened into the 64-bit field, so both layouts
			// fill mDistance.
			mDistance = BitConverter.ToUInt32(itemData, index);
			index += 4;
			mQuality = BitConverter.ToUInt16(itemData, index);
			index += 2;
		}
		else
		{
			mSerialNumber1 = BitConverter.ToUInt32(itemData, index);
			index += 4;
			mSerialNumber2 = BitConverter.ToUInt32(itemData, index);
			index += 4;
			mInterfaceId1 = itemData[index];
			index++;
			mInterfaceId2 = itemData[index];
			index++;
			mRxTimestamp = BitConverter.ToUInt64(itemData, index);
			index += 8;
			mDistance = BitConverter.ToUInt64(itemData, index);
			index += 8;
			// V1 carries no quality field, so mQuality is reset rather than left from an earlier
			// buffer.
			mQuality = 0;
		}
	}

    private void SetVersionType(ushort versionType)
    {
        if (versionType == TYPE_V1)
        {
            mVersion = TwrVersion.V1;
        }
        else if (versionType == TYPE_V2)
        {
            mVersion = TwrVersion.V2;
        }
    }

	private bool IsVersion2()
	{
		return (mVersion == TwrVersion.V2);
	}

    /// <summary>
    /// Both sizes must match exactly, and unrecognized types are refused, which keeps the
    /// fixed-offset reads within the buffer.
    /// </summary>
    public static bool SizeIsValid(ushort dataSize, ushort versionType)
    {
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
