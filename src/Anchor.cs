using Godot;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using static Godot.OpenXRInterface;
using Godot.Bridge;
using static DeviceInfoPopup;

public partial class Anchor : Device
{
	/// <summary>
	/// Written by SetNewInfrastructureData and moved into m_curr_inf by _Process, so
	/// GetPositionStats sees a report only from the next frame on.
	/// </summary>
	private CdpDataInfrastructure m_new_inf = null;
	private CdpDataInfrastructure m_curr_inf = null;

	public override void _Ready()
	{
		base.m_inactive_time = 10;

		base.m_default_color = Colors.ANCHOR_ACTIVE;

		base.m_mesh = GetNode<MeshInstance3D>("MeshInstance3D");

		// Create the dynamic shader for highlighting
		base.m_highlight_shader = (ShaderMaterial)GD.Load<ShaderMaterial>("res://Assets/highlight.material").Duplicate();

		// Set the overlay material to show highlighting around the mesh
		m_mesh.MaterialOverlay = m_highlight_shader;

		// Get references
		base.m_devices = GetNode<DeviceManager>("../../../DeviceManager");
		m_devices.Connect(DeviceManager.SignalName.m_update_anchor_label_visibility_signal, Callable.From<bool>(UpdateDeviceLabelVisibility));
		base.m_main = GetNode<Main>("../../../../../Main");
		base.m_message_window = GetNode<MessageWindow>("../../../../UserInterface/MessageWindow");

		// Start Timer
		base.m_inactive_timer = GetNode<Godot.Timer>("Inactive");
		m_inactive_timer.Start(m_inactive_time);

		m_devices.LoadCachedDeviceSettings(this);

		// Add click callback
		m_mesh.GetNode<Area3D>("Area3D").Connect("input_event", new Callable(this, "OnClick"));

		// Load serial label
		base.m_label = GetNode<DeviceLabel>("Label");
		m_label.SetScale(m_devices.m_serial_number_size_scale);

		SetColor(m_default_color, Colors.DEFAULT_PRIORITY);
		SetDefaultLabelVisiblityBasedOnSettings();
	}

	// Overrides
	public override void SetPaused()
	{
		base.SetPaused();
	}

	public override void SetResumed()
	{
		base.SetResumed();
	}

	/// <summary>
	/// This method hides Device.SetNodeColor with 'new', so calls made through a Device reference
	/// run the base version. Color rules: INACTIVE with no link, ANCHOR_WARNING with either
	/// Ethernet or UWB, and ANCHOR_ACTIVE only with both links plus sync. A seeder needs Rx and Tx
	/// sync; other anchors need Rx only.
	/// </summary>
	new public void SetNodeColor(bool is_eth_connected, bool is_uwb_connected, bool is_seeder, bool is_rx_synced, bool is_tx_synced)
	{
		Color color = Colors.INACTIVE;

		// Check if there is some sort of connectivity (Eth or UWB)
		bool is_connected = is_eth_connected || is_uwb_connected;
		if (is_connected == true)
		{
			color = Colors.ANCHOR_WARNING;
		}

		if (is_eth_connected == true && is_uwb_connected == true)
		{
			if (is_seeder == true)
			{
				// Seeder in perfect conditions (Eth + UWB + synchronized)

				if (is_rx_synced == true && is_tx_synced == true)
				{
					color = Colors.ANCHOR_ACTIVE;
				}
			}
			else
			{
				// Non-Seeder in perfect conditions. Just make sure that:
				// 1) The anchor is connected to eth and uwb and 
				// 2) The grid is Rx synchronized

				if (is_rx_synced == true)
				{
					color = Colors.ANCHOR_ACTIVE;
				}
			}
		}

		// CallDeferred delays SetColor to the next idle time of the main loop, so the color is
		// applied there whichever code calls this method.
		CallDeferred("SetColor", color, Colors.DEFAULT_PRIORITY);
	}

	private void SetDefaultLabelVisiblityBasedOnSettings()
	{
		DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE settings = m_settings.m_show_serial_numbers;

		// There is no default case, so any other value leaves the label visibility as it is.
		switch (settings)
		{
			case DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ALL:
				{
					ShowDeviceLabel();
					break;
				}

			case DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ONLY_TAGS:
				{
					HideDeviceLabel();
					break;
				}

			case DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ONLY_ANCHORS:
				{
					ShowDeviceLabel();
					break;
				}

			case DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.HIDE_ALL:
				{
					HideDeviceLabel();
					break;
				}
		}
	}

	public override void _Process(double delta)
	{
		base._Process(delta);

		// Scale global
		if (m_devices.m_global_settings.m_auto_scale_devices == false)
		{
			// This runs every frame, so scale setting changes show up right away.
			m_mesh.Scale = new Vector3(m_settings.m_anchor_scale, m_settings.m_anchor_scale, m_settings.m_anchor_scale);
		}

		// Check if we received new infrastructure data
		if (m_new_inf != null)
		{
			// Store new data
			m_curr_inf = m_new_inf;

			// Flag the new data as old data
			m_new_inf = null;
		}
	}

	public void SetNewInfrastructureData(byte[] raw_data, ushort cdp_data_item_version)
	{
		m_new_inf = new CdpDataInfrastructure(raw_data, cdp_data_item_version);

		// Add stats info
		{
			// Stats are updated once per report as it arrives. If several reports come within one
			// frame, all of them count, but only the last becomes m_curr_inf.
			m_position_stats.UpdateData(m_new_inf.mCoordinates.mX, m_new_inf.mCoordinates.mY, m_new_inf.mCoordinates.mZ, true, true);
		}
	}

	public override void GetPositionStats(out int packet_count, out Vector3 avg, out Vector3 std_dev, out Vector3 total_dev, out int quality, out int num_anchors, out SYNC_STATE synchronization, out CONNECTIVITY_STATE connectivity)
	{
		// The base values stay whenever no sync flag or no link flag is set in the report.
		base.GetPositionStats(out packet_count, out avg, out std_dev, out total_dev, out quality, out num_anchors, out synchronization, out connectivity);

		// Override values if we have some on the data
		if (m_curr_inf != null)
		{
			// Extract and use the synchronization info obtained from CDP
			if (m_curr_inf.IsTxSynchronized() == true && m_curr_inf.IsRxSynchronized() == true)
			{
				synchronization = SYNC_STATE.TxAndRx;
			}
			else if (m_curr_inf.IsTxSynchronized() == true)
			{
				synchronization = SYNC_STATE.Tx;
			}
			else if (m_curr_inf.IsRxSynchronized() == true)
			{
				synchronization = SYNC_STATE.Rx;
			}

			// Extract and use the connectivity info obtained from CDP
			if (m_curr_inf.IsEthernetConnected() == true && m_curr_inf.IsUwbConnected() == true)
			{
				connectivity = CONNECTIVITY_STATE.UwbAndEth;
			}
			else if (m_curr_inf.IsEthernetConnected() == true)
			{
				connectivity = CONNECTIVITY_STATE.Eth;
			}
			else if (m_curr_inf.IsUwbConnected() == true)
			{
				connectivity = CONNECTIVITY_STATE.Uwb;
			}
		}
	}
}
