using Godot;
using System;
using System.Diagnostics;

public partial class NetworkSelectionSubpanel : Panel
{   
    //------------------------------------------------HELPER VARIABLES-------------------------------------------------

    // Labels for individual nodes
    public Label m_network_label;
    public RichTextLabel m_host_label;
    public RichTextLabel m_ip_label;
    public RichTextLabel m_port_label;
    public RichTextLabel m_interface_label;
    public RichTextLabel m_netmask_label;
    public CheckBox m_network_select_box;  

    // Network information
    public NetworkInformation m_network_info = new NetworkInformation();

    // Color of font
    Color FONT_COLOR = Godot.Colors.Black;

    // Network selection toggle
    private bool m_is_selected = false;

    // Staleness of panel
    const int INDENTATION_AMOUNT = 6;
    public long m_time_last_updated;
    const float TIME_UNTIL_STALE = 3.0f;
    const float TIME_UNTIL_DESTROY = 5.0f; // Amount of time since last updated for the host panel to be destroyed (in seconds)

    // Network manager reference
    private NetworkManager m_network_manager;

    // Signal emitted when the network checkbox is toggled
    [Signal]
    public delegate void m_network_select_box_pressed_signalEventHandler(bool is_selected, string ip_string);

    //---------------------------------------------------METHODS-------------------------------------------------------

    // Constructor
    public NetworkSelectionSubpanel(NetworkManager network_manager, string network_name, string host_name, UInt32 ip, UInt16 port, UInt32 interface_value, UInt32 netmask)
    {
        // Set theme and separation of components
        AddThemeConstantOverride("separation", 15);

        // Set network information
        m_network_info.Address = ip;
        m_network_info.Port = port;
        m_network_info.Interface = interface_value;
        m_network_info.Netmask = netmask;

        // Grab reference to panel network manager
        m_network_manager = network_manager;

        // Create network name and checkbox on the top row
        HBoxContainer top_row = CreateHBox(new Vector2(300, 300), 15);

        // Create container for rest of network information
        GridContainer container = new GridContainer();
        // Two columns pair each title label with its value label in AddSubInfo.
        container.Columns = 2;
        container.AddThemeConstantOverride("h_separation", 15);

        // Create indentation for sub components
        HBoxContainer indent = CreateIndentationContainer(INDENTATION_AMOUNT);
        VBoxContainer spacer = new VBoxContainer();

        // Place elements into indented container
        indent.AddChild(spacer);
        indent.AddChild(container);

        // Add network name label and checkbox to top row
        Label network_name_label = CreateLabel(network_name, FONT_COLOR);
        m_network_label = network_name_label;
        // The checkbox starts unchecked, matching m_is_selected being false.
        m_network_select_box = CreateCheckBox(false, (bool state) => {NetworkSelectBoxPressed(state); });
        top_row.AddChild(network_name_label);
        top_row.AddChild(m_network_select_box);

        // Add top row to network subpanel 
        AddChild(top_row);

        // Add indentation to network subpanel
        AddChild(indent);

        // Add subpanel information to the grid container
        AddSubInfo("Hostname:", host_name, ref m_host_label, container);
        AddSubInfo("IP Address:", m_network_info.AddressStr, ref m_ip_label, container);
        AddSubInfo("Port:", port.ToString(), ref m_port_label, container);
        AddSubInfo("Interface:", m_network_info.InterfaceStr, ref m_interface_label, container);
        AddSubInfo("Netmask:", m_network_info.NetmaskStr, ref m_netmask_label, container);

        // Track time created
        m_time_last_updated = Stopwatch.GetTimestamp();
    }


    /// <summary>
    /// The ref parameter stores the created RichTextLabel in the caller's field, so the Update
    /// methods can later target it; each call adds exactly two grid cells, a title and a value,
    /// matching the two columns.
    /// </summary>
    public void AddSubInfo(string title, string field_text, ref RichTextLabel member, GridContainer container)
    {
        // Create label and info
        Label label = CreateLabel(title, FONT_COLOR);
        RichTextLabel info = new RichTextLabel();
        member = info;

        // Adjust elements
        info.CustomMinimumSize = new Vector2(200, 0);
        info.AddThemeColorOverride("default_color", FONT_COLOR);
        info.Text = field_text;
        // Scrolling and clipping are turned off so the value shows in full rather than in a scroll
        // box.
        info.ScrollActive = false;
        info.ClipContents = false;

        // Add elements to container
        container.AddChild(label);
        container.AddChild(info);
    }


    // Add/remove network subscription with Network Manager and emit signal when subpanel checkbox is pressed
    private void NetworkSelectBoxPressed(bool button_pressed)
    {
        // Computed from the label texts, not from m_network_info, so it reflects whatever the
        // labels currently show.
        string interface_str = NetworkInformation.GetEquivalentInterface(m_interface_label.Text, m_netmask_label.Text);

        // Keep 0.0.0.0 as the interface when subscribing and unsubscribing
        if (m_interface_label.Text == "0.0.0.0")
        {
            interface_str = m_interface_label.Text;
        }
       
        if (button_pressed)
        {   
            m_is_selected = true;

            m_network_manager.AddNetwork(m_network_info.AddressStr, m_network_info.Port, interface_str, true);
        }
        else
        {
            m_is_selected = false;
            m_network_manager.RemoveNetwork(m_network_info.AddressStr, m_network_info.Port, interface_str, true);
        }

        // Emitted after the manager call, so listeners see the subscription change already
        // applied; the address string identifies the network.
        EmitSignal(SignalName.m_network_select_box_pressed_signal, button_pressed, m_network_info.AddressStr);
    }

    // Getter function for external call  
    public bool IsSelected()
    {
        return m_is_selected;
    }


    /// <summary>
    /// The label passed in should be the one showing this field, since only its text is rewritten.
    /// </summary>
    public void UpdateIP(RichTextLabel label, UInt32 value)
    {
        m_network_info.Address = value;
        label.Text = m_network_info.AddressStr;
        SetUpdated();
    }

    public void UpdatePort(RichTextLabel label, UInt16 value)
    {
        // Stores the new port and shows it in one step; the assignment's value is what gets
        // formatted.
        label.Text = (m_network_info.Port = value).ToString();
        SetUpdated();
    }

    public void UpdateInterface(RichTextLabel label, UInt32 value)
    {
        m_network_info.Interface = value;
        label.Text = m_network_info.InterfaceStr;
        SetUpdated();
    }

    public void UpdateNetmask(RichTextLabel label, UInt32 value)
    {
        m_network_info.Netmask = value;
        label.Text = m_network_info.NetmaskStr;
        SetUpdated();
    }

    public void UpdateString(RichTextLabel label, string value)
    {
        label.Text = value;
        SetUpdated();
    }

    public void UpdateTitle(Label label, string value)
    {
        label.Text = value;
        SetUpdated();
    }

    /**
     * Returns true if SOLRIZO Viewer has not received a beaconxx post from a network in a while
     */
    public bool InformationIsStale()
    {
        // Elapsed ticks over Stopwatch.Frequency gives seconds, e.g. 30,000,000 ticks at
        // 10,000,000 per second is 3.0 s, which already counts as stale.
        return (((float)(Stopwatch.GetTimestamp() - m_time_last_updated)) / (float)Stopwatch.Frequency) >= TIME_UNTIL_STALE; 
    }

    public bool PanelShouldBeDestroyed()
    {
        // Uses the same clock as the stale check, so with 3 s and 5 s a panel is stale for two
        // seconds before it qualifies for removal.
        return (((float)(Stopwatch.GetTimestamp() - m_time_last_updated)) / (float)Stopwatch.Frequency) >= TIME_UNTIL_DESTROY; 
    }

    /// <summary>
    /// Every Update method ends here, so any refresh of a field resets both the stale and the
    /// destroy timers.
    /// </summary>
    private void SetUpdated()
    {
        // A refresh re-enables the checkbox, so code that disables it for a stale entry gets it
        // back once new data arrives.
        m_network_select_box.Disabled = false;
        m_time_last_updated = Stopwatch.GetTimestamp(); 
    }
}
