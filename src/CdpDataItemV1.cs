using BitConverter = System.BitConverter;
using Convert = System.Convert;

/// <summary>
/// V1 item: the 16-bit length counts the whole item, header included. For length 10, the data is 6
/// bytes at index + 4 and the next item starts at index + 10.
/// </summary>
public class CdpDataItemV1 : CdpDataItem
{
    // Constructor
    public CdpDataItemV1(byte[] packetBuffer, int dataItemIndex)
	{
		// Data item format:
		// |------U16-----|------U16-----|----The rest----|
		// |item_length   |item_type     |item_data       |

        // In v1, the item size includes the item type and item data length.
        // Recall that v2 has data length in the header but does not include
        // the header size as part of the item data length. v1 is different
        // too, with the item type after the data size (in v2 item type is
        // listed first) and the data length in v1 data headers includes the
        // two size bytes and the two type bytes.

        // The data item size may be found by cast of the first 2 bytes of the
        // packet at the data item location a 16 bit unsigned int.
        mSize = Convert.ToInt32(BitConverter.ToUInt16(packetBuffer, dataItemIndex));
		// The data item type may be found by casting the next 2 bytes as 16
		// bit unsigned int
		mType = BitConverter.ToUInt16(packetBuffer, dataItemIndex + 2);
		// We know the length of the data in the data item by subtracting
		// the length of the header from the total size.
		BuildData(packetBuffer, dataItemIndex + 4);
	}

  // This function returns the size of the data.
	public override int GetDataSize()
	{
		// A length below 4 gives a zero or negative data size, and BuildData then reads nothing.
		return (mSize - HEADER_SIZE);
	}

	// This function returns the total size of the item, including the header.
	public override int GetSize()
	{
		return mSize;
	}
};
