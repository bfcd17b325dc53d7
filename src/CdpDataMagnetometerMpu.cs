/*
 * Decodes a fixed 10-byte magnetometer record: three 16-bit axes and then a 32-bit counter, read
 * in host byte order. There is a single layout, so no version is stored, and SizeIsValid ignores
 * its versionType argument and compares the length only against SIZE.
 */
using System;

public class CdpDataMagnetometerMpu {
	public const ushort TYPE = 3;
	private const ushort SIZE = 10;

	public short mX;
	public short mY;
	public short mZ;
	public uint mGnt;

	public CdpDataMagnetometerMpu(byte[] itemData) {
		ReplaceWithBufferContents(itemData);
	}

	public CdpDataMagnetometerMpu() {
		mX = 0;
		mY = 0;
		mZ = 0;
		mGnt = 0;
	}

	public void ReplaceWithBufferContents(byte[] itemData) {
		int index = 0;
		mX = BitConverter.ToInt16(itemData, index);
		index += 2;
		mY = BitConverter.ToInt16(itemData, index);
		index += 2;
		mZ = BitConverter.ToInt16(itemData, index);
		index += 2;
		mGnt = BitConverter.ToUInt32(itemData, index);
		index += 4;
	}

	public static bool SizeIsValid(ushort dataSize, ushort versionType) {
		return dataSize == SIZE;
	}

}
