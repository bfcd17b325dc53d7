/*
 * Decodes one anchor residual record from a byte buffer into public fields: serial number, an
 * interface ID that only the V2 layout has, receive timestamp, weight and magnitude. The message
 * type given to the constructor fixes the layout before parsing, and SizeIsValid lets a caller
 * check a payload length against that type first.
 */
using Godot;
using System;
using System.Buffers.Binary;

/*
typedef struct
{
    uint32_t serial;                //!< Anchor serial number.
    uint8_t id;                     //!< Anchor interface ID.
    uint64_t timestamp;             //!< Receive timestamp.
    uint32_t weight;                //!< Measurement weight.  Not used yet (future).
    int32_t magnitude;              //!< RSSI magnitude measurement.
} pdoa_anchor_residuals_t;

*/
public class CdpAnchorResiduals
{
    public const ushort TYPE_V1 = 0x8008;
    public const ushort TYPE_V2 = 0x8031;

    public uint mSerialNumber;
    public byte mInterfaceID;
    public ulong mRxTimestamp;
    public uint mWeight;
    public int mMagnitude;

    private AnchorResidualsVersion mVersion;

    /// <summary>
    /// V1 is 4 serial + 8 timestamp + 4 weight + 4 magnitude = 20 bytes; V2 adds the one-byte
    /// interface ID, giving 21.
    /// </summary>
    private const ushort SIZE_V1 = 0x14;
    private const ushort SIZE_V2 = 0x15;

    enum AnchorResidualsVersion
    {
        V1,
        V2
    }

    /// <summary>
    /// A type that matches neither constant leaves mVersion at its default V1, so the buffer is
    /// read with the V1 layout.
    /// </summary>
    public CdpAnchorResiduals(byte[] itemData, ushort versionType)
    {
        if (versionType == TYPE_V1)
        {
            mVersion = CdpAnchorResiduals.AnchorResidualsVersion.V1;
        }
        else if (versionType == TYPE_V2)
        {
            mVersion = CdpAnchorResiduals.AnchorResidualsVersion.V2;
        }

        ReplaceWithBufferContents(itemData);
    }

    public CdpAnchorResiduals()
    {
        mSerialNumber = 0;
        mInterfaceID = 0;
    }

    /// <summary>
    /// Reads from offset 0 in host byte order; a buffer shorter than the layout makes BitConverter
    /// throw.
    /// </summary>
    public void ReplaceWithBufferContents(byte[] itemData)
    {
        var index = 0;
        mSerialNumber = BitConverter.ToUInt32(itemData, index);
        index += 4;

        // In V2 the interface byte sits at offset 4, which moves the timestamp to offset 5.
        if (IsVersion2())
        {
            mInterfaceID = itemData[index];
            index++;
        }
        else
        {
            mInterfaceID = 0;
        }

        mRxTimestamp = BitConverter.ToUInt64(itemData, index);
        index += 8;

        mWeight = BitConverter.ToUInt32(itemData, index);
        index += 4;

        mMagnitude = BitConverter.ToInt32(itemData, index);
        index += 4;
    }

    public static bool SizeIsValid(ushort dataSize, ushort versionType)
    {
        switch (versionType)
        {
            case TYPE_V1:
                return (dataSize == SIZE_V1);
            case TYPE_V2:
                return (dataSize == SIZE_V2);
            default:
                return false;
        }
    }

    bool IsVersion2()
    {
        return mVersion == CdpAnchorResiduals.AnchorResidualsVersion.V2;
    }
}
