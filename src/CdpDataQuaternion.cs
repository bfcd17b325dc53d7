/*
 * Decodes orientation records of five type codes, two short layouts flagged as MPU and three
 * longer ones, into fixed-point components, and converts them to Godot quaternions. The
 * constructor sets the version from the code, then ReplaceWithBufferContents fills the shared
 * fields. Where a layout lacks the serial, time format, type or quality, fixed values are filled
 * in. GetConvertedQuaternionData scales the components, normalizes when the type needs it,
 * reorders axes per version and applies offsets; GetRawQuaternionData only scales.
 */
using System;
using Godot;

public class CdpDataQuaternion {
	public const ushort TYPE_MPU_V1 = 4;
	public const ushort TYPE_MPU_V2 = 10;
	public const ushort TYPE_V1 = 301;
	public const ushort TYPE_V2 = 317;
	public const ushort TYPE_V3 = 376;

	/// <summary>
	/// MPU layouts are 4 × 4 component bytes plus 4 time bytes, for 20. V1 is 8 time bytes, 16
	/// component bytes and 1 type byte, for 25. V2 adds 4 serial bytes, for 29, and V3 adds 2
	/// quality bytes, for 31.
	/// </summary>
	private const ushort SIZE_MPU_V1 = 20;
	private const ushort SIZE_MPU_V2 = 20;
	private const ushort SIZE_V1 = 25;
	private const ushort SIZE_V2 = 29;
	private const ushort SIZE_V3 = 31;
	/// <summary>
	/// This value goes into mQuality for every layout except version 3, the only one that carries a
	/// quality field.
	/// </summary>
	private const ushort UNKNOWN_QUALITY = 16384;
	private QuaternionVersion mVersion;
	private Godot.Quaternion OLD_TAG_MODEL_OFFSET = new Godot.Quaternion(0.707f, 0f, 0.707f, 0f);

	public const byte QUATERNION__NON_NORMALIZED = 0;
	public const byte QUATERNION__NORMALIZED = 1;
	public const byte QUATERNION__ACCEL_MAG_NORMALIZED = 2;
	public const byte QUATERNION__PHASE_BASED = 3;
	public const byte QUATERNION__ACCEL_MAG_PHASE = 4;

	public uint mSerialNumber; // version 2 and 3
	public ulong mNetworkTime;
	/// <summary>
	/// The components are kept as raw fixed-point integers and are converted to float only when a
	/// quaternion is requested.
	/// </summary>
	private int mX;
	private int mY;
	private int mZ;
	private int mW;
	public byte mType;
	public ushort mQuality;

	public CdpDataQuaternion(byte[] itemData, ushort versionType) {
		// An unmatched code leaves mVersion at its default, V_MPU, so the buffer is parsed with
		// the 20-byte MPU layout.
		if (versionType == TYPE_MPU_V1 || versionType == TYPE_MPU_V2) {
			mVersion = QuaternionVersion.V_MPU;
		} else if (versionType == TYPE_V1) {
			mVersion = QuaternionVersion.V1;
		} else if (versionType == TYPE_V2) {
			mVersion = QuaternionVersion.V2;
		} else if (versionType == TYPE_V3) {
			mVersion = QuaternionVersion.V3;
		}
		ReplaceWithBufferContents(itemData);
	}

	public CdpDataQuaternion() {
		mSerialNumber = 0;
		mX = 0;
		mY = 0;
		mZ = 0;
		mW = 0;
		mNetworkTime = 0;
		mType = 0;
		mQuality = 0;
	}

	public void ReplaceWithBufferContents(byte[] itemData) {
		if (IsMpuVersion()) {
			int index = 0;
			// The MPU layout stores w first, while the longer layouts store it last.
			mW = BitConverter.ToInt32(itemData, index);
			index += 4;
			mX = BitConverter.ToInt32(itemData, index);
			index += 4;
			mY = BitConverter.ToInt32(itemData, index);
			index += 4;
			mZ = BitConverter.ToInt32(itemData, index);
			index += 4;
			uint timeSeconds = BitConverter.ToUInt32(itemData, index);
			index += 4;

			mSerialNumber = 0;
			// The shift moves the 32-bit value into the upper bits of the 64-bit time: 3 becomes
			// 196608 (3 × 65536).
			mNetworkTime = ((ulong)timeSeconds) << 16;
			// MPU records are marked normalized, so the converter never renormalizes them.
			mType = QUATERNION__NORMALIZED;
			mQuality = UNKNOWN_QUALITY;
		} else {
			int index = 0;
			if (IsVersion3() || IsVersion2()) {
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
			mW = BitConverter.ToInt32(itemData, index);
			index += 4;
			mType = itemData[index];
			index += 1;
			if (IsVersion3()) {
				mQuality = BitConverter.ToUInt16(itemData, index);
				index += 2;
			} else {
				mQuality = UNKNOWN_QUALITY;
			}
		}
	}

	/// <summary>
	/// When isEnuToXyzQuat is true, the method returns right after normalization, skipping the
	/// per-version axis order, the north offset and the version 2 offset.
	/// </summary>
	public Godot.Quaternion GetConvertedQuaternionData(bool isEnuToXyzQuat) {
		float x = Int32QuatElementToFloat(mX),
		y = Int32QuatElementToFloat(mY),
		z = Int32QuatElementToFloat(mZ),
		w = Int32QuatElementToFloat(mW);

		if (mType == QUATERNION__NON_NORMALIZED) {
			// If all four components are zero, the norm is 0 and every component becomes NaN.
			float norm = Mathf.Sqrt(Mathf.Pow(x, 2) + Mathf.Pow(y, 2) + Mathf.Pow(z, 2) + Mathf.Pow(w, 2));
			x /= norm;
			y /= norm;
			z /= norm;
			w /= norm;
		}

		if (isEnuToXyzQuat) {
			return new Godot.Quaternion(-y, -z, -x, w);
		}

		Godot.Quaternion result;

		// Version 3 maps (x, y, z) to (y, z, x). All other versions, MPU included, map them to (x,
		// z, -y).
		if (IsVersion3())
			result = new Godot.Quaternion(y, z, x, w);
		else
			result = new Godot.Quaternion(x, z, -y, w);

		// The two phase-based types skip the north offset. An MPU record is always type
		// NORMALIZED, so it always gets the offset.
		if (mType != QUATERNION__PHASE_BASED && mType != QUATERNION__ACCEL_MAG_PHASE)
			result = QuaternionUtils.OffsetNorth(result);

		// Only version 2 records get the fixed model offset, which is multiplied on the right
		// after the north offset.
		if (IsVersion2())
			result *= OLD_TAG_MODEL_OFFSET;

		return result;
	}

	public Godot.Quaternion GetRawQuaternionData() {
		float x = Int32QuatElementToFloat(mX),
		y = Int32QuatElementToFloat(mY),
		z = Int32QuatElementToFloat(mZ),
		w = Int32QuatElementToFloat(mW);

		return new Godot.Quaternion(x, y, z, w);
	}

	public bool IsMpuVersion() { return mVersion == QuaternionVersion.V_MPU; }
	public bool IsVersion1() { return mVersion == QuaternionVersion.V1; }
	public bool IsVersion2() { return mVersion == QuaternionVersion.V2; }
	public bool IsVersion3() { return mVersion == QuaternionVersion.V3; }
	public bool IsType(byte type) { return type == mType; }

	public static bool SizeIsValid(ushort dataSize, ushort versionType) {
		switch (versionType) {
		case TYPE_MPU_V1: return dataSize == SIZE_MPU_V1;
		case TYPE_MPU_V2: return dataSize == SIZE_MPU_V2;
		case TYPE_V1: return dataSize == SIZE_V1;
		case TYPE_V2: return dataSize == SIZE_V2;
		case TYPE_V3: return dataSize == SIZE_V3;
		default: return false;
		}
	}

	/// <summary>
	/// Components are fixed point with 30 fractional bits: 1073741824 (2^30) gives 1.0 and
	/// -536870912 gives -0.5. The division is done in double and then narrowed to float.
	/// </summary>
	private float Int32QuatElementToFloat(int element) {
		return (float)(element / System.Math.Pow(2, 30));
	}

	private enum QuaternionVersion {
		V_MPU,
		V1,
		V2,
		V3,
	}
}
