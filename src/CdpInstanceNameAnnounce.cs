using System.Text;

public class CdpInstanceNameAnnounce
{
    // Each CDP data element is given a "type", a value unique to that element.
    // The type value lets the packet handler identify the type value and
    // handle accordingly.
    public const ushort TYPE = 0x0000011C;
    // mInstanceName is the Ubuntu Linux Instance Name requested for the device
    public string mInstanceName;

	// Constructor
	public CdpInstanceNameAnnounce(byte[] itemData)
	{
		ReplaceWithBufferContents(itemData);
	}

	// The default constructor
	public CdpInstanceNameAnnounce()
	{
		mInstanceName = "";
	}

	// This function replaces the data item with the data in the buffer.
	// This is used by for the constructor by converting the data in the buffer
	// to CDP data.
	public void ReplaceWithBufferContents(byte[] itemData)
	{
		// The whole payload is the instance name. An empty payload gives an empty string, and
		// trailing NUL bytes are kept.
		mInstanceName = Encoding.Default.GetString(itemData, 0, itemData.Length);
	}


	/// <summary>
	/// Does not check size, although it could, and is thus always considered valid.
	/// </summary>
	public static bool SizeIsValid(ushort dataSize, ushort versionType)
	{
		// Any length is accepted, including zero.
		return true;
	}
};
