using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

/// <summary>
/// One UDP receiver: a group address, a port and the local interface to listen on. Addresses are
/// held in network byte order, as they arrive on the wire and as IPAddress takes them.
/// </summary>
public class NetworkInformation
{
    // 0.0.0.0, listen on every interface
    public const uint INTERFACE__ANY_IPV4 = 0;
    // Key of the built-in default stream, a serial that no announcer has
    public const uint DEFAULT_STREAM__SERIAL = 0;
    // 255.255.255.255, what text that is no IPv4 address converts to; it is never available
    private const uint INVALID_IPV4 = 0xFFFFFFFF;

    public uint Address { get; set; }
    public ushort Port { get; set; }
    public uint Interface { get; set; }
    public uint Netmask { get; set; }

    public string AddressStr => new IPAddress(Address).ToString();
    public string InterfaceStr => new IPAddress(Interface).ToString();
    public string NetmaskStr => new IPAddress(Netmask).ToString();

    public NetworkInformation()
    {
    }

    public NetworkInformation(string address, ushort port, string iface)
    {
        Address = GetNetworkOrderAddress(ConvertStringToIPv4(address));
        Port = port;
        Interface = GetNetworkOrderAddress(ConvertStringToIPv4(iface));
    }

    public NetworkInformation(uint address, ushort port, uint iface, uint netmask)
    {
        Address = address;
        Port = port;
        Interface = iface;
        Netmask = netmask;
    }

    public override bool Equals(object obj)
    {
        return obj is NetworkInformation other && Address == other.Address && Port == other.Port && Interface == other.Interface;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Address, Port, Interface);
    }

    /// <summary>
    /// Dotted text to a host order address (a.b.c.d as a<<24|b<<16|c<<8|d). Runs on typed text, so
    /// it never throws: text that is no IPv4 address gives 255.255.255.255.
    /// </summary>
    public static uint ConvertStringToIPv4(string address)
    {
        string[] parts = (address ?? "").Split('.');
        if (parts.Length != 4)
        {
            return INVALID_IPV4;
        }

        uint result = 0;
        foreach (string part in parts)
        {
            if (!byte.TryParse(part, System.Globalization.NumberStyles.None, null, out byte value))
            {
                return INVALID_IPV4;
            }
            result = (result << 8) | value;
        }
        return result;
    }

    public static uint GetNetworkOrderAddress(uint host_order)
    {
        return (uint)IPAddress.HostToNetworkOrder((int)host_order);
    }

    /// <summary>
    /// The IPv4 unicast addresses of this machine's interfaces that are up, as dotted text.
    /// </summary>
    public static List<string> GetAvailableInterfaces()
    {
        List<string> interfaces = new List<string>();
        foreach (var network_interface in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (network_interface.OperationalStatus != OperationalStatus.Up)
            {
                continue;
            }
            foreach (var unicast_address in network_interface.GetIPProperties().UnicastAddresses)
            {
                if (unicast_address.Address.AddressFamily == AddressFamily.InterNetwork)
                {
                    interfaces.Add(unicast_address.Address.ToString());
                }
            }
        }
        return interfaces;
    }

    /// <summary>
    /// True for 0.0.0.0 or an address of this machine; takes a host order address.
    /// </summary>
    public static bool InterfaceIsAvailable(uint host_order_iface)
    {
        if (host_order_iface == INTERFACE__ANY_IPV4)
        {
            return true;
        }
        string iface = new IPAddress(GetNetworkOrderAddress(host_order_iface)).ToString();
        return GetAvailableInterfaces().Contains(iface);
    }

    /// <summary>
    /// True for 0.0.0.0 or when an interface of this machine lies in the subnet of iface and
    /// netmask; takes network order addresses, as announced.
    /// </summary>
    public static bool InterfaceIsAvailable(uint iface, uint netmask)
    {
        return iface == INTERFACE__ANY_IPV4 || FindInterfaceInSubnet(iface, netmask) != null;
    }

    /// <summary>
    /// The address of this machine in the same subnet as the announced interface and netmask;
    /// 0.0.0.0 stays, and when no interface matches the announced one is returned unchanged.
    /// </summary>
    public static string GetEquivalentInterface(string iface, string netmask)
    {
        uint host_order_iface = ConvertStringToIPv4(iface);
        if (host_order_iface == INTERFACE__ANY_IPV4 || host_order_iface == INVALID_IPV4)
        {
            return iface;
        }
        uint host_order_netmask = ConvertStringToIPv4(netmask);
        return FindInterfaceInSubnet(GetNetworkOrderAddress(host_order_iface), GetNetworkOrderAddress(host_order_netmask)) ?? iface;
    }

    // The first address of this machine in the subnet of iface and netmask (network order), or null.
    private static string FindInterfaceInSubnet(uint iface, uint netmask)
    {
        IPAddress address = new IPAddress(iface);
        IPAddress subnet_mask = new IPAddress(netmask);
        foreach (string available in GetAvailableInterfaces())
        {
            if (IPAddress.Parse(available).IsInSameSubnet(address, subnet_mask))
            {
                return available;
            }
        }
        return null;
    }
}
