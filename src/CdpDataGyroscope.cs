/*
 * Decodes one gyroscope record from a byte array into public fields, with a numeric type code
 * selecting one of three layouts. The constructor sets the version and then parses, because
 * ReplaceWithBufferContents needs the version to know whether a serial number comes first.
 * SizeIsValid lets the length be checked per code beforehand.
 */
using System;

public class CdpDataGyroscope {
	public const ushort TYPE_V1 = 298;
	public const ushort TYPE_V2 = 314;
	public const ushort TYPE_V3 = 379;
	/// <summary>
	/// 8 time bytes, 3 × 4 axis bytes and a 2-byte scale make 22. Versions 2 and 3 add 4 serial
	/// bytes, for 26. The scale here is two bytes wide, unlike the accelerometer's one.
	/// </summary>
	private const ushort SIZE_V1 = 22;
	private const ushort SIZE_V2 = 26;
	private const ushort SIZE_V3 = 26;
	private GyroscopeVersion mVersion;

	public uint mSerialNumber; // version 2 and 3
	public ulong mNetworkTime;
	public int mX;
	public int mY;
	public int mZ;
	public ushort mScale;

	public CdpDataGyroscope(byte[] itemData, ushort versionType) {
		// An unmatched type code keeps the default V1, so the record is parsed without a serial
		// number.
		if (versionType == TYPE_V1)
			mVersion = GyroscopeVersion.V1;
		else if (versionType == TYPE_V2)
			mVersion = GyroscopeVersion.V2;
		else if (versionType == TYPE_V3)
			mVersion = GyroscopeVersion.V3;
		ReplaceWithBufferContents(itemData);
	}

	public CdpDataGyroscope() {
		mSerialNumber = 0;
		mX = 0;
		mY = 0;
		mZ = 0;
		mNetworkTime = 0;
		mScale = 0;
	}

	/// <summary>
	/// The offset advances by each field's width in wire order. A short array makes BitConverter
	/// throw partway through, leaving the earlier fields already overwritten.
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
		mScale = BitConverter.ToUInt16(itemData, index);
		index += 2;
	}

	public bool IsVersion1() { return mVersion == GyroscopeVersion.V1; }
	public bool IsVersion2() { return mVersion == GyroscopeVersion.V2; }
	public bool IsVersion3() { return mVersion == GyroscopeVersion.V3; }

	public static bool SizeIsValid(ushort dataSize, ushort versionType) {
		switch (versionType) {
		case TYPE_V1: return dataSize == SIZE_V1;
		case TYPE_V2: return dataSize == SIZE_V2;
		case TYPE_V3: return dataSize == SIZE_V3;
		default: return false;
		}
	}

	private enum GyroscopeVersion {
		V1,
		V2,
		V3,
	}

	public static ulong GYROSCOPE__SCALE_MAX = 0x7fffffff;
}
