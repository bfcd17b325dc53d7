/*
 * Reads six consecutive 16-bit values from a caller-given offset, so a containing item such as
 * CdpTimedRx can parse them in place. From those values it derives two power estimates in
 * decibels, each offset by the 16 MHz constant.
 */
using BitConverter = System.BitConverter;
using Math = System.Math;

public class CdpSignalStrength
{
    public ushort mFpAmpl1;
    public ushort mFpAmpl2;
    public ushort mFpAmpl3;
    public ushort mRxPreambleAcc;
    public ushort mCirPower;
    public ushort mStdNoise;

    private const float PRF_CONSTANT_16MHZ = 115.72f; // DW1000 constant for 16 MHz PRF
    private const float PRF_CONSTANT_64MHZ = 121.74f; // DW1000 constant for 64 MHz PRF

    public CdpSignalStrength(byte[] itemData)
    {
        ReplaceWithBufferContents(itemData, 0);
    }

    public CdpSignalStrength()
    {
        mFpAmpl1 = 0;
        mFpAmpl2 = 0;
        mFpAmpl3 = 0;
        mRxPreambleAcc = 0;
        mCirPower = 1;
        mStdNoise = 0;
    }

    public void ReplaceWithBufferContents(byte[] itemData, int index)
    {
        mFpAmpl1 = BitConverter.ToUInt16(itemData, index);
        index += 2;
        mFpAmpl2 = BitConverter.ToUInt16(itemData, index);
        index += 2;
        mFpAmpl3 = BitConverter.ToUInt16(itemData, index);
        index += 2;
        mRxPreambleAcc = BitConverter.ToUInt16(itemData, index);
        index += 2;
        mCirPower = BitConverter.ToUInt16(itemData, index);
        index += 2;
        mStdNoise = BitConverter.ToUInt16(itemData, index);
        index += 2;
        // A zero CIR power becomes 1, as in the default constructor, so the total-path logarithm
        // never sees zero.
        if (mCirPower == 0)
        {
            mCirPower = 1;
        }
    }

    /// <summary>
    /// Computes 10·log10((A1² + A2² + A3²) / N²) − 115.72; with all three amplitudes and N at 1000
    /// this is 10·log10(3) − 115.72 ≈ −110.95 dB.
    /// </summary>
    public double CalculateFirstPathDb()
    {
        double dbValue = 10 * Math.Log10(
          ((Math.Pow(mFpAmpl1, 2) + Math.Pow(mFpAmpl2, 2) + Math.Pow(mFpAmpl3, 2)) / Math.Pow(mRxPreambleAcc, 2))
          ) - PRF_CONSTANT_16MHZ;
        return dbValue;
    }

    /// <summary>
    /// The CIR power is scaled by 131072 (2^17); with power 1000 and N 1000 the result is
    /// 10·log10(131.072) − 115.72 ≈ −94.54 dB.
    /// </summary>
    public double CalculateTotalPathDb()
    {
        double dbValue = 10 * Math.Log10(
          (mCirPower * 131072.0) / Math.Pow(mRxPreambleAcc, 2)
          ) - PRF_CONSTANT_16MHZ;
        return dbValue;
    }
}
