/*
 * Decodes one accelerometer record from a byte array into public fields. A numeric type code
 * selects one of three layouts. A caller can check a record's length against its code with
 * SizeIsValid before constructing. The constructor stores the version first and then calls
 * ReplaceWithBufferContents, which reads each field with BitConverter in host byte order. Versions
 * 2 and 3 share one layout, which has a 4-byte serial number in front of the version 1 fields.
 */
using System;

public class CdpDataAccelerometer {
	public const ushort TYPE_V1 = 297;
	public const ushort TYPE_V2 = 313;
	public const ushort TYPE_V3 = 378;
	/// <summary>
	/// Each size is the byte total of its layout: 8 time bytes, 3 × 4 axis bytes and 1 scale byte
	/// make 21. Versions 2 and 3 add 4 serial bytes, for 25.
	/// </summary>
	private const ushort SIZE_V1 = 21;
	private const ushort SIZE_V2 = 25;
	private const ushort SIZE_V3 = 25;
	private AccelerometerVersion mVersion;

	public uint mSerialNumber; // version 2 and 3
	public ulong mNetworkTime;
	public int mX;
	public int mY;
	public int mZ;
	public byte mScale;

	public CdpDataAccelerometer(byte[] itemData, ushort versionType) {
		// A type code that matches none of the three leaves mVersion at its enum default, V1, so
		// the buffer is read with the version 1 layout.
		if (versionType == TYPE_V1)
			mVersion = AccelerometerVersion.V1;
		else if (versionType == TYPE_V2)
			mVersion = AccelerometerVersion.V2;
		else if (versionType == TYPE_V3)
			mVersion = AccelerometerVersion.V3;
		ReplaceWithBufferContents(itemData);
	}

	public CdpDataAccelerometer() {
		mSerialNumber = 0;
		mX = 0;
		mY = 0;
		mZ = 0;
		mNetworkTime = 0;
		mScale = 0;
	}

	/// <summary>
	/// Fields are read strictly in wire order, and index advances by each field's width, so moving
	/// one read shifts every later field. BitConverter throws if the array is shorter than the
	/// selected layout.
	/// </summary>
	public void ReplaceWithBufferContents(byte[] itemData) {
		int index = 0;
		if (IsVersion2() || IsVersion3()) {
			mSerialNumber = BitConverter.ToUInt32(itemData, index);
			index += 4;
		}
		mNetworkTime = BitConverter.ToUInt64(itemData, index);
		index += 8;
		mX = BitConverter.ToInt32(itemData, index);
		index += 4;
		mY = BitConverter.ToInt32(itemData, index);
		index += 4;
		mZ = BitConverter.ToInt32(itemData, index);
		index += 4;
		mScale = itemData[index];
		index += 1;
	}

	public bool IsVersion1() { return mVersion == AccelerometerVersion.V1; }
	public bool IsVersion2() { return mVersion == AccelerometerVersion.V2; }
	public bool IsVersion3() { return mVersion == AccelerometerVersion.V3; }

	public static bool SizeIsValid(ushort dataSize, ushort versionType) {
		switch (versionType) {
		case TYPE_V1: return dataSize == SIZE_V1;
		case TYPE_V2: return dataSize == SIZE_V2;
		case TYPE_V3: return dataSize == SIZE_V3;
		default: return false;
		}
	}

	private enum AccelerometerVersion {
		V1,
		V2,
		V3,
	}

	public static ulong ACCELEROMETER__SCALE_MAX = 0x7fffffff;
}
