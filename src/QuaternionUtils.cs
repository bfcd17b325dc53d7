using Godot;

public static class QuaternionUtils
{
    /// <summary>
    /// Identity until SetEnuToXyz is called, so OffsetNorth returns its input unchanged.
    /// </summary>
    private static Quaternion mEnuToXyzQuat = Quaternion.Identity;

    //When creating a quaternion that converts a wib rotation quaternion to a 
    //rotation quaternion in our engine, use this method
    public static Quaternion OffsetNorth(Quaternion quat)
    {
        // The offset is applied on the left, after the incoming rotation.
        return mEnuToXyzQuat * quat;
    }

    public static void SetEnuToXyz(Quaternion quat)
    {
        mEnuToXyzQuat = quat;
    }
}
