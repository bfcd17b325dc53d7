/*
 * Decodes a short gyroscope record of three 16-bit axes and a 32-bit counter; version 2 appends
 * full-scale and rate fields. The version must be set before ReplaceWithBufferContents runs,
 * because the parse branches on it. SizeIsValid validates the length per type code.
 */
using System;

public class CdpDataGyroscopeMpu {
	public const ushort TYPE_V1 = 2;
	public const ushort TYPE_V2 = 9;
	/// <summary>
	/// 10 bytes is 3 × 2 axis bytes plus 4 counter bytes. Version 2 adds a 2-byte full scale and
	/// then a 1-byte rate, for 13, which is the reverse widths of the accelerometer MPU layout.
	/// </summary>
	private const ushort SIZE_V1 = 10;
	private const ushort SIZE_V2 = 13;
	private GyroVersion mVersion;

	public short mX;
	public short mY;
	public short mZ;
	public uint mGnt;
	public ushort mFullscale;
	public byte mDlpfRate;

	public CdpDataGyroscopeMpu(byte[] itemData, ushort versionType) {
		// Codes other than TYPE_V2 leave mVersion at its default, V1.
		if (versionType == TYPE_V1)
			mVersion = GyroVersion.V1;
		if (versionType == TYPE_V2)
			mVersion = GyroVersion.V2;
		ReplaceWithBufferContents(itemData);
	}

	public CdpDataGyroscopeMpu() {
		mX = 0;
		mY = 0;
		mZ = 0;
		mGnt = 0;
		mFullscale = 0;
		mDlpfRate = 0;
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

		if (IsVersion2()) {
			mFullscale = BitConverter.ToUInt16(itemData, index);
			index += 2;
			mDlpfRate = itemData[index];
			index += 1;
		} else {
			// Version 1 carries no full scale or rate, so the fixed values 500 and 0 are
			// substituted.
			mFullscale = 500;
			mDlpfRate = 0;
		}
	}

	private bool IsVersion2() { return mVersion == GyroVersion.V2; }

	public static bool SizeIsValid(ushort dataSize, ushort versionType) {
		switch (versionType) {
		case TYPE_V1: return dataSize == SIZE_V1;
		case TYPE_V2: return dataSize == SIZE_V2;
		default: return false;
		}
	}

	private enum GyroVersion {
		V1,
		V2,
	}
}
