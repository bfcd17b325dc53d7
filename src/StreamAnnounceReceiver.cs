/*
 * Listens on a fixed multicast group and port for announce packets and merges stream-destination,
 * hostname and instance-name announcements into one StreamInformation per device serial. Changed
 * entries are passed to registered observers. Packet handlers write into a shared dictionary and a
 * pending-serial list under a mutex. _Process drains that list under the same mutex each frame and
 * calls each observer's Update with the serial and its current record. DisconnectReceiver and
 * Reconnect remove and re-add the same multicast network.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;

public partial class StreamAnnounceReceiver : Node
{
    public static string CONFIG_IP_ADDRESS = "239.255.76.67";
    public static ushort CONFIG_PORT = 7671;
    public static string INTERFACE__ANY = "0.0.0.0";
    public NetworkManager m_config_receiver;
    private NetworkInformation m_network_info;
    /// <summary>
    /// Whichever announcement type arrives first creates the entry, and later ones fill their
    /// fields on that same object, so observers receive the same reference each time.
    /// </summary>
    private Dictionary<uint, StreamInformation> m_stream_information = new Dictionary<uint, StreamInformation>();
    /// <summary>
    /// A serial can appear several times if several announcements arrive between frames, and
    /// observers are then notified once per appearance.
    /// </summary>
    private List<uint> m_updated_information = new List<uint>();
    private Mutex m_update_mutex = new Mutex();
    private List<IStreamAnnounceObserver> m_observers = new List<IStreamAnnounceObserver>();
    private readonly string[] VALID_STREAM_NAMES = { "external", "user" };

    /// <summary>
    /// The passed manager only supplies a parent node; the new manager is added as its sibling
    /// through a deferred call, so it joins the tree after construction returns.
    /// </summary>
    public StreamAnnounceReceiver(NetworkManager network_manager)
    {
        // Create a non active network manager to take data and process it into stream information
        m_config_receiver = new NetworkManager(false);
        network_manager.GetParent().CallDeferred("add_child", m_config_receiver);

        m_network_info = new NetworkInformation(CONFIG_IP_ADDRESS, CONFIG_PORT, INTERFACE__ANY);

        // Subscriptions are registered right away, before the deferred add_child has run.
        this.InitializeUdpReceiver();
    }

    public void DisconnectReceiver()
    {
        m_config_receiver.RemoveNetwork(m_network_info.AddressStr, m_network_info.Port, m_network_info.InterfaceStr);
    }

    public void AddSubscriber(IStreamAnnounceObserver observer)
    {
        m_observers.Add(observer);
    }

    public void RemoveSubscriber(IStreamAnnounceObserver observer)
    {
        m_observers.Remove(observer);
    }

    public void NotifySubscribers(uint serial, StreamInformation info)
    {
        foreach (var observer in m_observers)
        {
            observer.Update(serial, info);
        }
    }

    public void Reconnect()
    {
        m_config_receiver.AddNetwork(CONFIG_IP_ADDRESS, CONFIG_PORT, INTERFACE__ANY);
    }

    public override void _Process(double delta)
    {
        // Count is checked before locking; anything added after this check is reported on a later
        // frame.
        if (m_updated_information.Count == 0)
        {
            return;
        }

        m_update_mutex.Lock();
        for (var i = 0; i < m_updated_information.Count; i++)
        {
            // Notify Subscribers
            NotifySubscribers(m_updated_information[i], m_stream_information[m_updated_information[i]]);
        }
        m_updated_information.Clear();
        m_update_mutex.Unlock();
    }

    public void InitializeUdpReceiver()
    {
        // Each subscription pairs a packet type with its size check and its handler.
        m_config_receiver.Subscribe(CdpStreamInformation.TYPE, CdpStreamInformation.SizeIsValid, ProcessStreamInformation);
        m_config_receiver.Subscribe(CdpHostnameAnnounce.TYPE, CdpHostnameAnnounce.SizeIsValid, ProcessHostname);
        m_config_receiver.Subscribe(CdpInstanceNameAnnounce.TYPE, CdpInstanceNameAnnounce.SizeIsValid, ProcessInstanceName);
    }

    public void ProcessStreamInformation(uint serial_Number, uint sequence, CdpDataItem data_Item)
    {
        CdpStreamInformation stream_info = new CdpStreamInformation(data_Item.GetData());
        // Announcements for streams other than "external" and "user" are dropped before locking
        // and trigger no notification.
        if (!VALID_STREAM_NAMES.Contains(stream_info.mName))
        {
            return;
        }
        // The dictionary is changed under the same mutex that _Process reads it under.
        m_update_mutex.Lock();
        // An existing entry is updated in place so that hostname and instance name already
        // received are kept.
        if (m_stream_information.TryGetValue(serial_Number, out var stream_info_ref))
        {
            stream_info_ref.m_ip = stream_info.mDestIp;
            stream_info_ref.m_port = stream_info.mDestPort;
            stream_info_ref.m_interface = stream_info.mInterfaceIp;
            stream_info_ref.m_netmask = stream_info.mInterfaceNetmask;
        }
        else
        {
            m_stream_information[serial_Number] = new();
            m_stream_information[serial_Number].m_ip = stream_info.mDestIp;
            m_stream_information[serial_Number].m_port = stream_info.mDestPort;
            m_stream_information[serial_Number].m_interface = stream_info.mInterfaceIp;
            m_stream_information[serial_Number].m_netmask = stream_info.mInterfaceNetmask;
        }
        m_updated_information.Add(serial_Number);
        m_update_mutex.Unlock();
    }

    public void ProcessHostname(uint serial_number, uint sequence, CdpDataItem data_item)
    {
        // Hostname and instance-name announcements are recorded whatever the stream name, so an
        // entry can exist without an address.
        var hostname_info = new CdpHostnameAnnounce(data_item.GetData());
        m_update_mutex.Lock();
        if (m_stream_information.TryGetValue(serial_number, out var stream_info_ref))
        {
            stream_info_ref.m_host_name = hostname_info.mHostname;
        }
        else
        {
            m_stream_information[serial_number] = new();
            m_stream_information[serial_number].m_host_name = hostname_info.mHostname;
        }
        m_updated_information.Add(serial_number);
        m_update_mutex.Unlock();
    }

    public void ProcessInstanceName(uint serial_number, uint sequence, CdpDataItem data_item)
    {
        var instance_name_info = new CdpInstanceNameAnnounce(data_item.GetData());
        m_update_mutex.Lock();
        if (m_stream_information.TryGetValue(serial_number, out var stream_info_ref))
        {
            stream_info_ref.m_instance_name = instance_name_info.mInstanceName;
        }
        else
        {
            m_stream_information[serial_number] = new();
            m_stream_information[serial_number].m_instance_name = instance_name_info.mInstanceName;
        }
        m_updated_information.Add(serial_number);
        m_update_mutex.Unlock();
    }
}

public class StreamInformation
{
    public uint m_ip;
    public ushort m_port;
    public uint m_interface;
    public string m_instance_name;
    public string m_host_name;
    public uint m_netmask;
}
