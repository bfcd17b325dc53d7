/*
 * Receives datagrams on a UDP socket, multicast or unicast, on a background thread and hands each
 * decoded data item to NetworkManager subscribers. _Ready starts a thread that runs Listen with
 * the token of a fresh CancellationTokenSource. Listen opens, configures and binds m_socket, then
 * polls it with a short timeout, decoding each datagram into one reused CdpPacket and calling
 * AlertSubscribers for each item that has data. _ExitTree cancels the token, the loop stops at its
 * next check, and the thread's finally block closes the socket. ProcessCDP runs the same
 * decode-and-dispatch on a buffer the caller supplies.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

public partial class NetworkListener : Node
{
    /// <summary>
    /// Datagrams no longer than this are skipped by ProcessCDP.
    /// </summary>
    private const int CDP_HEADER_SIZE = 20;
    public string m_group;
    public int m_port;
    public string m_iface;

    private NetworkManager m_network;
    private MessageWindow m_message_window;

    private Thread m_listenerThread;
    private CancellationTokenSource m_cancellation_token;
    /// <summary>
    /// One receive buffer shared by every Receive call, so only the listener thread may use it.
    /// </summary>
    private Dictionary<int, Socket> m_clients = new Dictionary<int, Socket>();
    // The socket Listen opened, closed when Listen ends or fails
    private Socket m_socket;

    private const int MAX_PACKET_BUFFER_SIZE = 65536;
    private const byte MULTICAST_RANGE__MIN_UPPER_BYTE = 224;
    private const byte MULTICAST_RANGE__MAX_UPPER_BYTE = 239;

    private const int RECEIVE_BUFFER_SIZE = 65536;
    private const int SOL_SOCKET = 1;
    private const int SO_BINDTODEVICE = 25;
    private byte[] m_data_buffer = new byte[RECEIVE_BUFFER_SIZE];

    public NetworkListener(NetworkManager network, string m_group = "239.255.76.67", int m_port = 7667, string m_iface = "0.0.0.0")
    {
        m_network = network;
        this.m_group = m_group;
        this.m_port = m_port;
        this.m_iface = m_iface;
    }

    public override void _Ready()
    {
        m_message_window = GetNode<MessageWindow>("../../UserInterface/MessageWindow");
        m_cancellation_token = new CancellationTokenSource();
        // A failure while opening or binding is reported once and ends the thread. Errors after
        // setup are caught inside Listen's loop instead.
        m_listenerThread = new Thread(() =>
        {
            try
            {
                Listen(m_group, m_port, m_iface, m_cancellation_token.Token);
            } catch
            {
                m_message_window.Print($"Failed to Open Receiver on {m_group} : {m_port} Interface - {m_iface}", Colors.ERROR_MESSAGE_COLOR);
            } finally
            {
                // Frees the port and the multicast memberships
                m_socket?.Close();
            }
        });
        m_listenerThread.Start();
    }

    public override void _ExitTree()
    {
        // Listen checks the token only between receives, so it stops within about one 200 ms
        // receive timeout.
        m_cancellation_token.Cancel();
        m_cancellation_token.Dispose();
        base._ExitTree();
    }

    public void PrintCloseConnection()
    {
        m_message_window.Print($"Closing Receiver on {m_group} : {m_port} Interface - {m_iface}", Colors.NOTICE_MESSAGE_COLOR);
    }

    public void Listen(string group_string, int port, string iface_string, object token_source)
    {
        // The token arrives boxed as an object and is cast back to CancellationToken below. A null
        // argument returns before any socket is opened.
        if (token_source == null)
        {
            return;
        }

        IPAddress group = IPAddress.Parse(group_string);
        IPAddress iface = IPAddress.Parse(iface_string);
        byte[] groupBytes = group.GetAddressBytes();

        IPEndPoint ipEndPoint;
        Socket socket;
        if (groupBytes[0] >= MULTICAST_RANGE__MIN_UPPER_BYTE && groupBytes[0] <= MULTICAST_RANGE__MAX_UPPER_BYTE)
        {
            // On Windows the socket binds to the interface address. Elsewhere it binds to the
            // group address itself.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                ipEndPoint = new IPEndPoint(iface, port);
            } else
            {
                ipEndPoint = new IPEndPoint(group, port);
            }

            socket = m_socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // This stops the socket from claiming the port exclusively, so other sockets can also
            // bind it.
            socket.ExclusiveAddressUse = false;
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);

            // The wildcard interface means joining the group on each address from
            // GetAvailableInterfaces. An address that refuses the membership is skipped, so the
            // listener still runs if only some joins succeed.
            if (iface_string == "0.0.0.0")
            {
                List<string> available_interfaces = NetworkInformation.GetAvailableInterfaces();
                for (int i = 0; i < available_interfaces.Count; i++)
                {
                    try
                    {
                        socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(group, IPAddress.Parse(available_interfaces[i])));
                    } catch
                    {
                        continue;
                    }
                }
            } else
            {
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(group, iface));

                // On non-Windows systems, the interface whose unicast address text equals
                // iface_string is found, and the socket is tied to it by name through
                // SO_BINDTODEVICE. If no address matches, no device binding is made.
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    foreach (var networkInterface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                    {
                        var ipProperties = networkInterface.GetIPProperties();
                        var unicastAddresses = ipProperties.UnicastAddresses;

                        if (unicastAddresses != null)
                        {
                            foreach (var unicastAddress in unicastAddresses)
                            {
                                if (iface_string == unicastAddress.Address.ToString())
                                {
                                    byte[] buffer = new byte[System.Text.Encoding.UTF8.GetByteCount(networkInterface.Name)];
                                    System.Text.Encoding.UTF8.GetBytes(networkInterface.Name, buffer);
                                    Span<byte> data = new Span<byte>(buffer);

                                    socket.SetRawSocketOption(SOL_SOCKET, SO_BINDTODEVICE, data);
                                }
                            }
                        }
                    }
                }
            }

            socket.Bind(ipEndPoint);
        } else
        {
            socket = m_socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                ipEndPoint = new IPEndPoint(iface, port);
            } else
            {
                ipEndPoint = new IPEndPoint(group, port);
            }

            socket.Bind(ipEndPoint);
        }

        // Without this timeout, Receive would block forever and the cancellation check would never
        // run again.
        socket.ReceiveTimeout = 200;

        // A single packet object is refilled for each datagram, so items taken from it belong to
        // the current datagram only.
        CdpPacket packet = new CdpPacket();
        m_message_window.Print("Setting up Receiver on " + m_group + " : " + m_port.ToString() + " Interface - " + m_iface, Colors.INFO_MESSAGE_COLOR);

        var token = (CancellationToken)token_source;

        while (true)
        {
            try
            {
                if (token.IsCancellationRequested)
                {
                    break;
                }
                byte[] data = Receive(socket);
                if (data != null)
                {
                    packet.ReplaceWithBufferContents(data);
                    List<CdpDataItem> data_items = packet.GetDataItems();
                    for (int i = 0; i < data_items.Count; i++)
                    {
                        CdpDataItem item = data_items[i];
                        if (item.GetData() != null)
                        {
                            m_network.AlertSubscribers(packet.GetSerialNumber(), packet.GetSequence(), ref item);
                        }
                    }
                }
            } catch (Exception error) { 
                m_message_window.Print(error.ToString(), Colors.ERROR_MESSAGE_COLOR);
            }
        }
    }

    /// <summary>
    /// Returns a new array holding exactly the received bytes, copied out of the shared buffer. Any
    /// exception, including the 200 ms timeout, gives null, which the loop treats as nothing
    /// received.
    /// </summary>
    private byte[] Receive(Socket socket)
    {
        try
        {
            int length = socket.Receive(m_data_buffer);
            byte[] buffer = new byte[length];
            Array.Copy(m_data_buffer, buffer, length);
            return buffer;
        } catch
        {
            return null;
        }
    }

    /// <summary>
    /// bytesReceived is used only for the size check: 21 or more passes, 20 or fewer does nothing.
    /// The whole data array is what gets decoded, and each call uses its own packet object.
    /// </summary>
    public void ProcessCDP(ref byte[] data, int bytesReceived)
    {
        if (bytesReceived > CDP_HEADER_SIZE)
        {
            CdpPacket packet = new CdpPacket();
            try
            {
                if (data != null)
                {
                    packet.ReplaceWithBufferContents(data);
                    List<CdpDataItem> data_items = packet.GetDataItems();
                    for (int i = 0; i < data_items.Count; i++)
                    {
                        CdpDataItem item = data_items[i];
                        if (item.GetData() != null)
                        {
                            m_network.AlertSubscribers(packet.GetSerialNumber(), packet.GetSequence(), ref item);
                        }
                    }
                }
            } catch (Exception error)
            {
                m_message_window.Print(error.ToString(), Colors.ERROR_MESSAGE_COLOR);
            }
        }
    }
}
