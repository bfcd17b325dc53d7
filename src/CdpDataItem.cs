/// <summary>
/// Base for one item inside a CDP packet. Subclasses set mSize and mType from their own header
/// layout, then call BuildData.
/// </summary>
public abstract class CdpDataItem
{
    // This pure virtual function returns the size of the data payload.
    public abstract int GetDataSize();

    // This pure virtual function returns the size of the entire item,
    // including the header.
    public abstract int GetSize();

    // This function reads data from the packet at the specified index and
    // stores it internally.
    public void BuildData(byte[] packetBuffer, int dataIndex)
    {
        var dataSize = GetDataSize();
        // Data is read only when its length is positive and fits in the buffer. Otherwise mData
        // stays as it was, which is null on a new item.
        if (dataSize > 0 && dataSize <= packetBuffer.Length - dataIndex)
        {
            mData = new byte[dataSize];
            System.Buffer.BlockCopy(packetBuffer, dataIndex, mData, 0, dataSize);
        }
    }

    // Get the item type for this data item
    public ushort GetItemType()
    {
        return mType;
    }

    // Get a pointer to the data held by this data item
    public byte[] GetData()
    {
        return mData;
    }

    // Get the length of the data this data item holds; an item whose data
    // was not read holds none
    public ushort GetDataLength()
    {
        return (ushort)(mData == null ? 0 : mData.Length);
    }

    //
    // Static Constants
    //
    // In both V1 and V2 these values are the same
    protected const ushort HEADER_SIZE = 4;

    //
    // Member Data Variables
    //
    // The following variables are the elements that make up a CDP data item
    // The 16 bit type of the data item
    protected ushort mType;

    // Includes the size of the data item and the item type
    protected int mSize;

    // The actual data belonging to this item is stored internally, and sizing
    // is based on this value.
    protected byte[] mData;
};
