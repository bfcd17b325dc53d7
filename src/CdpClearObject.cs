using Godot;
using System;
using System.Buffers.Binary;
using System.Data;
using System.Text;
using SharpGLTF.Schema2;
using System.Data.SqlTypes;


/// <summary>
/// Provides a CDP Clear Object message.
/// </summary>
public class CdpClearObject
{
    /// <summary>
    /// Provides the unique "type" value for a Clear Object message.
    /// </summary>
    public const int TYPE = 0x80de;

    /// <summary>
    /// Provides the byte structure size of a Clear Object message.
    /// </summary>
    public const int SIZE = 0x32;

    /// <summary>
    /// Provides the element name.
    /// </summary>
    public string mName;

    /// <summary>
    /// Provides a constructor for a new message.
    /// </summary>
    /// <param name="itemData">The array of bytes representing the message.</param>
    public CdpClearObject(byte[] itemData)
    {
        // The name is a fixed 50-byte ASCII field padded with NULs, which are trimmed. The buffer
        // must hold at least SIZE bytes or this throws.
        mName = System.Text.Encoding.ASCII.GetString(itemData, 0, SIZE).TrimEnd('\0');
    }

    /// <summary>
    /// Validates the message size.
    /// </summary>
    /// <param name="dataSize">The size of the message.</param>
    /// <param name="versionType">The version value of the message.</param>
    /// <returns></returns>
    public static bool SizeIsValid(ushort dataSize, ushort versionType)
    {
        return (dataSize == SIZE);
    }
}
