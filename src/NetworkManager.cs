/*
 * Manages UDP multicast network listeners and routes each received data item to subscribers
 * registered for its item type. AddNetwork and RemoveNetwork keep three collections keyed by the
 * same id: stored addresses, the ids already issued, and the listener child node for each network.
 * Listeners pass data in through AlertSubscribers, which reads the subscription table under the
 * same mutex that Subscribe takes. When saveable, the stored addresses are written to and restored
 * from the viewer configuration as a "network_settings" JSON array, and loading replaces every
 * current network.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Godot;

public partial class NetworkManager : Node
{
  private ConfigLoader m_config_loader;
  private PausePlay m_pause_play;
  private Navbar m_navbar;
  /// <summary>
  /// Set only by the constructors; when false, _Ready never hooks into the viewer config, so
  /// networks are neither saved nor restored.
  /// </summary>
  private bool m_saveable;
  [Export]
  public string m_default_group = "239.255.76.67";
  [Export]
  public ushort m_default_port = 7667;
  [Export]
  public string m_default_iface = "0.0.0.0";

  //< DataAPI Object Type(ushort), < function that takes in the item data size to determine if it is correct and gets subscribers, list of subscribers(func<serialNum, seq, data> callback)>>
  private Dictionary<ushort, Tuple<Func<ushort, ushort, bool>, List<Callback>>> m_subscriptions = new Dictionary<ushort, Tuple<Func<ushort, ushort, bool>, List<Callback>>>();
  /// <summary>
  /// Keyed by the same id as m_addresses, but a network added as non-saveable has an entry only
  /// here.
  /// </summary>
  private Dictionary<int, NetworkListener> m_listeners = new Dictionary<int, NetworkListener>();

  //map of address ids to address objects
  //  id is a unique key that is not persistant and cannot be reconstruced with its parameters
  private Dictionary<int, NetworkInformation> m_addresses = new Dictionary<int, NetworkInformation>();
  //set of ids to assure the uniqueness of new ids
  private HashSet<int> m_address_ids = new HashSet<int>();

  /// <summary>
  /// Both sentinels are negative, while AddNetworkInformation issues ids from Random.Next, which is
  /// never negative, so issued ids cannot collide with them.
  /// </summary>
  private const int INVALID_ADDRESS_ID = -1;
  private const int CONFIG_ADDRESS_ID = -2;

  private Mutex m_subscriptions_mutex = new Mutex();

  public NetworkManager()
  {
    m_saveable = true;
  }
  
  public NetworkManager(bool saveable)
  {
    m_saveable = saveable;
  }

  public override void _Ready()
  {
    // These sibling paths must exist when the node enters the tree, or GetNode fails here.
    m_config_loader = GetNode<ConfigLoader>("../ConfigLoader");
    m_pause_play = GetNode<PausePlay>("../PausePlay");
    m_navbar = GetNode<Navbar>("../UserInterface/Navbar");

    if (m_saveable)
    {
      m_config_loader.ViewerConfigSubscribe(SaveViewerConfig, LoadViewerConfig);
    }
    
    base._Ready();
  }
  public override void _ExitTree()
  {
    // Callback objects are nodes, so each one is queued for freeing when this manager leaves the
    // tree.
    foreach (var subscription in m_subscriptions)
    {
      foreach (var callback in subscription.Value.Item2)
      {
        callback.QueueFree();
      }
    }
    base._ExitTree();
  }

  public void AddNetwork(string group, ushort port, string iface, bool saveable = true)
  {
    // An already known address returns early, but the config address falls through so that it can
    // be stored and given a listener if it has none.
    if (GetAddressId(group, port, iface) != INVALID_ADDRESS_ID &&
        GetAddressId(group, port, iface) != CONFIG_ADDRESS_ID)
    {
      return;
    }

    int id = AddNetworkInformation(group, port, iface, saveable);

    if (id == INVALID_ADDRESS_ID)
    {
      return;
    }

    // For the config address the id is CONFIG_ADDRESS_ID, so at most one config listener exists at
    // a time.
    if (!m_listeners.ContainsKey(id))
    {
      NetworkListener listener = new NetworkListener(this, group, port, iface);
      m_listeners.Add(id, listener);
      AddChild(listener);
    }

  }

  public void RemoveNetwork(string group, ushort port, string iface, bool saveable = true)
  {
    int id = GetAddressId(group, port, iface);

    if (id == INVALID_ADDRESS_ID)
    {
      return;
    }

    // A non-saveable removal keeps the stored address, so the network still appears in
    // GetAddresses and in saved config; only its listener is closed.
    if (saveable)
    {
      m_addresses.Remove(id);
      m_address_ids.Remove(id);
    }
    else if (id == CONFIG_ADDRESS_ID && m_addresses.ContainsKey(id))
    {
      //do not remove a configuration address if there are normal address, use other function instead
      return;
    }

    if (m_listeners.TryGetValue(id, out var listener))
    {
      listener.PrintCloseConnection();
      m_listeners.Remove(id);
      listener.QueueFree();
    }
  }
  public void RemoveAllNetworks()
  {
    foreach (var listener in m_listeners.Values)
    {
      listener.PrintCloseConnection();
      listener.QueueFree();
    }

    m_listeners.Clear();
    m_addresses.Clear();
    m_address_ids.Clear();
  }

  public Dictionary<int, NetworkInformation> GetAddresses()
  {
    return m_addresses;
  }

  public void AlertSubscribers(uint serialNumber, uint sequence, ref CdpDataItem dataItem)
  {
    // Items that arrive while paused are dropped, not queued, so subscribers never see them.
    if (m_pause_play.IsPaused())
    {
      return;
    }

    m_subscriptions_mutex.Lock();

    // The size check registered by the first subscriber of a type is applied for all its
    // subscribers; if it fails nobody is called.
    // A subscriber that throws still leaves the mutex unlocked.
    try
    {
      if (m_subscriptions.TryGetValue(dataItem.GetItemType(), out var subscriberValue) &&
        subscriberValue.Item1(dataItem.GetDataLength(), dataItem.GetItemType()))
      {
        foreach (Callback subscriber in subscriberValue.Item2)
        {
          subscriber.mFunction(serialNumber, sequence, dataItem);
        }
      }
    }
    finally
    {
      m_subscriptions_mutex.Unlock();
    }
  }
  public void Subscribe(ushort key, Func<ushort, ushort, bool> sizeCheck, Callback callback)
  {
    m_subscriptions_mutex.Lock();
    // For an existing key the new sizeCheck is ignored and only the callback is appended.
    if (m_subscriptions.ContainsKey(key))
    {
      m_subscriptions[key].Item2.Add(callback);
    }
    else
    {
      List<Callback> callbacks = new List<Callback>();
      callbacks.Add(callback);
      m_subscriptions.Add(key, new Tuple<Func<ushort, ushort, bool>, List<Callback>>(sizeCheck,callbacks));
    }
    m_subscriptions_mutex.Unlock();
  }

  /// <summary>
  /// Wraps the handler in a Callback node; see the Subscribe above.
  /// </summary>
  public void Subscribe(ushort key, Func<ushort, ushort, bool> sizeCheck, Action<uint, uint, CdpDataItem> function)
  {
    Subscribe(key, sizeCheck, new Callback(function));
  }

  public override void _Notification(int what)
  {
    if (what == Node.NotificationWMCloseRequest)
    {
      foreach (Node child in GetChildren())
      {
        // Children include every listener, so each one is queued for freeing before quitting.
        child.QueueFree();
      }
      GetTree().Quit();
    }
  }

  public int GetAddressId(string ipAddr, ushort port, string iface)
  {
    NetworkInformation networkInfo = new NetworkInformation(ipAddr, port, iface);

    // Matching uses NetworkInformation's own equality, then the listener's group, port and
    // interface strings; the config address is recognised even when neither holds it.
    if (m_addresses.ContainsValue(networkInfo))
    {
      return m_addresses.FirstOrDefault(x => x.Value.Equals(networkInfo)).Key;
    }

    // A network added as non-saveable has no stored address, only its listener.
    foreach (var listener in m_listeners)
    {
      if (listener.Value.m_group == ipAddr && listener.Value.m_port == port && listener.Value.m_iface == iface)
      {
        return listener.Key;
      }
    }

    if (IsConfigReceiver(ipAddr, port, iface))
    {
      return CONFIG_ADDRESS_ID;
    }

    return INVALID_ADDRESS_ID;
  }

  private bool IsConfigReceiver(string ipAddr, ushort port, string iface)
  {
    return ipAddr == StreamAnnounceReceiver.CONFIG_IP_ADDRESS 
      && port == StreamAnnounceReceiver.CONFIG_PORT
      && iface == "0.0.0.0";
  }

  private int AddNetworkInformation(string ipAddr, ushort port, string iface, bool saveable)
  {
    NetworkInformation info = new NetworkInformation(ipAddr, port, iface);
    int id = GetAddressId(ipAddr, port, iface);

    if (id != INVALID_ADDRESS_ID)
    {
      // A saveable config address is stored under the fixed key -2, so it is saved with the rest
      // and replaced instead of duplicated.
      if (id == CONFIG_ADDRESS_ID && saveable)
      {
        m_addresses[CONFIG_ADDRESS_ID] = info;
      }
      return id;
    }

    Random random = new Random();

    int newId = random.Next();

    // The id is reserved even when not saveable, so a later network cannot receive the same id as
    // an existing listener.
    while (m_address_ids.Contains(newId))
    {
      newId = random.Next();
    }

    m_address_ids.Add(newId);

    if (saveable)
    {
      m_addresses[newId] = info;
    }

    return newId;
  }


  private string SaveViewerConfig()
  {
    List<dynamic> networks = new List<dynamic> { };
    foreach (var network in m_addresses.Values)
    {
      var newObj = new
      {
        ip = network.AddressStr,
        port = network.Port,
        iface = network.InterfaceStr
      };
      networks.Add(newObj);
    }
    // The result is a bare key and value, not a full object; for one stored network it is
    // "network_settings":[{"ip":...,"port":7667,"iface":...}], with port as a number.
    string data = "\"network_settings\":" + JsonConvert.SerializeObject(networks);
    return data;
  }

  private void LoadViewerConfig(string data)
  {
    // Every existing listener and address is dropped first, so a loaded config replaces the
    // current networks instead of merging with them.
    RemoveAllNetworks();
    JObject o = JsonConvert.DeserializeObject<JObject>(data);
    if (o != null)
    {
      var allNetworks = o["network_settings"];
      if (allNetworks != null)
      {
        foreach (var network in allNetworks.Children().ToList())
        {
          // Each entry needs ip, port and iface; the port text must parse as a ushort, so a value
          // above 65535 throws here.
          AddNetwork(network["ip"].ToString(), ushort.Parse(network["port"].ToString()), network["iface"].ToString(), true);
        }
      }
    }

    // If the config held no networks, the user is prompted to choose one.
    if (m_listeners.Count == 0)
    {
      m_navbar.OpenNetworkSelectPopup();
    }
  }
}
