/*
 * Decodes and encodes an infrastructure node record in five layout versions: serial number,
 * optional interface ID, coordinates (millimetres on the wire, metres in memory), role, and
 * connectivity and synchronization states. mVersion is set first, by the constructor's type or by
 * SetData, and then drives both ReplaceWithBufferContents and ConvertToByteArray, which mirror
 * each other for each version. Before V5 the state and role bytes are compared as whole values. In
 * V5 the states are bit sets and roles use the ROLE__ codes, and the Is... methods account for
 * both.
 */
using Godot;
using System;
using System.Buffers.Binary;
using System.Data;
using System.Linq;
using SharpGLTF.Schema2;
using System.Data.SqlTypes;


/// <summary>
/// Provides a CDP Infrastructure message.
/// </summary>
public class CdpDataInfrastructure
{
    /// <summary>
    /// Provides the unique "type" value and version for an Infrastructure message.
    /// </summary>
    public const ushort TYPE_V1 = 0x102;
    public const ushort TYPE_V2 = 0x107;
    public const ushort TYPE_V3 = 0x110;
    public const ushort TYPE_V4 = 0x111;
    public const ushort TYPE_V5 = 0x137;

    /// <summary>
    /// Provides the X, Y and Z coordinates of an Infrastructure object.
    /// </summary>
    public CdpDataCoordinates mCoordinates;

    /// <summary>
    /// Provides the Node type of an Infrastructure object: Anchor, Seeder or Low Power interconnect.
    /// </summary>
    public byte mRole;

    /// <summary>
    /// Provides the serial number of an Infrastructure object.
    /// </summary>
    public uint mSerialNumber;

    /// <summary>
    /// Provides the interface ID of an Infrastructure object.
    /// </summary>
    public byte mInterfaceID;

    /// <summary>
    /// Before V5 this is a whole value, STATUS__ACTIVE or STATUS__INACTIVE; in V5 it is a bit set
    /// laid out as Connectivity.
    /// </summary>
    public byte mConnectivityState;

    /// <summary>
    /// Provides the schedule state of an Infrastructure object.
    /// </summary>
    public byte mSynchronizationState;

    /// <summary>
    /// Bit positions match those tested by IsEthernetConnected (bit 0) and IsUwbConnected (bit 1);
    /// Synchronization below maps TX and RX the same way.
    /// </summary>
    [Flags]
    public enum Connectivity
    {
        None = 0,
        Ethernet = 1 << 0,
        UWB = 1 << 1,
        Both = Ethernet | UWB
    }

    [Flags]
    public enum Synchronization
    {
        None = 0,
        TX = 1 << 0,
        RX = 1 << 1,
        Both = TX | RX
    }

    /// <summary>
    /// Role values read before V5; IsSeeder compares against NODE_TYPE__SEEDER for those versions.
    /// </summary>
    public const byte NODE_TYPE__SEEDER = 0x01;
    public const byte NODE_TYPE__ANCHOR = 0x02;

    /// <summary>
    /// Role values used in V5. ROLE__LOW_POWER shares the value 1 with NODE_TYPE__SEEDER, so the
    /// meaning of a role byte depends on mVersion.
    /// </summary>
    public const byte ROLE__UNCONFIGURED = 0x00;
    public const byte ROLE__LOW_POWER = 0x01;
    public const byte ROLE__ANCHOR = 0x02;
    public const byte ROLE__SEEDER = 0x03;
    public const byte ROLE__DEFAULT_TAG = 0x04;

    /// <summary>
    /// STATUS__ACTIVE and STATUS__LOCKED are both 0x02, and the inactive and unlocked values are
    /// both 0x01; these are the whole-byte values compared before V5.
    /// </summary>
    public static byte STATUS__INACTIVE = 0x01;
    public static byte STATUS__ACTIVE = 0x02;

    public static byte STATUS__UNLOCKED = 0x01;
    public static byte STATUS__LOCKED = 0x02;

    // Provides the byte structure size for each Infrastructure message version.
    private const ushort SIZE_V1 = 0x11;
    /// <summary>
    /// V1 = 1 role + 4 serial + 12 coordinates = 17; V2 = 4 + 12 + 1 role + 1 connectivity = 18; V3
    /// adds the interface byte, giving 19; V4 adds the synchronization byte, giving 20; V5 has the
    /// same 20-byte layout.
    /// </summary>
    private const ushort SIZE_V2 = 0x12;
    private const ushort SIZE_V3 = 0x13;
    private const ushort SIZE_V4 = 0x14;
    private const ushort SIZE_V5 = 0x14;

    private InfrastructureVersion mVersion;

    enum InfrastructureVersion
    {
        V1,
        V2, 
        V3, 
        V4,
        V5
    }

    /// <summary>
    /// Provides a constructor for a new message.
    /// </summary>
    /// <param name="itemData">The array of bytes representing the message.</param>
    public CdpDataInfrastructure(byte[] itemData, ushort versionType)
    {
        // The version must be set before parsing, because every branch in
        // ReplaceWithBufferContents tests it; a type that matches no constant leaves mVersion at
        // its default V1.
        SetVersionType(versionType);
        mCoordinates = new CdpDataCoordinates();
        ReplaceWithBufferContents(itemData);
    }

    /// <summary>
    /// Provides a constructor for a new message.
    /// </summary>
    public CdpDataInfrastructure()
    {
        // mVersion stays at its default V1, so ConvertToByteArray on this object writes the V1
        // layout.
        mCoordinates = new CdpDataCoordinates();
        mRole = 0;
        mSerialNumber = 0;
        mInterfaceID = 0;
    }

    /// <summary>
    /// Stores the given coordinates object itself rather than a copy, so later changes to it show
    /// here. The version is applied last; an unknown versionType leaves the current mVersion
    /// unchanged. activeState and lockState default to 0x02, which reads as active and locked
    /// before V5.
    /// </summary>
    public void SetData(
        ushort versionType,
        CdpDataCoordinates coordinates,
        byte nodeType,
        uint serialNumber,
        byte interfaceID = 0x00,
        byte activeState = 0x02,
        byte lockState = 0x02)
    {
        mRole = nodeType;
        mSerialNumber = serialNumber;
        mCoordinates = coordinates;
        mInterfaceID = interfaceID;
        mConnectivityState = activeState;
        mSynchronizationState = lockState;

        SetVersionType(versionType);
    }

    /// <summary>
    /// Provides a "reset" to the infrastructure message, allowing to reuse the message object for a different message.
    /// </summary>
    /// <param name="itemData">The array of bytes representing the message.</param>
    public void ReplaceWithBufferContents(byte[] itemData)
    {
        int index = 0;

        // V1 puts the role byte first and has no interface, connectivity or synchronization bytes.
        if (IsVersion1())
        {
            mRole = itemData[index];
            index++;

            mSerialNumber = BitConverter.ToUInt32(itemData, index);
            index += 4;
            mCoordinates = new CdpDataCoordinates(itemData, index);
            index += CdpDataCoordinates.SIZE;
        
            // V1 carries no state bytes, so the node is reported as active and locked, with
            // interface 0.
            mConnectivityState = CdpDataInfrastructure.STATUS__ACTIVE;
            mSynchronizationState = CdpDataInfrastructure.STATUS__LOCKED;
            mInterfaceID = 0x00;
        }
        else
        {
            mSerialNumber = BitConverter.ToUInt32(itemData, index);
            index += 4;

            // V2 has no interface byte. From V3 on it sits at offset 4, which moves the
            // coordinates from offset 4 to 5.
            if (IsVersion2())
            {
                mInterfaceID = 0x00;
            }
            else
            {
                mInterfaceID = itemData[index];
                index++;
            }

            // Reads three int32 millimetre values and scales each by 0.001 into metres; 1500
            // becomes 1.5.
            mCoordinates = new CdpDataCoordinates(itemData, index);

            index += CdpDataCoordinates.SIZE;

            mRole = itemData[index];
            index++;

            mConnectivityState = itemData[index];
            index++;

            // Only V4 and V5 carry a synchronization byte; V2 and V3 default to STATUS__LOCKED.
            if (IsVersion4() || IsVersion5())
            {
                mSynchronizationState = itemData[index];
                index++;
            }  
            else
            {
                mSynchronizationState = CdpDataInfrastructure.STATUS__LOCKED;
            }
                
        }
    }

    /// <summary>
    /// Provides an array of bytes representing an infrastructure object.
    /// </summary>
    /// <returns>The array of bytes.</returns>
    public byte[] ConvertToByteArray()
    {
        // Writes the fields, in host byte order, in the same order ReplaceWithBufferContents reads
        // them for each version. Coordinates go back to rounded int32 millimetres, so 1.5 m is
        // written as 1500.
        switch (mVersion)
        {
            // Connectivity and synchronization are not written for V1, which matches the parse
            // that fills them with defaults.
            case InfrastructureVersion.V1:
                byte[] roleBytes1 = { mRole };
                byte[] serialBytes1 = BitConverter.GetBytes(mSerialNumber);
                byte[] coordinates1 = mCoordinates.ConvertToByteArray();
                return Enumerable.Concat(Enumerable.Concat(roleBytes1, serialBytes1), coordinates1).ToArray();

            case InfrastructureVersion.V2:
                byte[] serialBytes2 = BitConverter.GetBytes(mSerialNumber);
                byte[] coordinates2 = mCoordinates.ConvertToByteArray();
                byte[] roleBytes2 = { mRole };
                byte[] connectivityBytes2 = { mConnectivityState };
                return Enumerable.Concat(Enumerable.Concat(Enumerable.Concat(serialBytes2, coordinates2), roleBytes2), connectivityBytes2).ToArray();

            case InfrastructureVersion.V3:
                byte[] serialBytes3 = BitConverter.GetBytes(mSerialNumber);
                byte[] interfaceIdByte = { mInterfaceID };
                byte[] coordinates3 = mCoordinates.ConvertToByteArray();
                byte[] roleBytes3 = { mRole };
                byte[] connectivityBytes3 = { mConnectivityState };
                return Enumerable.Concat(Enumerable.Concat(Enumerable.Concat(Enumerable.Concat(serialBytes3, interfaceIdByte), coordinates3), roleBytes3), connectivityBytes3).ToArray();
            // V4 and V5 share one 20-byte layout; only the meaning of the state and role bytes
            // differs.
            case InfrastructureVersion.V4:
            case InfrastructureVersion.V5:
                byte[] serialBytes4 = BitConverter.GetBytes(mSerialNumber);
                byte[] interfaceIdByte4 = { mInterfaceID };
                byte[] coordinates4 = mCoordinates.ConvertToByteArray();
                byte[] roleBytes4 = { mRole };
                byte[] connectivityBytes4 = { mConnectivityState };
                byte[] synchronizationBytes4 = { mSynchronizationState };
                return Enumerable.Concat(Enumerable.Concat(Enumerable.Concat(Enumerable.Concat(Enumerable.Concat(serialBytes4, interfaceIdByte4), coordinates4), roleBytes4), connectivityBytes4), synchronizationBytes4).ToArray();
            default:
                return null;
        }
    }

    void SetVersionType(ushort versionType)
    {
        if (versionType == TYPE_V1)
        {
            mVersion = CdpDataInfrastructure.InfrastructureVersion.V1;
        }
        else if (versionType == TYPE_V2)
        {
            mVersion = CdpDataInfrastructure.InfrastructureVersion.V2;
        }
        else if (versionType == TYPE_V3)
        {
            mVersion = CdpDataInfrastructure.InfrastructureVersion.V3;
        }
        else if (versionType == TYPE_V4)
        {
            mVersion = CdpDataInfrastructure.InfrastructureVersion.V4;
        }
        else if (versionType == TYPE_V5)
        {
            mVersion = CdpDataInfrastructure.InfrastructureVersion.V5;
        }
    }

    /// <summary>
    /// Inverse of SetVersionType: returns the type constant that matches mVersion, and so the
    /// layout ConvertToByteArray produces.
    /// </summary>
    public ushort GetCdpTypeFromVersion()
    {
        switch (mVersion)
        {
            case InfrastructureVersion.V1:
                return TYPE_V1;
            case InfrastructureVersion.V2:
                return TYPE_V2;
            case InfrastructureVersion.V3:
                return TYPE_V3;
            case InfrastructureVersion.V4:
                return TYPE_V4;
            case InfrastructureVersion.V5:
                return TYPE_V5;
            default:
                return 0;
        }
    }

    bool IsVersion1()
    {
        return mVersion == InfrastructureVersion.V1;
    }

    bool IsVersion2()
    {
        return mVersion == InfrastructureVersion.V2;
    }

    bool IsVersion3()
    {
        return mVersion == InfrastructureVersion.V3;
    }

    bool IsVersion4()
    {
        return mVersion == InfrastructureVersion.V4;
    }

    bool IsVersion5()
    {
        return mVersion == InfrastructureVersion.V5;
    }

    /// <summary>
    /// Tests one bit, with bitPos counted from 0 at the low end: value 0x03 with bitPos 1 masks
    /// with 0x02 and gives true.
    /// </summary>
    bool BitIsSet(byte value, int bitPos)
    {
        return (value & (1 << bitPos)) != 0;
    }

    public bool IsEthernetConnected()
    {
        // Before V5, Ethernet and UWB both read as connected exactly when the whole byte equals
        // STATUS__ACTIVE (0x02).
        if (!this.IsVersion5()) return mConnectivityState == STATUS__ACTIVE;

        // In V5, 0x03 means both links, while 0x02 means UWB only.
        return BitIsSet(mConnectivityState, 0);
    }

    public bool IsUwbConnected()
    {
        if (!this.IsVersion5()) return mConnectivityState == STATUS__ACTIVE;

        return BitIsSet(mConnectivityState, 1);
    }

    /// <summary>
    /// Before V5, TX and RX both follow one whole-byte comparison with STATUS__LOCKED; in V5, TX is
    /// bit 0 and RX is bit 1.
    /// </summary>
    public bool IsTxSynchronized()
    {
        if (!this.IsVersion5()) return mSynchronizationState == STATUS__LOCKED;

        return BitIsSet(mSynchronizationState, 0);
    }

    public bool IsRxSynchronized()
    {
        if (!this.IsVersion5()) return mSynchronizationState == STATUS__LOCKED;

        return BitIsSet(mSynchronizationState, 1);
    }

    public bool IsSeeder()
    {
        // Before V5 the seeder code is NODE_TYPE__SEEDER (1); in V5 it is ROLE__SEEDER (3), and 1
        // then means low power.
        if (!this.IsVersion5()) return (mRole == NODE_TYPE__SEEDER);

        return (mRole == ROLE__SEEDER);
    }

    public bool IsAnchorInfrastructure()
    {
        // Every pre-V5 record counts as anchor infrastructure whatever its role byte; in V5 only
        // the seeder and anchor roles do.
        if (!this.IsVersion5()) return true;

        return mRole == ROLE__SEEDER || mRole == ROLE__ANCHOR;
    }

    public bool IsUnconfigured()
    {
        return (mRole == ROLE__UNCONFIGURED);
    }

    /// <summary>
    /// Validates the message size.
    /// </summary>
    /// <param name="dataSize">The size of the message.</param>
    /// <param name="versionType">The version value of the message.</param>
    /// <returns></returns>
    public static bool SizeIsValid(ushort dataSize, ushort versionType)
    {
        // All five versions require an exact length match; unknown types fail.
        switch (versionType)
        {
            case TYPE_V1:
                return (dataSize == SIZE_V1);
            case TYPE_V2:
                return (dataSize == SIZE_V2);
            case TYPE_V3:
                return (dataSize == SIZE_V3);
            case TYPE_V4:
                return (dataSize == SIZE_V4);
            case TYPE_V5:
                return (dataSize == SIZE_V5);
            default:
                return false;
        }
    }
}
