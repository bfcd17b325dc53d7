using Godot;
using System.Collections.Generic;

/*
        Class to calculate running average of the last mDepth values
*/
public class MovingAverage
{
    /*
        User Settings
    */
    private int mDepth = 100;   // length of the queue determining how many values we take the average over
    /// <summary>
    /// One lock guards the queue, the running sum and the cached average. GetStdDev calls
    /// GetAverage while already holding it, so the lock must stay re-entrant.
    /// </summary>
    private Mutex mDataMutex = new Mutex();

    /*
        Internal Logic Settings
    */
    private Queue<float> mDataQueue = new Queue<float>();
    private float mAverage = 0.0f;
    /// <summary>
    /// A running sum keeps AddData at O(1). Every dequeue must subtract from it, or the average
    /// drifts.
    /// </summary>
    private float mSum = 0.0f;
    private bool mCalculateAverage = true;

    /*
        Go through the queue and calculate the average whenever requested (updates mAverage)
        Average is upto date if we haven't added any data since the last call to GetAverage(), so return mAverage as-is
    */

    public MovingAverage(int depth = 100)
    {
        mDepth = depth;
    }

    public void ResetSize(int depth)
    {
        // Shrinking drops the oldest values first. Growing keeps every value that is already
        // queued.
        mDataMutex.Lock();
        // requeue queue if requested queue size is smaller than current
        while (mDataQueue.Count > depth)
        {
            float temp = mDataQueue.Dequeue();
            mSum -= temp;
        }

        mDepth = depth;
        mCalculateAverage = true; // need recalculate, not accounted for by add data/get average wrappers
        mDataMutex.Unlock();
    }

    public void AddData(float dataPoint)
    {
        mDataMutex.Lock();
        // Drops the oldest value once the window is full, so at most mDepth values are kept.
        if (mDataQueue.Count >= mDepth) {
            float temp = mDataQueue.Dequeue();
            mSum -= temp;
        }

        mSum += dataPoint;
        mDataQueue.Enqueue(dataPoint);
        mCalculateAverage = true;
        mDataMutex.Unlock();
    }

    public int GetAverageSize()
    {
        return mDepth;
    }

    /// <summary>
    /// Returns 0 when empty. Otherwise the cached average is recomputed only after data or size
    /// changes.
    /// </summary>
    public float GetAverage()
    {    
        mDataMutex.Lock();
        if(mDataQueue.Count == 0)
        {
            mDataMutex.Unlock();
            return 0.0f;
        }

        if(mCalculateAverage)
        {
            mAverage = mSum / mDataQueue.Count;
            mCalculateAverage = false;
        }

        mDataMutex.Unlock();
        return mAverage;
    }

    public void Reset()
    {
        mDataMutex.Lock();
        mSum = 0.0f;
        mDataQueue.Clear();
        mAverage = 0.0f;
        mCalculateAverage = true;
        mDataMutex.Unlock();
    }

    /// <summary>
    /// Population standard deviation, dividing by n. With an empty queue it divides by 0 and gives
    /// NaN.
    /// </summary>
    public float GetStdDev()
    {
        mDataMutex.Lock();
        float average = GetAverage();
        float sumOfD = 0;
        foreach(float dataPoint in mDataQueue){
            float tempDiff = dataPoint - average;
            tempDiff = Mathf.Pow(Mathf.Abs(tempDiff),2);
            sumOfD += tempDiff;
        }
       
        sumOfD/=mDataQueue.Count;
        float stdDev = Mathf.Sqrt(sumOfD);
        mDataMutex.Unlock();

        return stdDev;
    }

    /// <summary>
    /// Returns max minus min. With an empty queue this is float.MinValue minus float.MaxValue.
    /// </summary>
    public float GetTotalDev()
    {
        mDataMutex.Lock();
        float max = float.MinValue;
        float min = float.MaxValue;
        foreach(float dataPoint in mDataQueue)
        {
            min = (dataPoint < min) ? dataPoint : min;
            max = (dataPoint > max) ? dataPoint : max;
        }
        float totalDev = max - min;
        mDataMutex.Unlock();
        return totalDev;
    }
}
