/*
 * Decodes one temperature record: an optional serial number, a 64-bit time, a signed 16-bit
 * temperature and a 16-bit scale. The constructor selects the version from the type code before
 * parsing, because only version 2 has the serial. SizeIsValid checks the length for each code.
 */
using System;

public class CdpDataTemperature {
	public const ushort TYPE_V1 = 302;
	public const ushort TYPE_V2 = 318;
	/// <summary>
	/// 8 time bytes, 2 temperature bytes and 2 scale bytes make 12. Version 2 adds 4 serial bytes,
	/// for 16.
	/// </summary>
	private const ushort SIZE_V1 = 12;
	private const ushort SIZE_V2 = 16;
	private TemperatureVersion mVersion;

	public uint mSerialNumber; // version 2
	public ulong mNetworkTime;
	public short mTemperature;
	public ushort mScale;

	public CdpDataTemperature(byte[] itemData, ushort versionType) {
		// A code that is neither constant keeps the default V1, so no serial is read.
		if (versionType == TYPE_V1)
			mVersion = TemperatureVersion.V1;
		else if (versionType == TYPE_V2)
			mVersion = TemperatureVersion.V2;
		ReplaceWithBufferContents(itemData);
	}

	public CdpDataTemperature() {
		mSerialNumber = 0;
		mTemperature = 0;
		mScale = 0;
		mNetworkTime = 0;
	}

	public void ReplaceWithBufferContents(byte[] itemData) {
		int index = 0;
		if (IsVersion2()) {
			mSerialNumber = BitConverter.ToUInt32(itemData, index);
			index += 4;
		}
		mNetworkTime = BitConverter.ToUInt64(itemData, index);
		index += 8;
		mTemperature = BitConverter.ToInt16(itemData, index);
		index += 2;
		mScale = BitConverter.ToUInt16(itemData, index);
		index += 2;
	}

	public bool IsVersion1() { return mVersion == TemperatureVersion.V1; }
	public bool IsVersion2() { return mVersion == TemperatureVersion.V2; }

	public static bool SizeIsValid(ushort dataSize, ushort versionType) {
		switch (versionType) {
		case TYPE_V1: return dataSize == SIZE_V1;
		case TYPE_V2: return dataSize == SIZE_V2;
		default: return false;
		}
	}

	private enum TemperatureVersion {
		V1,
		V2,
	}

	/// <summary>
	/// 0x7fff equals short.MaxValue (32767), the largest value mTemperature can hold.
	/// </summary>
	public static ulong TEMPERATURE__SCALE_MAX = 0x7fff;
}
