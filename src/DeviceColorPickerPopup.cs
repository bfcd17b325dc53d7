using Godot;

/// <summary> UI popup to manage color of a device's flashing. </summary>
public partial class DeviceColorPickerPopup : ColorPickerPopup, IDeviceLinked
{
	private DeviceManager m_devices;

	public uint m_device_serial_num { get; set; }

	public Device m_device { get; set; }

	public DeviceColorPickerPopup(Color starting_color, uint serial_number, DeviceManager devices) : base(starting_color)
	{
		m_device_serial_num = serial_number;
		m_devices = devices;
		// Each colour change goes to a live device when one is present; otherwise it only lands in
		// the settings cache, to be used later.
		m_color_picker.ColorChanged += (color) => {
			HandleUiFocus();
			if (m_devices.m_device_dict.ContainsKey(m_device_serial_num))
			{
				// The lookup reads the constructor's serial_number and devices, not the
				// properties, so later edits to m_device_serial_num move the key check but not
				// this lookup.
				Device device = devices.m_device_dict[serial_number];
				device.SetColor(color, Colors.CUSTOM_COLOR_PRIORITY);

				// Set the override in the device settings
				device.m_settings.m_custom_color.SetCustomColor(color);
			}
			else
			{
				if (m_devices.m_device_settings_cache.ContainsKey(m_device_serial_num))
				{
					// Update the settings cache
					m_devices.m_device_settings_cache[m_device_serial_num].m_custom_color.SetCustomColor(color);
				}
				else
				{
					// Update the settings cache
					// Create a new copy of the global settings and set the device's specific color
					DeviceSettings new_settings = m_devices.m_global_settings.Copy();
					// Initialize custom color if not already done
					new_settings.m_custom_color ??= new CustomColor();
					// A fresh copy of the global settings keeps the custom colour from being
					// written into the shared global settings.
					new_settings.m_custom_color.SetCustomColor(color);
					m_devices.m_device_settings_cache[m_device_serial_num] = new_settings;
				}
			}

		};
	}
}
