using BitConverter = System.BitConverter;
using System.Text;

/// <summary>
/// The payload starts with 17 fixed bytes: destination IP 4, destination port 2, interface IP 4,
/// netmask 4, interface port 2 and TTL 1. The stream name fills every remaining byte.
/// </summary>
public class CdpStreamInformation
{
    // Each CDP data element is given a "type", a value unique to that element.
    // The type value lets a packet handler identify the type value and handle
    // accordingly.
    public const ushort TYPE = 0x0000011A;
    // mDestIp is the destination IP address accept format as a uint32
    public uint mDestIp;
    // mDestPort is the destination IP port accept in littleendian format
    public ushort mDestPort;
    // mInterfaceIp is the network interface IP address accept format as a
    // uint32
    public uint mInterfaceIp;
    // mInterfaceNetmask is the network interface address mask in network
    // format
    public uint mInterfaceNetmask;
    // mInterfacePort is the port used to send outgoing packets, accept in
    // littleendian format.
    public ushort mInterfacePort;
    // mTtl is the TTL parameter to be used when sending data
    public byte mTtl;
    // mName is a null-terminated string containing the name of the stream
    public string mName;

    // SIZE is the sum of the sizes in bytes of the member variables above.
    private const ushort SIZE = 17;

	// Constructor
	public CdpStreamInformation(byte[] itemData)
	{
		ReplaceWithBufferContents(itemData);
	}

	// The default constructor
	public CdpStreamInformation()
	{
		mDestIp = 0;
		mDestPort = 0;
		mInterfaceIp = 0;
		mInterfaceNetmask = 0;
		mInterfacePort = 0;
		mTtl = 0;
		mName = "";
	}

	// This function replaces the data item with the data in the buffer.
	// This is used by the constructors to convert the data in the buffer
	// to CDP data.
	public void ReplaceWithBufferContents(byte[] itemData)
	{
		var index = 0;
		mDestIp = BitConverter.ToUInt32(itemData, index);
		index += 4;
		mDestPort = BitConverter.ToUInt16(itemData, index);
		index += 2;
		mInterfaceIp = BitConverter.ToUInt32(itemData, index);
		index += 4;
		mInterfaceNetmask = BitConverter.ToUInt32(itemData, index);
		index += 4;
		mInterfacePort = BitConverter.ToUInt16(itemData, index);
		index += 2;
		mTtl = itemData[index];
		index++;
		// Trailing NUL bytes are removed, so neither the terminator nor any padding ends up in the
		// name.
		mName = Encoding.Default.GetString(itemData, index, itemData.Length - index).TrimEnd('\0');
	}

	/// <summary>
	/// Checks whether the data size is valid for this item.
	/// </summary>
	// The versionType is not used but is required.
	public static bool SizeIsValid(ushort dataSize, ushort versionType)
	{
		// 17 bytes is the fixed part alone, so an empty name is valid.
		return dataSize >= SIZE;
	}
};
