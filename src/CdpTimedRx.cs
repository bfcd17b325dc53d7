using BitConverter = System.BitConverter;
using System.Runtime.Serialization.Json;

/// <summary>
/// A report with two layouts, chosen by item type: V1 is 36 bytes and V5 is 45.
/// </summary>
public class CdpTimedRx
{
    private enum TimedRxVersion
    {
        V1 = 0,
        /// <summary>
        /// V1 is 0, so a type that matches neither leaves a new instance parsing as V1.
        /// </summary>
        V5
    };

    public const ushort TYPE_V1 = 0x8001;
    public const ushort TYPE_V5 = 0x802C;
    /// <summary>
    /// This starts with an mCirPower of 1, from the CdpSignalStrength default constructor.
    /// </summary>
    public CdpSignalStrength mSignalStrength = new CdpSignalStrength();
    public ulong mTxNt64;
    public ulong mRxDt64;
    public ulong mRxNt64;

    public byte mSequence;

    // Serial number of who sent you the packet
    public uint mSourceSerialNumber;

    // Unknown
    public byte mSourceInterfaceID;

    // Receiver interface used to receive this packet
    public byte mReceiveInterfaceID;

    // Ignore
    public byte mTxNtQuality;

    public byte mRxNtQuality;

    // Ignore
    public ushort mSourceID;

    // Used to determine if it is a sync packet or data packet
    public byte mPacketType;

    // Ignore
    public ulong mTxTimeStamp;

    // Ignore
    public ulong mRxTimeStamp;

    // Private Member Data Variables

    // This contains the version enum that identifies the class
    private TimedRxVersion mVersion;

    // Size in memory of item
    private const ushort SIZE_V1 = 36;
    /// <summary>
    /// V1 is 1 + 4 + 2 + 1 + 8 + 8 + 12 signal bytes = 36. V5 is 3 × 8 + 4 + 1 + 12 signal bytes +
    /// 4 single bytes = 45.
    /// </summary>
    private const ushort SIZE_V5 = 45;

    private const int PACKET_TYPE__SYNC = 0x10;

    // Constructor
    public CdpTimedRx(byte[] itemData, ushort versionType)
    {
        SetVersionType(versionType);
        ReplaceWithBufferContents(itemData);
    }

    // The default constructor
    public CdpTimedRx()
    {
        mSequence = 0;
        mSourceSerialNumber = 0;
        mSourceID = 0;
        mPacketType = 0;
        mTxTimeStamp = 0;
        mRxTimeStamp = 0;
    }

    // Convert the itemData byte buffer to the same data as the class instance.
    public void ReplaceWithBufferContents(byte[] itemData)
    {
        var index = 0;
        // Each branch zeroes the other layout's fields, so a reused instance keeps nothing from an
        // earlier parse of the other version.
        if (IsVersion5())
        {
            mTxNt64 = BitConverter.ToUInt64(itemData, index);
            index += 8;
            mRxDt64 = BitConverter.ToUInt64(itemData, index);
            index += 8;
            mRxNt64 = BitConverter.ToUInt64(itemData, index);
            index += 8;
            mSourceSerialNumber = BitConverter.ToUInt32(itemData, index);
            index += 4;
            mSourceInterfaceID = itemData[index];
            index += 1;
            mSignalStrength.ReplaceWithBufferContents(itemData, index);
            // CdpSignalStrength reads 12 bytes from this index.
            index += 12;
            mReceiveInterfaceID = itemData[index];
            index += 1;
            mTxNtQuality = itemData[index];
            index += 1;
            mRxNtQuality = itemData[index];
            index += 1;
            mPacketType = itemData[index];
            index += 1;

            // Set v1 value to default
            mSequence = 0;
            mSourceID = 0;
            mTxTimeStamp = 0;
            mRxTimeStamp = 0;
        }
        else
        {
            mSequence = itemData[index];
            index++;
            mSourceSerialNumber = BitConverter.ToUInt32(itemData, index);
            index += 4;
            mSourceID = BitConverter.ToUInt16(itemData, index);
            index += 2;
            mPacketType = itemData[index];
            index += 1;
            mTxTimeStamp = BitConverter.ToUInt64(itemData, index);
            index += 8;
            mRxTimeStamp = BitConverter.ToUInt64(itemData, index);
            index += 8;
            mSignalStrength.ReplaceWithBufferContents(itemData, index);

            // Set v5 default values
            mTxNt64 = 0;
            mRxNt64 = 0;
            mRxDt64 = 0;
            mRxNtQuality = 0;
            mTxNtQuality = 0;
            mReceiveInterfaceID = 0;
            mSourceInterfaceID = 0;
        }
    }

    // This function determines if the class instance is a sync packet or data
    // packet base on the mPacketType
    // Returns true if the class instance is a sync packet, false if it is a
    // data packet.
    public bool IsSyncPacket()
    {
        // Only a type byte of exactly 0x10 counts as sync. Every other value is treated as a data
        // packet.
        return (mPacketType == PACKET_TYPE__SYNC);
    }

    private void SetVersionType(ushort versionType)
    {
        if (versionType == TYPE_V1)
        {
            mVersion = TimedRxVersion.V1;
        }
        else if (versionType == TYPE_V5)
        {
            mVersion = TimedRxVersion.V5;
        }
    }

    private bool IsVersion5()
    {
        return (mVersion == TimedRxVersion.V5);
    }

    public static bool SizeIsValid(ushort dataSize, ushort versionType)
    {
        if (versionType == TYPE_V1)
        {
            return (dataSize == SIZE_V1);
        }
        else if (versionType == TYPE_V5)
        {
            return (dataSize == SIZE_V5);
        }
        else
        {
            return false;
        }
    }
};
