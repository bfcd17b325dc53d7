/*
 * Holds the input fields and title label of one numbered UDP receiver entry.
 */
using Godot;

// contains the ip address, port, and interface of a network config entry
public class NetworkConfigEntry
{
    public LineEdit m_ip;
    public LineEdit m_port;
    public LineEdit m_interface;
    public Label m_title;

    private int m_num;

    public NetworkConfigEntry(LineEdit ip, LineEdit port, LineEdit interface_value, Label title, int num)
    {
        m_ip = ip;
        m_port = port;
        m_interface = interface_value;
        m_title = title;
        m_num = num;
    }

    /// <summary>
    /// Decrements the number and relabels, so entry 3 becomes "Udp Receiver 2"; entry 1 keeps its
    /// number and its title.
    /// </summary>
    public void UpdateTitle()
    {
        if (m_num != 1)
        {
            m_num--;
            m_title.Text = "Udp Receiver " + m_num;
        }
    }
}
