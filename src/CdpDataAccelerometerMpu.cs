/*
 * Decodes a short accelerometer record: three 16-bit axes and a 32-bit counter, with version 2
 * adding full-scale and rate fields. The constructor maps the type code to a version before
 * calling ReplaceWithBufferContents, because the parse branches on that version. SizeIsValid
 * checks a length against each type code.
 */
using System;

public class CdpDataAccelerometerMpu {
	public const ushort TYPE_V1 = 1;
	public const ushort TYPE_V2 = 8;
	/// <summary>
	/// 10 bytes is 3 × 2 axis bytes plus 4 counter bytes. Version 2 adds a 1-byte full scale and a
	/// 2-byte rate, for 13.
	/// </summary>
	private const ushort SIZE_V1 = 10;
	private const ushort SIZE_V2 = 13;
	private AccelVersion mVersion;

	public short mX;
	public short mY;
	public short mZ;
	public uint mGnt;
	public byte mFullscale;
	public ushort mDlpfRate;

	public CdpDataAccelerometerMpu(byte[] itemData, ushort versionType) {
		// Any code other than TYPE_V2 leaves mVersion at its default, V1, so the optional fields
		// are not read.
		if (versionType == TYPE_V1)
			mVersion = AccelVersion.V1;
		if (versionType == TYPE_V2)
			mVersion = AccelVersion.V2;
		ReplaceWithBufferContents(itemData);
	}

	public CdpDataAccelerometerMpu() {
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
			mFullscale = itemData[index];
			index += 1;
			mDlpfRate = BitConverter.ToUInt16(itemData, index);
			index += 2;
		} else {
			// Version 1 records carry no full-scale or rate bytes, so the fixed values 2 and 0 are
			// filled in instead.
			mFullscale = 2;
			mDlpfRate = 0;
		}
	}

	private bool IsVersion2() { return mVersion == AccelVersion.V2; }

	public static bool SizeIsValid(ushort dataSize, ushort versionType) {
		switch (versionType) {
		case TYPE_V1: return dataSize == SIZE_V1;
		case TYPE_V2: return dataSize == SIZE_V2;
		default: return false;
		}
	}

	private enum AccelVersion {
		V1,
		V2,
	}
}
