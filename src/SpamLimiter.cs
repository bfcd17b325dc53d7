/*
 * Throttles repeated messages. TrySpam returns IS_SPAM for calls made within m_spam_interval
 * seconds of the last accepted call. Otherwise it accepts the call and returns how many calls came
 * since the previous acceptance, counting this one.
 */
using System;
public class SpamLimiter
{
    public const int IS_SPAM = -1;
    public const int INITIAL_SPAM_COUNT = 1;
    public float m_spam_interval;
    private DateTime? m_last_message_timestamp = null;
    private int m_spam_count = 1;

    public int TrySpam()
    {
        int n_spam = 0;
        if (m_last_message_timestamp == null)
        {
            m_last_message_timestamp = DateTime.Now;
            n_spam = m_spam_count;
            m_spam_count = INITIAL_SPAM_COUNT;
        }
        else
        {
            // The interval is measured from the last accepted call, so suppressed calls do not
            // extend it.
            TimeSpan time_since_last_print = DateTime.Now - m_last_message_timestamp.GetValueOrDefault();
            if (time_since_last_print.TotalSeconds >= m_spam_interval)
            {
                m_last_message_timestamp = DateTime.Now;
                n_spam = m_spam_count;
                m_spam_count = INITIAL_SPAM_COUNT;
            }
            else
            {
                ++m_spam_count;
                n_spam = IS_SPAM;
            }
        }
        return n_spam;
    }
}
