/*
 * Reads a 5-byte record: a serial number at offset 0 and a flags byte at offset 4.
 */
using Godot;
using System;
using System.Buffers.Binary;
using SharpGLTF.Schema2;
using System.Data.SqlTypes;


public class CdpClearDeviceColor
{
    public const int TYPE = 0x80da;

    public uint mSerialNumber;
    public byte mFlags;

    private const ushort SIZE = 0x05;

    public CdpClearDeviceColor(byte[] itemData)
    {
        ReplaceWithBufferContents(itemData);
    }

    public CdpClearDeviceColor()
    {
        mSerialNumber = 0;
        mFlags = 0;
    }

    public void ReplaceWithBufferContents(byte[] itemData)
    {
        mSerialNumber = BitConverter.ToUInt32(itemData, 0x0);
        mFlags = itemData[0x4];
    }

    /// <summary>
    /// versionType is ignored.
    /// </summary>
    public static bool SizeIsValid(ushort dataSize, ushort versionType)
    {
        return (dataSize == SIZE);
    }

    /// <summary>
    /// True when the top flag bit, 0x80, is set; flags 0x81 gives true.
    /// </summary>
    public bool IsClearAll()
    {
        return ((mFlags & 0x80) != 0);
    }
}
