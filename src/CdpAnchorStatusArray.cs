/*
 * Decodes a tag's anchor status list: a 12-byte header of tag serial number and network time, then
 * back-to-back CdpAnchorStatus records in the V3 or V4 layout that the message type selects.
 * Records are appended to mArray in buffer order until fewer bytes than one record remain.
 */
using Godot;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using SharpGLTF.Schema2;
using System.Data.SqlTypes;


public class CdpAnchorStatusArray
{
    public const ushort HEADER_SIZE_V3 = 0x0C;
    public const ushort HEADER_SIZE_V4 = 0x0C;

    public uint mTagSerialNumber;
    public ulong mNetworkTime;
    public List<CdpAnchorStatus> mArray = new List<CdpAnchorStatus>();

    private AnchorStatusArrayVersion mVersion;

    enum AnchorStatusArrayVersion
    {
        V3,
        V4
    }

    /// <summary>
    /// versionType takes CdpAnchorStatus type codes; anything other than TYPE_V4 leaves mVersion at
    /// its default V3.
    /// </summary>
    public CdpAnchorStatusArray(byte[] itemData, ushort versionType)
    {
        if (versionType == CdpAnchorStatus.TYPE_V3)
        {
            mVersion = CdpAnchorStatusArray.AnchorStatusArrayVersion.V3;
        }
        else if (versionType == CdpAnchorStatus.TYPE_V4)
        {
            mVersion = CdpAnchorStatusArray.AnchorStatusArrayVersion.V4;
        }

        ReplaceWithBufferContents(itemData);
    }

    public CdpAnchorStatusArray()
    {
        mTagSerialNumber = 0;
        mNetworkTime = 0;
    }

    public void ReplaceWithBufferContents(byte[] itemData)
    {
        var index = 0;
        // The records of a previous message are dropped, not kept ahead of the new ones.
        mArray.Clear();

        mTagSerialNumber = BitConverter.ToUInt32(itemData, index);
        index += 4;

        mNetworkTime = BitConverter.ToUInt64(itemData, index);
        index += 8;

        if (IsVersion3())
        {
            ParseAnchorStatusArray(itemData, CdpAnchorStatus.TYPE_V3, CdpAnchorStatus.SIZE_V3, index);
        }
        else if (IsVersion4())
        {
            ParseAnchorStatusArray(itemData, CdpAnchorStatus.TYPE_V4, CdpAnchorStatus.SIZE_V4, index);
        }
    }

    bool IsVersion3()
    {
        return mVersion == CdpAnchorStatusArray.AnchorStatusArrayVersion.V3;
    }
    
    bool IsVersion4()
    {
        return mVersion == CdpAnchorStatusArray.AnchorStatusArrayVersion.V4;
    }

    /// <summary>
    /// The loop stops on buffer length, not on a count. A 30-byte V4 buffer gives records at
    /// offsets 12 and 20; then 28 + 8 &gt; 30 ends the loop, and the last 2 bytes are ignored.
    /// </summary>
    void ParseAnchorStatusArray(byte[] itemData, ushort type, ushort size, int index)
    {
        while (index + size <= itemData.Length)
        {
            CdpAnchorStatus anchor = new CdpAnchorStatus(itemData, type, index);
            index += size;
            mArray.Add(anchor);
        }
    }

    /// <summary>
    /// Only the header length is checked, so a payload of exactly 12 bytes is valid and yields an
    /// empty mArray.
    /// </summary>
    public static bool SizeIsValid(ushort dataSize, ushort versionType)
    {
        switch (versionType)
        {
            case CdpAnchorStatus.TYPE_V3:
                return (dataSize >= HEADER_SIZE_V3);
            case CdpAnchorStatus.TYPE_V4:
                return (dataSize >= HEADER_SIZE_V4);
            default:
                return false;
        }
    }
}
