using BitConverter = System.BitConverter;
using Convert = System.Convert;

/// <summary>
/// V2 item: the 16-bit length counts only the data. For length 6, the data starts at index + 4 and
/// the next item at index + 10.
/// </summary>
public class CdpDataItemV2 : CdpDataItem
{
    // Constructor
    public CdpDataItemV2(byte[] packetBuffer, int dataItemIndex)
    {
        // Data item format:
        // |------U16------|------U16-----|----The rest----|
        // |item_type      |item_length   |item_data       |

        // In V2 the data at the beginning of a data item header is the data
        // item type, encoded as an unsigned 16 bit integer. No cast required.
        mType = BitConverter.ToUInt16(packetBuffer, dataItemIndex);
        // The data item size may be found by cast of the next 2 bytes of the
        // packet at the data item location a 16 bit unsigned int.
        mSize = Convert.ToInt32(BitConverter.ToUInt16(packetBuffer, dataItemIndex + 2));
        // We know the length of the data in the data item by subtracting
        // the length of the header from the total size.
        BuildData(packetBuffer, dataItemIndex + 4);
    }

    // Constructor
    public CdpDataItemV2(ushort type, int size, byte[] packetBuffer)
    {
        mType = type;
        // Here size is the data length without the header, and the data is read from the start of
        // packetBuffer.
        mSize = size;
        BuildData(packetBuffer, 0);
    }

    // This function returns the size of the data
    public override int GetDataSize()
    {
        // Because GetSize adds the header, a V2 item always has a size of at least 4.
        return mSize;
    }

    // This function returns the total size of the item, including the header.
    public override int GetSize()
    {
        return mSize + HEADER_SIZE;  // Recall that in v2 the item length does not include the header itself.
    }
};
