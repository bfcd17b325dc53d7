/*
 * Edits the list of UDP receiving addresses held by a NetworkManager, with one subpanel per
 * address. The constructor builds a subpanel for each existing address, then adds buttons to
 * append a blank subpanel or to apply. Each frame, Apply is enabled only when the changed flag is
 * set and every subpanel is valid. Applying replaces all networks with the subpanels' values and
 * clears devices, while deleting a subpanel removes just its network at once.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class NetworkSettingsPopup : Popup
{
	NetworkManager m_network_manager;
	DeviceManager m_device_manager;
	MessageWindow m_message_window;
	VBoxContainer m_receivers_container;
	Button m_apply_button;
	/// <summary>
	/// Apply becomes enabled only while this is true, and ApplyPressed resets it.
	/// </summary>
	public bool m_settings_changed;
	public NetworkSettingsPopup(NetworkManager network_manager, DeviceManager device_manager, MessageWindow message_window) : base()
	{
		m_title_label.Text = "Network Settings";
		// Copy all the network addresses to the popup box
		m_network_manager = network_manager;
		m_device_manager = device_manager;
		m_message_window = message_window;
		m_receivers_container = new VBoxContainer();
		m_panel.AddChild(m_receivers_container);
		// Numbering starts at 1 and AddEntry increments after each panel, so two saved addresses
		// get titles 1 and 2 and leave the counter at 3.
		m_num_extra_receivers = 1;
		foreach (KeyValuePair<int, NetworkInformation> entry in m_network_manager.GetAddresses())
		{			

			NetworkInformation networkInfo = entry.Value;
			AddEntry("UDP Receiver " + m_num_extra_receivers + ":", ip_value: networkInfo.AddressStr, port_value: networkInfo.Port.ToString(), interface_value: networkInfo.InterfaceStr);

		}

		HBoxContainer add_receiver_container = new HBoxContainer();
		add_receiver_container.SizeFlagsHorizontal = Godot.Control.SizeFlags.ShrinkCenter;
		var button = new Godot.Button();
		add_receiver_container.AddChild(button);
		// The title reads the counter when the button is pressed, so a new receiver follows the
		// last existing number.
		button.Pressed += () => AddEntry("UDP Receiver " + m_num_extra_receivers + ":");
		button.SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter;
		button.Text = "Add Receiving Address";
		m_panel.AddChild(add_receiver_container);

		HBoxContainer footer_hbox = new HBoxContainer();
		m_apply_button = new Button();
		footer_hbox.AddChild(m_apply_button);
		m_apply_button.Text = "Apply";
		m_apply_button.Pressed += () => ApplyPressed();
		m_panel.AddChild(footer_hbox);
	}

	/// <summary>
	/// Holds subpanels in the order they were added, and the validity check, Apply and deletion all
	/// walk this list.
	/// </summary>
	List<NetworkSettingSubpanel> m_panels = new List<NetworkSettingSubpanel>();

	public override void _Process(double delta)
	{
		base._Process(delta);
		m_apply_button.Disabled = HasInvalidPanels() || !m_settings_changed;
	}

	private bool HasInvalidPanels()
	{
		foreach (NetworkSettingSubpanel panel in m_panels)
		{
			if (!panel.IsValid())
			{
				return true;
			}
		}
		return false;
	}

	int m_num_extra_receivers;

	private void AddEntry(string title, bool deletable = true, bool editable = true, string ip_value = "", string port_value ="", string interface_value = "")
	{
		NetworkSettingSubpanel panel = new NetworkSettingSubpanel(this, title, m_num_extra_receivers, deletable, editable, DeleteExtraReceiver, ip_value, port_value, interface_value);
		m_receivers_container.AddChild(panel);
		m_panels.Add(panel);
		m_num_extra_receivers += 1;
	}

	private void ApplyPressed()
	{
		m_message_window.Print("Applying Changes to Network Settings and Clearing Devices", Colors.NOTICE_MESSAGE_COLOR);
		// Everything is removed before re-adding, so Apply sends the full list rather than a
		// difference.
		m_network_manager.RemoveAllNetworks();
		m_device_manager.ClearDevices();

		foreach (NetworkSettingSubpanel panel in m_panels)
		{
			// Parse can throw on bad text, but Apply stays disabled while any panel is invalid.
			m_network_manager.AddNetwork(panel.m_ip_entry.Text, UInt16.Parse(panel.m_port_entry.Text), panel.m_interface_entry.Text
			, saveable : true);
		}
		// Clearing the flag disables Apply again on the next _Process.
		m_settings_changed = false;
	}

	private void DeleteExtraReceiver(NetworkSettingSubpanel panel)
	{
		int index = m_panels.IndexOf(panel);
		NetworkSettingSubpanel removed_panel = m_panels[index];
		m_panels.Remove(panel);
		// Only a valid panel's text can be parsed, so only then is its network removed from the
		// manager.
		if (removed_panel.IsValid())
		{
			var new_network = new NetworkInformation(removed_panel.m_ip_entry.Text, UInt16.Parse(removed_panel.m_port_entry.Text), removed_panel.m_interface_entry.Text);
			m_network_manager.RemoveNetwork(new_network.AddressStr, new_network.Port, new_network.InterfaceStr, true);
		}
		removed_panel.QueueFree();
		// Panels from the removed index onward shift down one place, so their titles are
		// refreshed.
		for (int i = 0; i < m_panels.Count; i++) 
		{
			if (i >= index)
			{
				m_panels[i].UpdateTitle();
			}
		}
		// Keeps the next added receiver's number one past the remaining panel count.
		m_num_extra_receivers-=1;
	}



}
