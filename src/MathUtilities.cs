/// <summary>
/// Maps a value linearly between ranges: 5 in [0,10] gives 50 in [0,100].
/// </summary>
public static class MathUtilities
{
    public static float Interpolate(float value, float from_low, float from_high, float to_low, float to_high)
    {
        return (value - from_low) / (from_high - from_low) * (to_high - to_low) + to_low;
    }
}
