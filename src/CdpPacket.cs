using System;
using System.Collections.Generic;
using System.Text;
using BitConverter = System.BitConverter;

/// <summary>
/// A CDP packet is a 20-byte header followed by data items back to back up to the end of the
/// buffer. Each item is parsed with the V1 or V2 item layout named in the header.
/// </summary>
public class CdpPacket
{
    //
    // Member Function Implementations
    //

    // Constructor
    public CdpPacket(byte[] packetBuffer)
    {
        mDataItems = new List<CdpDataItem>();
        ReplaceWithBufferContents(packetBuffer);
    }

    // The default constructor
    public CdpPacket()
    {
        mSerialNumber = 0;
        mSequence = 0;
        mDataItems = new List<CdpDataItem>();
    }

    // This function replaces the packet with the data from a buffer
    public void ReplaceWithBufferContents(byte[] packetBuffer)
    {
        // The CDP packet header must contain the mark, the version string, the
        // packet sequence field, the Device ID, and each packet must contain at
        // least one data item
        // The items are cleared first so that a refused buffer leaves none
        // behind from the previous one
        mDataItems.Clear();
        // A buffer shorter than the header is not a CDP packet
        if (packetBuffer.Length < HEADER_SIZE)
            return;
        // The header has the mark at byte 0, the sequence at 4, a 7-character version string at 8
        // and the serial number at 16. Byte 15 is not read.
        uint mark = BitConverter.ToUInt32(packetBuffer, MARK_LOCATION);
        var version = Encoding.UTF8.GetString(packetBuffer, STRING_LOCATION, STRING_SIZE);
        // If the header doesn't contain the mark then it is not a CDP packet
        if (mark != CDP_HEADER__MARK)
            return;
        // Determine which version of the packet string is recognized
        uint versionIndex = 0;
        // A packet with any other string is refused with no items kept, and the serial number and
        // sequence are left from the previous buffer.
        if (version == CDP_HEADER__STRING1)
        { versionIndex = 1; }
        else if (version == CDP_HEADER__STRING2)
        { versionIndex = 2; }
        else
            return;
        mSerialNumber = BitConverter.ToUInt32(packetBuffer, SERIAL_NUM_LOCATION);
        mSequence = BitConverter.ToUInt32(packetBuffer, SEQUENCE_LOCATION);

        // Extract all the data items from the packet if present. dataIndex
        // keeps track of where in the packet the next data item starts.
        var dataIndex = HEADER_SIZE;
        var packetBufferSize = packetBuffer.Length;
        // Items are read until their claimed sizes reach or pass the end of the buffer. An item
        // whose data runs past the end is still added, with no data.
        while (dataIndex < packetBufferSize)
        {
            // An empty data item to store the data when it is read in
            CdpDataItem dataItem;
            // Create a new data item of the correct concrete version based on
            // the string value read from the packet header
            switch (versionIndex)
            {
                case 1:
                    dataItem = new CdpDataItemV1(packetBuffer, dataIndex);
                    break;
                case 2:
                    dataItem = new CdpDataItemV2(packetBuffer, dataIndex);
                    break;
                default:
                    return;
            }

            // The data may or may not be read in correctly depending on the
            // validity of the data. The next data item should be "located" in
            // the packet
            // The index of the next data item can be found by adding the size
            // of the data item to the index of the last data item (which we
            // found after we finished reading the data).
            var itemSize = dataItem.GetSize();
            // An item that claims no length cannot be stepped over, so nothing
            // after it can be located
            if (itemSize <= 0)
                return;
            // For example, two V2 items with data lengths 6 and 2 start at 20 and 30, and the loop
            // ends at 36.
            dataIndex += itemSize;
            // And then adding the data item to the list so it can be accessed
            // later by the handlers.
            mDataItems.Add(dataItem);
        }
    }

    // Return the device serial number for the packet
    public uint GetSerialNumber()
    {
        return mSerialNumber;
    }

    // Return the sequence number for the packet
    public uint GetSequence()
    {
        return mSequence;
    }

    // Return the list of CDP data items that were read from the packet
    // NOTE: The only way to remove data items from this list is ReplaceWith-
    // BufferContents().
    public List<CdpDataItem> GetDataItems()
    {
        return mDataItems;
    }

    //
    // Private Member Data Variables
    //

    // The following variables are the elements that compose the CDP packet
    // header
    private uint mSerialNumber;
    private uint mSequence;
    // The data items are all enclosed within the packet
    private List<CdpDataItem> mDataItems;

    //
    // Static Constants
    //

    // CDP packet header size
    private const int HEADER_SIZE = 20;
    /// <summary>
    /// Offsets are byte positions within the header. Multi-byte fields are read by BitConverter in
    /// the machine's byte order.
    /// </summary>
    private const int MARK_LOCATION = 0;
    private const int SEQUENCE_LOCATION = 4;
    private const int STRING_LOCATION = 8;
    private const int SERIAL_NUM_LOCATION = 16;
    private const int STRING_SIZE = 7;
    // CDP mark that is located at the beginning of the packet. Used to confirm we
    // are reading a CDP packet
    private const uint CDP_HEADER__MARK = 0x3230434C;
    // Different CDP strings which mark different CDP version packets
    private const string CDP_HEADER__STRING1 = "CDP0001";
    private const string CDP_HEADER__STRING2 = "CDP0002";
}
