/*
 * Decodes a fixed 8-byte pressure record: a signed 32-bit pressure and then a 32-bit counter.
 * SizeIsValid ignores versionType and checks only the length against SIZE.
 */
using System;

public class CdpDataPressureLps {
	public const ushort TYPE = 5;
	private const ushort SIZE = 8;

	public int mPressure;
	public uint mGnt;

	public CdpDataPressureLps(byte[] itemData) {
		ReplaceWithBufferContents(itemData);
	}

	public CdpDataPressureLps() {
		mPressure = 0;
		mGnt = 0;
	}

	public void ReplaceWithBufferContents(byte[] itemData) {
		int index = 0;
		mPressure = BitConverter.ToInt32(itemData, index);
		index += 4;
		mGnt = BitConverter.ToUInt32(itemData, index);
		index += 4;
	}

	public static bool SizeIsValid(ushort dataSize, ushort versionType) {
		return dataSize == SIZE;
	}
}
