using Godot;
using System;
using System.Buffers.Binary;
using SharpGLTF.Schema2;
using System.Data.SqlTypes;

public class CdpDataBoundingZone
{
    /// <summary>
    /// Identifies a type as a Bounding Zone version 1 message.
    /// </summary>
    public const int TYPE__V1 = 0x162;

    /// <summary>
    /// Identifies a type as a Bounding Zone with box shape version 2 message.
    /// </summary>
    public const int TYPE__BOX = 0x16A;

    /// <summary>
    /// Identifies a type as a Bounding Zone with cylinder shape version 2 message.
    /// </summary>
    public const int TYPE__CYLINDER = 0x16B;

    /// <summary>
    /// Identifies an invalid shape type.
    /// </summary>
    public const byte SHAPE__INVALID = 0x00;

    /// <summary>
    /// Identifies a Bounding Zone with box shape determined by Shape Type value == 0x0001.
    /// </summary>
    public const byte SHAPE__BOX = 0x01;

    /// <summary>
    /// Identifies a Bounding Zone with cylinder shape determined by Shape Type value == 0x0002.
    /// </summary>
    public const byte SHAPE__CYLINDER = 0x02;

    /// <summary>
    /// Identifies the start position of the shape data in bytes, following the Shape Type value.
    /// </summary>
    public const int V1_SHAPE_START_INDEX = 0x2;

    // Byte size of a Bounding Zone message.
    private const int SIZE__V1 = 0x16;
    /// <summary>
    /// Box is six int32 bounds (24 bytes). Cylinder is five int32 values (20 bytes). V1 adds a
    /// 2-byte shape prefix and is checked only as a minimum.
    /// </summary>
    private const int SIZE__BOX = 0x18;
    private const int SIZE__CYLINDER = 0x14;

    // Represents value in meters.  Measured used for all values is millimeters.  
    // e.g. 1 Meter = 1,000 millimeters.
    private const float MM_PER_M = 1000.0f;

    private short mShapeType;
    private Vector3 mScaleVector;
    private Vector3 mPositionVector;

    /// <summary>
    /// Provides a constructor for a new message.
    /// </summary>
    /// <param name="itemData">The array of bytes representing the message.</param>
    /// <param name="type">The type value of the message.</param>
    public CdpDataBoundingZone(byte[] itemData, ushort type)
    {
        // V2 types carry the shape in the type itself, so the data starts at 0. V1 reads the shape
        // from the first two bytes and starts the data after them.
        if (type == TYPE__CYLINDER)
        {
            mShapeType = SHAPE__CYLINDER;
            CylinderInfo(itemData, 0);
        }
        else if (type == TYPE__BOX)
        {
            mShapeType = SHAPE__BOX;
            BoxInfo(itemData, 0);
        }
        else
        {
            mShapeType = BitConverter.ToInt16(itemData, 0);

            // Parse a Bounding Zone box message.  Box message identified by shape.
            // A box needs more data than the V1 minimum, which only fits a cylinder.
            if (mShapeType == SHAPE__BOX && itemData.Length >= V1_SHAPE_START_INDEX + SIZE__BOX)
            {
                BoxInfo(itemData, V1_SHAPE_START_INDEX);
            }
            // Parse a Bounding Zone cylinder message.  Cylinder message identified by shape.
            else if (mShapeType == SHAPE__CYLINDER)
            {
                CylinderInfo(itemData, V1_SHAPE_START_INDEX);
            }
            else
            {
                // Set all public properties to 0.
                mShapeType = CdpDataBoundingZone.SHAPE__INVALID;
                // An unknown V1 shape, or a box too short for its bounds, yields SHAPE__INVALID
                // with zero scale and position instead of throwing.
                mScaleVector = new Vector3(0f, 0f, 0f);
                mPositionVector = new Vector3(0f, 0f, 0f);
            }
        }
    }

    /// <summary>
    /// Provides the box scale and dimensions.
    /// </summary>
    /// <param name="itemData">The array of bytes representing the message.</param>
    /// <param name="start_index">The starting index of the box data in the array of bytes.</param>
    public void BoxInfo(byte[] itemData, int start_index = 0)
    {
        int index = start_index;

        // int xMin represents the minimum x value of the bounding box in millimeters.
        int xMin = BitConverter.ToInt32(itemData, index);
        index += 4;

        // int yMin represents the minimum y value of the bounding box in millimeters.
        int yMin = BitConverter.ToInt32(itemData, index);
        index += 4;

        // int zMin represents the minimum z value of the bounding box in millimeters.
        int zMin = BitConverter.ToInt32(itemData, index);
        index += 4;

        // int xMax represents the maximum x value of the bounding box in millimeters.
        int xMax = BitConverter.ToInt32(itemData, index);
        index += 4;

        // int yMax represents the maximum y value of the bounding box in millimeters.
        int yMax = BitConverter.ToInt32(itemData, index);
        index += 4;

        // int zMax represents the maximum z value of the bounding box in millimeters.
        int zMax = BitConverter.ToInt32(itemData, index);

        // float xDistance represents the width across the bounding box in meters.
        float xDistance = (xMax - xMin) / MM_PER_M;

        // float yDistance represents the extent along the y-axis of the bounding box in meters.
        float yDistance = (yMax - yMin) / MM_PER_M;

        // float zDistance represents the extent along the z-axis of the bounding box in meters.
        float zDistance = (zMax - zMin) / MM_PER_M;

        // float xAxis represents the center coordinate along the x-axis in meters.
        float xPosition = (xMin / MM_PER_M) + (xDistance / 2.0f);

        // float yAxis represents the center coordinate along the y-axis in meters.
        float yPosition = (yMin / MM_PER_M) + (yDistance / 2.0f);

        // float zAxis represents the center coordinate along the z-axis in meters.
        float zPosition = (zMin / MM_PER_M) + (zDistance / 2.0f);

        // The message's y and z are swapped into the Godot vector, so message z becomes the
        // vertical axis. Example: xMin 1000, xMax 3000 gives scale 2 m and center 2 m.
        mScaleVector = new Vector3(xDistance, zDistance, yDistance);
        mPositionVector = new Vector3(xPosition, zPosition, yPosition);
    }

    /// <summary>
    /// Provides the cylinder scale and dimensions.
    /// </summary>
    /// <param name="itemData">The array of bytes representing the message.</param>
    /// <param name="start_index">The starting index of the cylinder data in the array of bytes.</param>
    public void CylinderInfo(byte[] itemData, int start_index = 0)
    {
        int index = start_index;

        // int centerX represents the center (x) of the cylinder in millimeters.
        int centerX = BitConverter.ToInt32(itemData, index);
        index += 4;

        // int bottom represents the lowest point across the cylinder in millimeters.
        int bottom = BitConverter.ToInt32(itemData, index);
        index += 4;

        // int centerZ represents the center (z) of the cylinder in millimeters.
        int centerZ = BitConverter.ToInt32(itemData, index);
        index += 4;

        // int radius represents the radius the cylinder in millimeters.
        int radius = BitConverter.ToInt32(itemData, index);
        index += 4;

        // int height represents the height of the cylinder in millimeters.
        int height = BitConverter.ToInt32(itemData, index);

        // float xDistance represents the width across the cylinder in meters.
        float xDistance = (radius * 2) / MM_PER_M;

        // float yDistance represents half the height of the cylinder in meters.
        float yDistance = (height / 2) / MM_PER_M;

        // float zDistance represents the width across the cylinder in meters.
        float zDistance = (radius * 2) / MM_PER_M;

        // float xAxis represents the center coordinate along the x-axis in meters.
        float xPosition = centerX / MM_PER_M;

        // float yAxis represents the center coordinate along the y-axis in meters.
        float yPosition = (centerZ / MM_PER_M) + yDistance;

        // float zAxis represents the center coordinate along the z-axis in meters.
        float zPosition = bottom / MM_PER_M;

        // The height is halved with integer division before it is converted, so an odd height in
        // millimetres loses 0.5 mm. Example: height 3001 gives a y scale of 1.5.
        mScaleVector = new Vector3(xDistance, yDistance, zDistance);
        mPositionVector = new Vector3(xPosition, yPosition, zPosition);
    }

    /// <summary>
    /// Converts the int value representation of the Shape Type to its public property.
    /// </summary>
    /// <returns>The public int value for Shape Type.</returns>
    public short GetShapeType()
    {
        return mShapeType;
    }

    /// <summary>
    /// Provides the scale as a vector.
    /// </summary>
    /// <returns></returns>
    public Vector3 GetScaleVector()
    {
        return mScaleVector;
    }

    /// <summary>
    /// Provides the position as a vector.
    /// </summary>
    /// <returns></returns>
    public Vector3 GetPositionVector()
    {
        return mPositionVector;
    }

    /// <summary>
    /// Validates the message size.
    /// </summary>
    /// <param name="dataSize">The size of the message.</param>
    /// <param name="versionType">The version value of the message.</param>
    /// <returns></returns>
    public static bool SizeIsValid(ushort dataSize, ushort versionType)
    {
        switch (versionType)
        {
            case TYPE__V1:
                return (dataSize >= SIZE__V1);
            case TYPE__BOX:
                return (dataSize == SIZE__BOX);
            case TYPE__CYLINDER:
                // The cylinder's V2 size is exact; a longer payload is rejected.
                return (dataSize == SIZE__CYLINDER);
            default:
                return false;
        }
    }
}
