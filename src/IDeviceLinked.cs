/// <summary>
/// A popup that belongs to one device; the Navbar keeps one linked popup of each type per device.
/// </summary>
public interface IDeviceLinked
{
	uint m_device_serial_num { get; }
}
