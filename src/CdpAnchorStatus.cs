/*
 * Decodes one anchor status record into public fields, using one of five layouts chosen by the
 * message type. V0 and V1 have no interface ID, V0 and V4 have no path values, and V0 has no
 * quality; each missing field is set to 0. The constructor's start index lets CdpAnchorStatusArray
 * read several records from one buffer, and SizeIsValid checks a payload length for each type.
 */
using Godot;
using System;
using System.Buffers.Binary;
using SharpGLTF.Schema2;
using System.Data.SqlTypes;


public class CdpAnchorStatus
{
    public const ushort TYPE_V0 = 0x103;
    public const ushort TYPE_V1 = 0x105;
    public const ushort TYPE_V2 = 0x10E;
    public const ushort TYPE_V3 = 0x136;
    public const ushort TYPE_V4 = 0x161;

    public uint mSerialNumber;
    public byte mInterfaceID;
    public byte mStatus;
    public ushort mFirstPath;
    public ushort mTotalPath;
    public ushort mQuality;

    public static int ANCHOR_STATUS__GOOD = 0;
    public static int ACNHOR_STATUS__UNKOWN_ANCHOR = 1;
    public static int ANCHOR_STATUS__DIFF_OTHER_ANCHORS = 2;
    public static int ANCHOR_STATUS__DIFF_PREV = 3;
    public static int ANCHOR_STATUS__TIME_NOT_LOCKED = 4;

    /// <summary>
    /// Byte counts: V0 = 4 serial + 1 status = 5; V1 = 4 + 1 + 2 first path + 2 total path + 2
    /// quality = 11; V2 and V3 add the interface byte, giving 12; V4 = 4 + 1 interface + 1 status +
    /// 2 quality = 8.
    /// </summary>
    public const int SIZE_V0 = 0x05;
    public const int SIZE_V1 = 0x0B;
    public const int SIZE_V2 = 0x0C;
    public const int SIZE_V3 = 0x0C;
    public const int SIZE_V4 = 0x08;
    
    private AnchorStatusVersion mVersion;

    enum AnchorStatusVersion
    {
        V0,
        V1,
        V2,
        V3, 
        V4
    }

    /// <summary>
    /// index is the record's start offset within itemData; a type that matches none of the
    /// constants leaves mVersion at its default V0.
    /// </summary>
    public CdpAnchorStatus(byte[] itemData, ushort versionType, int index = 0)
    {
        if (versionType == TYPE_V0)
        {
            mVersion = CdpAnchorStatus.AnchorStatusVersion.V0;
        }
        else if (versionType == TYPE_V1)
        {
            mVersion = CdpAnchorStatus.AnchorStatusVersion.V1;
        }
        else if (versionType == TYPE_V2)
        {
            mVersion = CdpAnchorStatus.AnchorStatusVersion.V2;
        }
        else if (versionType == TYPE_V3)
        {
            mVersion = CdpAnchorStatus.AnchorStatusVersion.V3;
        }
        else if (versionType == TYPE_V4)
        {
            mVersion = CdpAnchorStatus.AnchorStatusVersion.V4;
        }

        ReplaceWithBufferContents(itemData, index);
    }

    public CdpAnchorStatus()
    {
        mSerialNumber = 0;
        mStatus = 0;
        mFirstPath = 0;
        mTotalPath = 0;
        mQuality = 0;
    }

    public void ReplaceWithBufferContents(byte[] itemData, int initialIndex = 0)
    {
        int index = initialIndex;
        mSerialNumber = BitConverter.ToUInt32(itemData, index);
        index += 4;

        // The interface byte follows the serial only from V2 on, so in V2 the status byte is at
        // offset 5 rather than 4.
        if (IsVersion0() || IsVersion1())
        {
            mInterfaceID = 0;
        }
        else
        {
            mInterfaceID = itemData[index];
            index++;
        }

        mStatus = itemData[index];
        index++;

        // In V4 the quality value follows the status byte directly, at record offsets 6 and 7.
        if (IsVersion0() || IsVersion4())
        {
            mFirstPath = 0;
            mTotalPath = 0;
        }
        else
        {
            mFirstPath = BitConverter.ToUInt16(itemData, index);
            index += 2;
            mTotalPath = BitConverter.ToUInt16(itemData, index);
            index += 2;
        }
        
        if (IsVersion0())
        {
            mQuality = 0;
        }
        else
        {
            mQuality = BitConverter.ToUInt16(itemData, index);
            index += 2;
        }
    }

    bool IsVersion0()
    {
        return mVersion == CdpAnchorStatus.AnchorStatusVersion.V0;
    }

    bool IsVersion1()
    {
        return mVersion == CdpAnchorStatus.AnchorStatusVersion.V1;
    }

    bool IsVersion2()
    {
        return mVersion == CdpAnchorStatus.AnchorStatusVersion.V2;
    }

    bool IsVersion3()
    {
        return mVersion == CdpAnchorStatus.AnchorStatusVersion.V3;
    }

    bool IsVersion4()
    {
        return mVersion == CdpAnchorStatus.AnchorStatusVersion.V4;
    }


    /// <summary>
    /// V3 and V4 accept any length at or above the record size, and extra bytes are left unread. V0
    /// to V2 need an exact match, and unknown types fail.
    /// </summary>
    public static bool SizeIsValid(ushort dataSize, ushort versionType)
    {
        switch (versionType)
        {
            case TYPE_V0:
                return (dataSize == SIZE_V0);
            case TYPE_V1:
                return (dataSize == SIZE_V1);
            case TYPE_V2:
                return (dataSize == SIZE_V2);
            case TYPE_V3:
                return (dataSize >= SIZE_V3);
            case TYPE_V4:
                return (dataSize >= SIZE_V4);
            default:
                return false;
        }
    }
}
