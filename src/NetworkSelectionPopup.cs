/*
 * Shows a popup listing multicast streams, one subpanel per server serial, and keeps each select
 * box in step with the addresses the network manager already holds. The constructor adds a fixed
 * default panel and starts an announce receiver whose announcements arrive through Update, which
 * either refreshes an existing panel or builds a new one. Panels with the same IP and port text
 * mirror each other's toggle state through PanelToggled. Once the node is ready, a loop running
 * once a second removes or disables unselected announced panels, and leaving the tree disconnects
 * the receiver.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class NetworkSelectionPopup : Popup, IStreamAnnounceObserver
{
    private StreamAnnounceReceiver m_announce_receiver;
    private NetworkManager m_network_manager;
    /// <summary>
    /// Keyed by server serial; the default panel sits under DEFAULT_STREAM__SERIAL so the stale
    /// check can exempt it.
    /// </summary>
    private Dictionary<uint, NetworkSelectionSubpanel> m_current_networks = new Dictionary<uint, NetworkSelectionSubpanel>();
    private Color SELECTION_DISABLED_COLOR = new Color("#23232364");

    public NetworkSelectionPopup(NetworkManager network_manager)
        : base(1, 1, false)
    {
        m_title_label.Text = "SOLRIZONet Selection";
        m_network_manager = network_manager;

        m_announce_receiver = new StreamAnnounceReceiver(m_network_manager);
        AddChild(m_announce_receiver);
        // Registers this popup as the observer whose Update is called, then connects the receiver.
        m_announce_receiver.AddSubscriber(this);
        m_announce_receiver.Reconnect();

        NetworkSelectionSubpanel panel = new NetworkSelectionSubpanel(
            m_network_manager,
            "Default SOLRIZONet settings",
            "N/A",
            NetworkInformation.GetNetworkOrderAddress(NetworkInformation.ConvertStringToIPv4("239.255.76.67")),
            7667,
            NetworkInformation.INTERFACE__ANY_IPV4,
            NetworkInformation.ConvertStringToIPv4("255.255.255.255")
        );

        panel.m_network_select_box.Toggled += (bool toggled) =>
        {
            // The label text is read when the toggle fires, so an IP or port later changed by
            // UpdatePanelInfo is the one matched.
            PanelToggled(toggled, panel.m_ip_label.Text, panel.m_port_label.Text);
        };
        m_current_networks.Add(NetworkInformation.DEFAULT_STREAM__SERIAL, panel);

        // A result other than -1 means the manager already has this address, so the box starts
        // checked; the handler is attached first, so setting ButtonPressed also runs PanelToggled.
        if (m_network_manager.GetAddressId("239.255.76.67", 7667, "0.0.0.0") != -1)
        {
            panel.m_network_select_box.ButtonPressed = true;
        }
        m_panel.AddChild(panel);
    }

    public override void _Ready()
    {
        base._Ready();
        // The async loop returns to _Ready at its first await and keeps running on the tree's
        // timer.
        StaleInformationCheck();
    }

    public void Update(uint server_serial, StreamInformation stream_info)
    {
        if (m_current_networks.ContainsKey(server_serial))
        {
            UpdatePanelInfo(m_current_networks[server_serial], server_serial, stream_info);
        }
        else
        {
            NetworkSelectionSubpanel panel = new NetworkSelectionSubpanel(
                m_network_manager,
                stream_info.m_instance_name,
                stream_info.m_host_name,
                stream_info.m_ip,
                stream_info.m_port,
                stream_info.m_interface,
                stream_info.m_netmask
            );
            panel.m_network_select_box.Toggled += (bool toggled) =>
            {
                PanelToggled(toggled, panel.m_ip_label.Text, panel.m_port_label.Text);
            };
            m_current_networks.Add(server_serial, panel);
            m_panel.AddChild(panel);
            NetworkInformation networkInfo = new NetworkInformation(stream_info.m_ip, stream_info.m_port, stream_info.m_interface, stream_info.m_netmask);

            // The lookup uses the equivalent interface for the announced interface and netmask
            // rather than the raw interface string.
            string equivalent_interface = NetworkInformation.GetEquivalentInterface(networkInfo.InterfaceStr, networkInfo.NetmaskStr);
            if (m_network_manager.GetAddressId(networkInfo.AddressStr, networkInfo.Port, equivalent_interface) != -1)
            {
                panel.m_network_select_box.ButtonPressed = true;
            }
        }
    }

    private void PanelToggled(bool is_selected, string ip_address_string, string port_string)
    {
        // Every panel whose IP and port text match is set, the toggled one included;
        // SetPressedNoSignal keeps this from re-entering the handler.
        foreach (var kv in m_current_networks)
        {
            if (kv.Value.m_ip_label.Text == ip_address_string && kv.Value.m_port_label.Text == port_string)
            {
                kv.Value.m_network_select_box.SetPressedNoSignal(is_selected);
            }
        }
    }

    public void UpdatePanelInfo(NetworkSelectionSubpanel panel, uint serverSerial, StreamInformation streamInfo)
    {
        panel.UpdateTitle(panel.m_network_label, streamInfo.m_instance_name);
        panel.UpdateString(panel.m_host_label, streamInfo.m_host_name);
        panel.UpdateIP(panel.m_ip_label, streamInfo.m_ip);
        panel.UpdatePort(panel.m_port_label, streamInfo.m_port);
        panel.UpdateInterface(panel.m_interface_label, streamInfo.m_interface);
        panel.UpdateNetmask(panel.m_netmask_label, streamInfo.m_netmask);
        // This only re-enables the box; disabling is left to StaleInformationCheck.
        if (NetworkInformation.InterfaceIsAvailable(panel.m_network_info.Interface, panel.m_network_info.Netmask))
        {
            panel.m_network_select_box.Disabled = false;
        }
    }

    public bool StreamExists(uint server_serial)
    {
        return m_current_networks.ContainsKey(server_serial);
    }

    private async void StaleInformationCheck()
    {
        // Serials are collected during the scan and removed afterwards, because removing from a
        // Dictionary while enumerating it throws.
        List<uint> panelsToDelete = new List<uint>();
        while (true)
        {
            foreach (var kv in m_current_networks)
            {
                // A selected panel is never removed or disabled, and the default panel is skipped
                // by both branches below.
                if (!kv.Value.IsSelected())
                {
                    if ((kv.Key != NetworkInformation.DEFAULT_STREAM__SERIAL) && (kv.Value.PanelShouldBeDestroyed()))
                    {
                        // Checked before staleness, so a panel due for removal is deleted rather
                        // than only disabled.
                        panelsToDelete.Add(kv.Key);
                    }
                    else if ((kv.Key != NetworkInformation.DEFAULT_STREAM__SERIAL) && (kv.Value.InformationIsStale()))
                    {
                        kv.Value.m_network_select_box.Disabled = true;
                        StyleBoxFlat styleBox = new StyleBoxFlat();
                        styleBox.BgColor = SELECTION_DISABLED_COLOR;
                        // The override on the "disabled" state gives the disabled box its own
                        // background colour.
                        kv.Value.m_network_select_box.AddThemeStyleboxOverride("disabled", styleBox);
                    }
                }
            }
            for (int i = 0; i < panelsToDelete.Count; i++)
            {
                // QueueFree frees the node at the end of the frame, while the dictionary entry
                // goes at once.
                m_current_networks[panelsToDelete[i]].QueueFree();
                m_current_networks.Remove(panelsToDelete[i]);
            }
            panelsToDelete.Clear();
            // Waits one second between passes.
            await ToSignal(GetTree().CreateTimer(1), "timeout");
        }
    }

    public override void _ExitTree()
    {
        try
        {
            // Any exception from disconnecting is ignored so base._ExitTree still runs.
            m_announce_receiver.DisconnectReceiver();
        }
        catch
        {
        }
        base._ExitTree();
    }
}
