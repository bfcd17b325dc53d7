using BitConverter = System.BitConverter;
using System.Text;


/// <summary>
/// The payload is a 4-byte serial number followed by the name, which takes every remaining byte.
/// </summary>
public class CdpDeviceName
{
	// Each CDP data element is given a "type", a value unique to that element.
	// The type value lets the packet handler identify the type value and
	// handle accordingly.
	public const ushort TYPE = 0x0000013F;
  public uint mSerialNumber;
	// mName is the User Assigned Device Name also known as the "nickname"
	public string mName;

	// SIZE is the sum of the sizes in bytes of the member variables above.
	private const ushort SIZE = 4;

	// Constructor
	public CdpDeviceName(byte[] itemData)
	{
		ReplaceWithBufferContents(itemData);
	}

	// The default constructor
	public CdpDeviceName()
	{
		mSerialNumber = 0;
		mName = "";
	}

	// This function replaces the data item with the data in the buffer.
	// This is used by for the constructor by converting the data in the buffer
	// to CDP data.
	public void ReplaceWithBufferContents(byte[] itemData)
	{
		int index = 0;

		mSerialNumber = BitConverter.ToUInt32(itemData, index);
		index += 4;
		// Encoding.Default is the runtime's default text encoding. Trailing NUL bytes are kept in
		// the name.
		mName = Encoding.Default.GetString(itemData, index, itemData.Length - index);
	}

	/// <summary>
	/// Checks whether the data size is valid for this item.
	/// </summary>
	// The versionType is not used but is required.
	public static bool SizeIsValid(ushort dataSize, ushort versionType)
	{
		// 4 bytes is the serial number alone, so an empty name is valid.
		return dataSize >= SIZE;
	}
};
