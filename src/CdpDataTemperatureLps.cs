/*
 * Decodes a fixed 6-byte temperature record: a signed 16-bit temperature and then a 32-bit
 * counter. SizeIsValid checks only the length; versionType is ignored.
 */
using System;

public class CdpDataTemperatureLps {
	public const ushort TYPE = 6;
	private const ushort SIZE = 6;

	public short mTemperature;
	public uint mGnt;

	public CdpDataTemperatureLps(byte[] itemData) {
		ReplaceWithBufferContents(itemData);
	}

	public CdpDataTemperatureLps() {
		mTemperature = 0;
		mGnt = 0;
	}

	public void ReplaceWithBufferContents(byte[] itemData) {
		int index = 0;
		mTemperature = BitConverter.ToInt16(itemData, index);
		index += 2;
		mGnt = BitConverter.ToUInt32(itemData, index);
		index += 4;
	}

	public static bool SizeIsValid(ushort dataSize, ushort versionType) {
		return dataSize == SIZE;
	}
}
