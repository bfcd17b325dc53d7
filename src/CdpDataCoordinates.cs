using Godot;
using System;
using System.Buffers.Binary;
using System.Data;
using System.Linq;
using SharpGLTF.Schema2;
using System.Data.SqlTypes;


/// <summary>
/// Provides a CDP Coordinates message.
/// </summary>
public class CdpDataCoordinates
{
    /// <summary>
    /// Provides the byte structure size of a Coordinates message.
    /// </summary>
    public const int SIZE = 0xC;

    /// <summary>
    /// The X-Axis (Pitch) coordinate.
    /// </summary>
    public float mX;

    /// <summary>
    /// The Y-Axis (Roll) coordinate.
    /// </summary>
    public float mY;

    /// <summary>
    /// The Z-Axis (Yaw) coordinate.
    /// </summary>
    public float mZ;

    /// <summary>
    /// The scalar value to convert coordinates into meters.
    /// </summary>
    private const float CDP_COORDINATE_TO_SCREEN_SCALAR_CONVERSION = 0.001f;

    /// <summary>
    /// The view rotation that the Heads-Up Display (HUD) expects.  Required due to the x, y and z coordinate mixture between
    /// a CDP message and what the HUD expects.  Converts from a right-handed coordinate system to a left-handed coordinate system.
    /// </summary>
    private const float VIEW_ROTATION = (-(float)Math.PI / 2.0f);

    /// <summary>
    /// Provides a constructor for a new message.
    /// </summary>
    /// <param name="dataItem">The array of bytes representing the message.</param>
    public CdpDataCoordinates(byte[] dataItem)
    {
        this.ReplaceWithBufferContents(dataItem, 0);
    }

    /// <summary>
    /// Provides a constructor for a new message.
    /// </summary>
    /// <param name="dataItem">The array of bytes representing the message.</param>
    /// <param name="index">The starting point of the coordinates message found in the array of bytes.</param>
    public CdpDataCoordinates(byte[] dataItem, int index)
    {
        this.ReplaceWithBufferContents(dataItem, index);
    }

    /// <summary>
    /// Provides a constructor for a new message.
    /// </summary>
    public CdpDataCoordinates()
    {
        this.mX = 0.0f;
        this.mY = 0.0f;
        this.mZ = 0.0f;
    }

    /// <summary>
    /// Provides an array of bytes representing a coordinates object.
    /// </summary>
    /// <returns>The array of bytes.</returns>
    public byte[] ConvertToByteArray()
    {
        // The metre values are written back as the int32 millimetres they were read from.
        byte[] coordinateBytesX = BitConverter.GetBytes((int)Math.Round(this.mX / CDP_COORDINATE_TO_SCREEN_SCALAR_CONVERSION));
        byte[] coordinateBytesY = BitConverter.GetBytes((int)Math.Round(this.mY / CDP_COORDINATE_TO_SCREEN_SCALAR_CONVERSION));
        byte[] coordinateBytesZ = BitConverter.GetBytes((int)Math.Round(this.mZ / CDP_COORDINATE_TO_SCREEN_SCALAR_CONVERSION));

        return Enumerable.Concat(Enumerable.Concat(coordinateBytesX, coordinateBytesY), coordinateBytesZ).ToArray();
    }

    /// <summary>
    /// Provides a "reset" to the coordinates message, allowing to reuse the message object for a different message.
    /// </summary>
    /// <param name="dataItem">The array of bytes representing the message.</param>
    /// <param name="index">The starting point of the coordinates message found in the array of bytes.</param>
    public void ReplaceWithBufferContents(byte[] dataItem, int index)
    {
        // Each axis is read as int32 millimetres and stored in metres. Example: 2500 becomes 2.5.
        this.mX = BitConverter.ToInt32(dataItem, index) * CDP_COORDINATE_TO_SCREEN_SCALAR_CONVERSION;
        index += 4;

        this.mY = BitConverter.ToInt32(dataItem, index) * CDP_COORDINATE_TO_SCREEN_SCALAR_CONVERSION;
        index += 4;

        this.mZ = BitConverter.ToInt32(dataItem, index) * CDP_COORDINATE_TO_SCREEN_SCALAR_CONVERSION;
        index += 4;
    }

    /// <summary>
    /// Provides the coordinates in a Vector3 format.
    /// </summary>
    /// <returns></returns>
    public Vector3 ConvertToVector3()
    {
        // The axes are reordered (Y, Z, X) into Godot's layout. VIEW_ROTATION is not applied here.
        return new Vector3(mY, mZ, mX);
    }
}
