/*
 * Keeps a moving average of 3D points by feeding each component into its own MovingAverage, all
 * three sharing one depth set through ResetSize. The outer mutex makes AddData, ResetSize and
 * Reset update the three axes as one step. The getters don't take it, and each axis locks only
 * itself.
 */
using Godot;

/*
        Class to calculate running average of the last mDepth values
*/
public class MovingAverageVector
{
    /*
        Internal Logic Settings
    */
    MovingAverage   mXAverage = new MovingAverage();
    MovingAverage   mYAverage = new MovingAverage();
    MovingAverage   mZAverage = new MovingAverage();

    private Mutex mDataMutex = new Mutex();

    /// <summary>
    /// The axis fields start at depth 100; at construction their queues are empty, so this call
    /// only sets the depth.
    /// </summary>
    public MovingAverageVector(int depth = 100)
    {
        ResetSize(depth);
    }

    public void AddData(Vector3 dataPoint)
    {
        mDataMutex.Lock();
        mXAverage.AddData(dataPoint.X);
        mYAverage.AddData(dataPoint.Y);
        mZAverage.AddData(dataPoint.Z);
        mDataMutex.Unlock();
    }

    public Vector3 GetAverage()
    {
        // An empty axis averages to 0, so with no data this returns the zero vector.
        return new Vector3(  mXAverage.GetAverage(), 
                                mYAverage.GetAverage(), 
                                mZAverage.GetAverage());
    }

    public void ResetSize(int depth)
    {
        mDataMutex.Lock();
        mXAverage.ResetSize(depth);
        mYAverage.ResetSize(depth);
        mZAverage.ResetSize(depth);
        mDataMutex.Unlock();
    }

    public int GetAverageSize()
    {
        // All three axes are always resized together, so X's depth stands for all of them.
        return mXAverage.GetAverageSize();
    }

    public void Reset()
    {
        mDataMutex.Lock();
        mXAverage.Reset();
        mYAverage.Reset();
        mZAverage.Reset();
        mDataMutex.Unlock();
    }

    /// <summary>
    /// Each axis gives its own population standard deviation (squared differences divided by the
    /// count), not a vector length.
    /// </summary>
    public Vector3 GetStdDev()
    {
        float xStdDev = mXAverage.GetStdDev();
        float yStdDev = mYAverage.GetStdDev();
        float zStdDev = mZAverage.GetStdDev();

        return new Vector3(xStdDev, yStdDev, zStdDev);
    }

    /// <summary>
    /// Per-axis range, max minus min: X values 1, 4 and 2 give 3.
    /// </summary>
    public Vector3 GetTotalDev() 
    {
        float xTotalDev = mXAverage.GetTotalDev();
        float yTotalDev = mYAverage.GetTotalDev();
        float zTotalDev = mZAverage.GetTotalDev();

        return new Vector3(xTotalDev, yTotalDev, zTotalDev);
    }
}
