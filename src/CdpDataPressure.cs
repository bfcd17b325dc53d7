/*
 * Decodes one pressure record: an optional serial number, a 64-bit time, a signed 32-bit pressure
 * and an unsigned 32-bit scale. The constructor sets the version from the type code before
 * parsing, because only version 2 carries the serial. SizeIsValid checks the expected length for
 * each code.
 */
using System;

public class CdpDataPressure {
	public const ushort TYPE_V1 = 300;
	public const ushort TYPE_V2 = 316;
	/// <summary>
	/// 8 time bytes, 4 pressure bytes and 4 scale bytes make 16. Version 2 prefixes 4 serial bytes,
	/// for 20.
	/// </summary>
	private const ushort SIZE_V1 = 16;
	private const ushort SIZE_V2 = 20;
	private PressureVersion mVersion;

	public uint mSerialNumber; // version 2
	public ulong mNetworkTime;
	public int mPressure;
	public uint mScale;

	public CdpDataPressure(byte[] itemData, ushort versionType) {
		// Any code other than TYPE_V2 leaves mVersion at its default, V1.
		if (versionType == TYPE_V1)
			mVersion = PressureVersion.V1;
		else if (versionType == TYPE_V2)
			mVersion = PressureVersion.V2;
		ReplaceWithBufferContents(itemData);
	}

	public CdpDataPressure() {
		mSerialNumber = 0;
		mPressure = 0;
		mScale = 0;
		mNetworkTime = 0;
	}

	public void ReplaceWithBufferContents(byte[] itemData) {
		int index = 0;
		// The serial is read only for version 2, which shifts the later fields by 4 bytes.
		if (IsVersion2()) {
			mSerialNumber = BitConverter.ToUInt32(itemData, index);
			index += 4;
		}
		mNetworkTime = BitConverter.ToUInt64(itemData, index);
		index += 8;
		mPressure = BitConverter.ToInt32(itemData, index);
		index += 4;
		mScale = BitConverter.ToUInt32(itemData, index);
		index += 4;
	}

	public bool IsVersion1() { return mVersion == PressureVersion.V1; }
	public bool IsVersion2() { return mVersion == PressureVersion.V2; }

	public static bool SizeIsValid(ushort dataSize, ushort versionType) {
		switch (versionType) {
		case TYPE_V1: return dataSize == SIZE_V1;
		case TYPE_V2: return dataSize == SIZE_V2;
		default: return false;
		}
	}

	private enum PressureVersion {
		V1,
		V2,
	}

	public static ulong PRESSURE__SCALE_MAX = 0x7fffffff;
}
