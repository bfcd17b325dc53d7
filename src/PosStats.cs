/*
 * Collects position samples into a 100-sample moving average and counts packets. One mutex guards
 * both, so GetStats reads the count and the statistics together.
 */
using Godot;
using System.Threading;

public class PosStats
{
	private System.Threading.Mutex m_data_mutex = new System.Threading.Mutex();
	private int m_packet_count = 0;
	MovingAverageVector m_average = new MovingAverageVector(100);

	public void UpdateData(float x, float y, float z, bool quality_filter_passed, bool increment_packets=true)
	{
		// Data quality check
		if (quality_filter_passed)
		{
			Vector3 temp_data_point = new Vector3(x, y, z);

			// Under the mutex that GetStats reads the average under
			m_data_mutex.WaitOne();
			m_average.AddData(temp_data_point);
			m_data_mutex.ReleaseMutex();
		}

		// Always increment packets received
		if (increment_packets)
		{
			// The count also grows when the quality filter rejects a sample, unless the caller
			// passes false, for example when it counts through IncrementPackets instead.
			m_data_mutex.WaitOne();
			m_packet_count++;
			m_data_mutex.ReleaseMutex();
		}
	}

	public void IncrementPackets()
	{
		m_data_mutex.WaitOne();
		m_packet_count++;
		m_data_mutex.ReleaseMutex();
	}

	public void GetStats(out int packet_count, out Vector3 avg, out Vector3 std_dev, out Vector3 total_dev)
	{
		m_data_mutex.WaitOne();
		packet_count = m_packet_count;

		CalculateStats(out avg, out std_dev, out total_dev);
		m_data_mutex.ReleaseMutex();
	}

	/// <summary>
	/// Callers must hold m_data_mutex, which GetStats does.
	/// </summary>
	private void CalculateStats(out Vector3 avg, out Vector3 std_dev, out Vector3 total_dev)
	{
		avg = m_average.GetAverage();
		std_dev = m_average.GetStdDev();
		total_dev = m_average.GetTotalDev();
	}
}
