using System.Text;
using BitConverter = System.BitConverter;

/// <summary>
/// The payload is a 16-bit word holding the severity and identifier, then the message text in every
/// remaining byte.
/// </summary>
public class CdpLogMessage
{
	//
	// Static Constants
	//

	// Each CDP data element is given a "type", a value unique to that element.
	// The type value lets a packet handler identify the type value and handle
	// accordingly.
	public const ushort TYPE_V1 = 0xFD;

	//
	// Member Data Variables
	//

	// The following variables are the elements that compose the Log Message CDP
	// packet
	// This is a bit mask containing both mSeverityLevel and mIdentifier
	private ushort mLevelAndIdentifier;
	// mSeverityLevel is the logging severity level the message was logged at.
	public int mSeverityLevel;
	// mIdentifier is a user defined value to uniquely identify the log message
	// for filtering purposes.
	public int mIdentifier;
	// mMessage is the string message the device logged.
	public string mMessage;

	// SIZE is the sum of the sizes in bytes of the member variables above.
	private const ushort SIZE_V1 = 2;

	// Constructor
	public CdpLogMessage(byte[] itemData)
	{
		ReplaceWithBufferContents(itemData);
	}

	// The default constructor
	public CdpLogMessage()
	{
		mLevelAndIdentifier = 0;
		mSeverityLevel = 0;
		mIdentifier =  0;
		mMessage = "";
	}

	// This function replaces the data item with the data in the buffer
	// This is used by for the constructor by converting the data in the buffer
	// to CDP data.
	public void ReplaceWithBufferContents(byte[] itemData)
	{
        var index = 0;

		// The severity and identifier are stored in the same ushort separated
		// by 3 bits.
		mLevelAndIdentifier = BitConverter.ToUInt16(itemData, index);
		// Severity is the top 3 bits, so it ranges from 0 to 7.
		mSeverityLevel = mLevelAndIdentifier >> 13;
		// XOR removes the severity bits and leaves the low 13. For 0x6005, severity is 3 and the
		// identifier is 5.
		mIdentifier = mLevelAndIdentifier ^ (mSeverityLevel << 13);
		index += 2;
		// The remainder of the buffer is the string message
		mMessage = Encoding.Default.GetString(itemData, index, (itemData.Length - 2));
	}

	/// <summary>
	/// Checks whether the data size is valid for this item.
	/// </summary>
	// The versionType is not used but is required
	public static bool SizeIsValid(ushort dataSize, ushort versionType)
	{
		// 2 bytes is the header word alone, so an empty message is valid.
		return dataSize >= SIZE_V1;
	}
};
