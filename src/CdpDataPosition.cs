using Godot;
using System;
using System.Buffers.Binary;
using System.Data;
using System.Linq;
using SharpGLTF.Schema2;
using System.Data.SqlTypes;

/// <summary>
/// Provides a CDP Position message.
/// </summary>
public class CdpDataPosition
{
	/// <summary>
	/// Provides the unique "type" value and version for a Position message.
	/// </summary>
	public const ushort TYPE_V1 = 0x100;
	/// <summary>
	/// Each version changes the field order, not only appends fields, so parse and serialize must
	/// branch identically.
	/// </summary>
	public const ushort TYPE_V2 = 0x12F;
	public const ushort TYPE_V3 = 0x135;

	/// <summary>
	/// Provides the serial number of the object.
	/// </summary>
	public uint mSerialNumber;

	/// <summary>
	/// Provides the X, Y and Z coordinates of an organized position object.
	/// </summary>
	public CdpDataCoordinates mCoordinates;

	/// <summary>
	/// Provides the quality value of the position object.
	/// </summary>
	public ushort mQuality;

	/// <summary>
	/// Provides the number of anchors used in calculation of the position.
	/// </summary>
	public byte mAnchorsUsed;

	/// <summary>
	/// Provides bitmasked value of flags, primarily used when uart sleep is determined.
	/// </summary>
	public byte mFlags;

	/// <summary>
	/// Provides the amount of smoothing applied to the displayed values.
	/// </summary>
	public ushort mSmoothing;

	/// <summary>
	/// Provides the position sequence identifier.
	/// </summary>
	public ushort mSequence;

	/// <summary>
	/// The NTP (Gnt) value is the network timestamp in increments of 1/1024 seconds.
	/// </summary>
	public ulong mGnt;

	/// <summary>
	/// Provides the byte structure size for each Position message version.
	/// </summary>
	private const ushort SIZE_V1 = 0x18;
	/// <summary>
	/// V1 is coordinates, quality, anchors, flags, smoothing, sequence and a 4-byte gnt (24 bytes).
	/// V2 moves an 8-byte gnt to the front and drops the sequence (26). V3 also prefixes the serial
	/// (30).
	/// </summary>
	private const ushort SIZE_V2 = 0x1A;
	private const ushort SIZE_V3 = 0x1E;

	private PositionVersion mVersion;

	enum PositionVersion
	{
		V1,
		V2,
		V3
	}

	/// <summary>
	/// Provides a constructor for a new message.
	/// </summary>
	/// <param name="itemData">The array of bytes representing the message.</param>
	public CdpDataPosition(byte[] itemData, ushort versionType)
	{
		// An unknown versionType leaves the default V1.
		if (versionType == TYPE_V1)
		{
			mVersion = CdpDataPosition.PositionVersion.V1;
		}
		else if (versionType == TYPE_V2)
		{
			mVersion = CdpDataPosition.PositionVersion.V2;
		}
		else if (versionType == TYPE_V3)
		{
			mVersion = CdpDataPosition.PositionVersion.V3;
		}

		mCoordinates = new CdpDataCoordinates();
		ReplaceWithBufferContents(itemData);
	}

	/// <summary>
	/// Provides a constructor for a new message.
	/// </summary>
	public CdpDataPosition(ushort versionType)
	{
		this.mCoordinates = new CdpDataCoordinates();
		this.mQuality = 0;
		this.mAnchorsUsed = 0;
		this.mFlags = 0;
		this.mSmoothing = 0;
		this.mSequence = 0;
		this.mGnt = 0;
		this.mSerialNumber = 0;

		if (versionType == TYPE_V1)
		{
			mVersion = CdpDataPosition.PositionVersion.V1;
		}
		else if (versionType == TYPE_V2)
		{
			mVersion = CdpDataPosition.PositionVersion.V2;
		}
		else if (versionType == TYPE_V3)
		{
			mVersion = CdpDataPosition.PositionVersion.V3;
		}
	}

	/// <summary>
	/// The version is not changed here, so the constructor's version chooses the layout used by
	/// ConvertToByteArray. The coordinates are stored by reference.
	/// </summary>
	public void SetData(
		uint serialNumber,
		CdpDataCoordinates coordinates, 
		ushort quality, 
		byte anchors, 
		ushort smoothing,
		ushort sequence,
		ulong gnt)
	{
		this.mSerialNumber = serialNumber;
		this.mCoordinates = coordinates;
		this.mQuality = quality;
		this.mAnchorsUsed = anchors;
		this.mSmoothing = smoothing;
		this.mSequence = sequence;
		this.mGnt = gnt;
	}


	/// <summary>
	/// Provides an array of bytes representing an position object.
	/// </summary>
	/// <returns>The array of bytes.</returns>
	public byte[] ConvertToByteArray()
	{
		byte[] coordinates = this.mCoordinates.ConvertToByteArray();
		byte[] quality = BitConverter.GetBytes(this.mQuality);
		byte[] anchorsUsed = { this.mAnchorsUsed };
		byte[] flags = { this.mFlags };
		byte[] smoothing = BitConverter.GetBytes(this.mSmoothing);
		byte[] sequence = BitConverter.GetBytes(this.mSequence);
		byte[] gnt = BitConverter.GetBytes(this.mGnt);
		byte[] serialNumberBytes = BitConverter.GetBytes(this.mSerialNumber);

		// These branches mirror the field order in ReplaceWithBufferContents; changing either one
		// alone breaks round trips.
		if (IsVersion3())
		{
			return Enumerable.Concat(Enumerable.Concat(Enumerable.Concat(Enumerable.Concat(Enumerable.Concat(Enumerable.Concat(
									serialNumberBytes, gnt), coordinates), quality), anchorsUsed), flags), smoothing).ToArray();
		}
		else if (IsVersion2())
		{
			return Enumerable.Concat(Enumerable.Concat(Enumerable.Concat(Enumerable.Concat(Enumerable.Concat(gnt, coordinates), quality), anchorsUsed), flags), smoothing).ToArray();
		}

		// The V1 gnt is written as 4 bytes, as it is read.
		return Enumerable.Concat(Enumerable.Concat(Enumerable.Concat(Enumerable.Concat(Enumerable.Concat(Enumerable.Concat(coordinates, quality), anchorsUsed), flags), smoothing), sequence), BitConverter.GetBytes((uint)this.mGnt)).ToArray();
	}

	/// <summary>
	/// Provides a "reset" to the organized position message, allowing to reuse the message object for a different message.
	/// </summary>
	/// <param name="itemData">The array of bytes representing the message.</param>
	public void ReplaceWithBufferContents(byte[] itemData)
	{
		int index = 0;

		if (IsVersion3())
		{
			this.mSerialNumber = BitConverter.ToUInt32(itemData, index);
			index += 0x4;
		}

		if (IsVersion2() || IsVersion3())
		{
			this.mGnt = BitConverter.ToUInt64(itemData, index);
			index += 0x8;

			// V2 and V3 have no sequence field, so it is zeroed.
			this.mSequence = 0;
		}
		
		this.mCoordinates = new CdpDataCoordinates(itemData, index);
		index += CdpDataCoordinates.SIZE;

		this.mQuality = BitConverter.ToUInt16(itemData, index);
		index += 0x2;

		this.mAnchorsUsed = itemData[index];
		index++;

		this.mFlags = itemData[index];
		index++;

		this.mSmoothing = BitConverter.ToUInt16(itemData, index);
		index += 0x2;

		if (IsVersion1())
		{
			this.mSequence = BitConverter.ToUInt16(itemData, index);
			index += 0x2;

			// V1 carries only a 32-bit timestamp, which is widened into mGnt.
			this.mGnt = BitConverter.ToUInt32(itemData, index);
			index += 0x4;
		}
	}

	public bool IsVersion1()
	{
		return mVersion == PositionVersion.V1;
	}

	public bool IsVersion2()
	{
		return mVersion == PositionVersion.V2;
	}

	public bool IsVersion3()
	{
		return mVersion == PositionVersion.V3;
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
			case TYPE_V1:
				return (dataSize == SIZE_V1);
			case TYPE_V2:
				return (dataSize == SIZE_V2);
			case TYPE_V3:
				return (dataSize == SIZE_V3);
			default:
				return false;
		}
	}
}
