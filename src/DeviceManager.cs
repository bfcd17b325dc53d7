/*
 * Keeps the viewer's set of tracked devices, tags and anchors, in step with incoming CDP packets
 * and with the viewer's saved settings. _Ready registers a handler for each CDP item type.
 * Position and infrastructure handlers spawn or update device nodes, and status handlers feed
 * device state and heatmap data. Handlers queue their scene changes with CallDeferred, while two
 * mutexes guard the shared dictionaries. Per-device settings live in a serial-keyed cache that
 * outlasts removal, so a device that reappears gets its settings back. _Process redraws the
 * heatmap at a fixed rate from the anchor statuses gathered since the previous pass.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Linq;

public partial class DeviceManager : Node3D
{
    /// <summary>
    /// Guards m_device_dict and also m_anchor_status_data, which packet handlers fill and
    /// VisualizeHeatmap reads and clears; most methods hold it only for the lookup and release it
    /// before calling into the device.
    /// </summary>
    public Mutex m_device_mutex = new Mutex();
    /// <summary>
    /// Guards only m_unconfigured_device_serial_nums; this class never holds it together with
    /// m_device_mutex.
    /// </summary>
    private Mutex m_unconfigured_device_mutex = new Mutex();
    /// <summary>
    /// Live devices keyed by serial number; entries are added when a device spawns and removed by
    /// RemoveDevice, ClearDevices or HandleDeviceSwitchedType.
    /// </summary>
    public Dictionary<uint, Device> m_device_dict = new Dictionary<uint, Device>();
    /// <summary>
    /// Per-serial settings that outlive the device node: RemoveDevice and SaveViewerConfig write
    /// live settings in, LoadViewerConfig rebuilds it from a file, and LoadCachedDeviceSettings
    /// hands an entry back to a device with the same serial.
    /// </summary>
    public Dictionary<uint, DeviceSettings> m_device_settings_cache = new Dictionary<uint, DeviceSettings>();
    // Used to collect data in the case of heatmap mode being active
    public Dictionary<uint, CdpAnchorStatus> m_anchor_status_data = new Dictionary<uint, CdpAnchorStatus>();
    // Used to collect moving average data in the case of heatmap mode being active
    public Dictionary<uint, MovingAverage> m_average_quality_data = new Dictionary<uint, MovingAverage>();
    /// <summary>
    /// Viewer-wide defaults; devices without a cache entry start from a copy of these, and the
    /// group update methods compare against them to tell which devices still follow the defaults.
    /// </summary>
    public DeviceSettings m_global_settings = new DeviceSettings();
    /// <summary>
    /// Serials whose latest infrastructure packet reported them unconfigured; it is updated on
    /// every infrastructure packet, but UpdateTag consults it only while
    /// m_ignore_unconfigured_devices is set.
    /// </summary>
    private HashSet<uint> m_unconfigured_device_serial_nums = new HashSet<uint>();
    private SensorData m_sensor_data = new SensorData();
	private PackedScene m_anchor_scene;
	private PackedScene m_tag_scene;
    private Mesh m_orientation_arrow_mesh;
    private Main m_main;
    private Navbar m_navbar;
    private MessageWindow m_message_window;
    private NetworkManager m_network;
    private Node3D m_devices;
    private BoundaryGrid m_boundary;
    private Timer m_server_status_timer;
    /// <summary>
    /// Set when the timeout warning has been printed, so SetReceivingServerStatus prints the
    /// recovery message once per warning.
    /// </summary>
    private bool m_alerted_user_about_server_status = false;
    private bool m_ignore_unconfigured_devices = false;
    public ConfigLoader m_config_loader;
    public PausePlay m_pause_play;
    public bool m_ignore_device_names = false;
    /// <summary>
    /// Serial of the device the heatmap is centred on; 0 means no focus, and then
    /// UpdateAnchorStatusData stores nothing.
    /// </summary>
    private uint m_heatmap_focused_device_serial = 0;
    /// <summary>
    /// Serial of the good anchor with the highest moving-average quality since the focus was set; 0
    /// means none has been picked yet.
    /// </summary>
    private uint m_max_quality_serial = 0;
    public float m_serial_number_size_scale = 3.0f;
    public bool m_heatmap_mode_active = false;
    /// <summary>
    /// Seconds since the heatmap was last drawn; it keeps growing while heatmap mode is off or
    /// playback is paused, so the first eligible frame afterwards redraws at once.
    /// </summary>
    private double m_time_since_last_recolor = 0.0;
    /// <summary>
    /// Heatmap redraws per second. The wait between redraws is 1 / rate, so 0.1 s at 10; a rate of
    /// 0 gives an infinite wait and no redraws.
    /// </summary>
    public int m_heatmap_refresh_rate = 10;
    /// <summary>
    /// Matched against Colors.HEATMAP_COLOR_SCHEMES in CalculateHeatmapColor; a value outside the
    /// named cases uses the green-to-red scheme.
    /// </summary>
    public int m_heatmap_color_scheme = 0;
    public bool m_orientation_display_active = false;
    /// <summary>
    /// Shared by both clear-color messages in ClearDeviceColor, so clear-all and single-device
    /// messages are limited together.
    /// </summary>
    private SpamLimiter m_clear_cdp_color_spam_limiter;
    /// <summary>
    /// Length of the one-shot server status timer, which every infrastructure packet restarts; when
    /// it runs out, ServerTimedOut may warn the user.
    /// </summary>
    private const int SERVER_STATUS_TIMEOUT_LENGTH = 15; // Seconds
	
	private const string ORIENTATION_ARROW_MESH_PATH = "res://Assets/arrow.obj";
    private const int CDP_COLOR_CLEAR_SPAM_INTERVAL = 10; // Seconds
	private static readonly float TAG_SPHERE_COLLISION_RADIUS = 0.08f;
	private static readonly float TAG_ARROW_COLLISION_RADIUS = 0.15f;
    #nullable enable
    /// <summary>
    /// Emitted by UpdateAnchorLabelVisibility with whether anchor serial labels should be shown.
    /// </summary>
    [Signal]
    public delegate void m_update_anchor_label_visibility_signalEventHandler(bool is_to_show);
    #nullable enable
    /// <summary>
    /// Emitted by UpdateTagLabelVisibility with whether tag serial labels should be shown.
    /// </summary>
    [Signal]
    public delegate void m_update_tag_label_visibility_signalEventHandler(bool is_to_show);
	

	/// <summary>
	/// Loads the device scenes and arrow mesh, starts the server status timer, resolves other nodes
	/// by fixed relative paths and then registers packet handlers. The node lookups come first
	/// because the subscriptions hand out m_message_window.PrintCdpMessage, and the handlers use
	/// the other nodes.
	/// </summary>
	public override void _Ready()
	{
        m_anchor_scene = GD.Load<PackedScene>("res://Scenes/anchor.tscn");
        m_tag_scene = GD.Load<PackedScene>("res://Scenes/tag.tscn");
        m_orientation_arrow_mesh = GD.Load<Mesh>(ORIENTATION_ARROW_MESH_PATH);
        // The one-shot timer starts at load, so ServerTimedOut fires after
        // SERVER_STATUS_TIMEOUT_LENGTH seconds unless an infrastructure packet restarts it first;
        // with no devices yet, that timeout prints nothing.
        m_server_status_timer = new Timer();
        m_server_status_timer.OneShot = true;
        m_server_status_timer.Timeout += () => ServerTimedOut();
        AddChild(m_server_status_timer);
        m_server_status_timer.Start(SERVER_STATUS_TIMEOUT_LENGTH);
        // These relative paths tie this node to a fixed place in the scene tree.
        m_main = GetNode<Main>("../../../Main");
        m_navbar = GetNode<Navbar>("../../UserInterface/Navbar");
        m_message_window = GetNode<MessageWindow>("../../UserInterface/MessageWindow");
        m_config_loader = GetNode<ConfigLoader>("../../ConfigLoader");
        m_network = GetNode<NetworkManager>("../../NetworkManager");
        m_devices = GetNode<Node3D>("Devices");
        m_boundary = GetNode<BoundaryGrid>("../BoundaryGrid");
        m_pause_play = GetNode<PausePlay>("../../PausePlay");
        // Messages about clearing packet colors go through this limiter with a 10 second interval.
        m_clear_cdp_color_spam_limiter = new SpamLimiter();
        m_clear_cdp_color_spam_limiter.m_spam_interval = CDP_COLOR_CLEAR_SPAM_INTERVAL;
        // Each Subscribe pairs a CDP item type with its size check and handler. Several versions
        // of one item share a handler, and handlers that pass data_item.GetItemType() to the
        // packet constructor let it tell the versions apart.
        m_network.Subscribe(CdpDataPressureLps.TYPE, CdpDataPressureLps.SizeIsValid, m_sensor_data.ProcessPressureLpsData);
        m_network.Subscribe(CdpDataPressure.TYPE_V1, CdpDataPressure.SizeIsValid, m_sensor_data.ProcessPressureData);
        m_network.Subscribe(CdpDataPressure.TYPE_V2, CdpDataPressure.SizeIsValid, m_sensor_data.ProcessPressureData);
        m_network.Subscribe(CdpDataTemperatureLps.TYPE, CdpDataTemperatureLps.SizeIsValid, m_sensor_data.ProcessTemperatureLpsData);
        m_network.Subscribe(CdpDataTemperature.TYPE_V1, CdpDataTemperature.SizeIsValid, m_sensor_data.ProcessTemperatureData);
        m_network.Subscribe(CdpDataTemperature.TYPE_V2, CdpDataTemperature.SizeIsValid, m_sensor_data.ProcessTemperatureData);
        m_network.Subscribe(CdpDataAccelerometerMpu.TYPE_V1, CdpDataAccelerometerMpu.SizeIsValid, m_sensor_data.ProcessAccelerometerMpuData);
        m_network.Subscribe(CdpDataAccelerometerMpu.TYPE_V2, CdpDataAccelerometerMpu.SizeIsValid, m_sensor_data.ProcessAccelerometerMpuData);
        m_network.Subscribe(CdpDataAccelerometer.TYPE_V1, CdpDataAccelerometer.SizeIsValid, m_sensor_data.ProcessAccelerometerData);
        m_network.Subscribe(CdpDataAccelerometer.TYPE_V2, CdpDataAccelerometer.SizeIsValid, m_sensor_data.ProcessAccelerometerData);
        m_network.Subscribe(CdpDataAccelerometer.TYPE_V3, CdpDataAccelerometer.SizeIsValid, m_sensor_data.ProcessAccelerometerData);
        m_network.Subscribe(CdpDataGyroscopeMpu.TYPE_V1, CdpDataGyroscopeMpu.SizeIsValid, m_sensor_data.ProcessGyroscopeMpuData);
        m_network.Subscribe(CdpDataGyroscopeMpu.TYPE_V2, CdpDataGyroscopeMpu.SizeIsValid, m_sensor_data.ProcessGyroscopeMpuData);
        m_network.Subscribe(CdpDataGyroscope.TYPE_V1, CdpDataGyroscope.SizeIsValid, m_sensor_data.ProcessGyroscopeData);
        m_network.Subscribe(CdpDataGyroscope.TYPE_V2, CdpDataGyroscope.SizeIsValid, m_sensor_data.ProcessGyroscopeData);
        m_network.Subscribe(CdpDataGyroscope.TYPE_V3, CdpDataGyroscope.SizeIsValid, m_sensor_data.ProcessGyroscopeData);
        m_network.Subscribe(CdpDataMagnetometerMpu.TYPE, CdpDataMagnetometerMpu.SizeIsValid, m_sensor_data.ProcessMagnetometerMpuData);
        m_network.Subscribe(CdpDataMagnetometer.TYPE_V1, CdpDataMagnetometer.SizeIsValid, m_sensor_data.ProcessMagnetometerData);
        m_network.Subscribe(CdpDataMagnetometer.TYPE_V2, CdpDataMagnetometer.SizeIsValid, m_sensor_data.ProcessMagnetometerData);
        m_network.Subscribe(CdpDataMagnetometer.TYPE_V3, CdpDataMagnetometer.SizeIsValid, m_sensor_data.ProcessMagnetometerData);
        m_network.Subscribe(CdpDataQuaternion.TYPE_MPU_V1, CdpDataQuaternion.SizeIsValid, m_sensor_data.ProcessQuaternionData);
        m_network.Subscribe(CdpDataQuaternion.TYPE_MPU_V2, CdpDataQuaternion.SizeIsValid, m_sensor_data.ProcessQuaternionData);
        m_network.Subscribe(CdpDataQuaternion.TYPE_V1, CdpDataQuaternion.SizeIsValid, m_sensor_data.ProcessQuaternionData);
        m_network.Subscribe(CdpDataQuaternion.TYPE_V2, CdpDataQuaternion.SizeIsValid, m_sensor_data.ProcessQuaternionData);
        m_network.Subscribe(CdpDataQuaternion.TYPE_V3, CdpDataQuaternion.SizeIsValid, m_sensor_data.ProcessQuaternionData);
        // Only version 3 position packets create or move tags.
        m_network.Subscribe(CdpDataPosition.TYPE_V3, CdpDataPosition.SizeIsValid, UpdateTag);
        m_network.Subscribe(CdpDeviceName.TYPE, CdpDeviceName.SizeIsValid, UpdateDeviceName);
        m_network.Subscribe(CdpDeviceColor.TYPE, CdpDeviceColor.SizeIsValid, UpdateDeviceColor);
        m_network.Subscribe(CdpClearDeviceColor.TYPE, CdpClearDeviceColor.SizeIsValid, ClearDeviceColor);
        // Anchor status versions 3 and 4 carry an array of statuses reported by one tag and use
        // the array size check; versions 0 to 2 carry a single status.
        m_network.Subscribe(CdpAnchorStatus.TYPE_V3, CdpAnchorStatusArray.SizeIsValid, ProcessAnchorStatusArrayCdpData);
        m_network.Subscribe(CdpAnchorStatus.TYPE_V4, CdpAnchorStatusArray.SizeIsValid, ProcessAnchorStatusArrayCdpData);
        m_network.Subscribe(CdpAnchorStatus.TYPE_V0, CdpAnchorStatus.SizeIsValid, ProcessAnchorStatusCdpData);
        m_network.Subscribe(CdpAnchorStatus.TYPE_V1, CdpAnchorStatus.SizeIsValid, ProcessAnchorStatusCdpData);
        m_network.Subscribe(CdpAnchorStatus.TYPE_V2, CdpAnchorStatus.SizeIsValid, ProcessAnchorStatusCdpData);
        m_network.Subscribe(CdpDeviceStatus.TYPE_V1, CdpDeviceStatus.SizeIsValid, ProcessDeviceStatus);
        m_network.Subscribe(CdpDeviceStatus.TYPE_V2, CdpDeviceStatus.SizeIsValid, ProcessDeviceStatus);
        m_network.Subscribe(CdpDeviceStatus.TYPE_V3, CdpDeviceStatus.SizeIsValid, ProcessDeviceStatus);
        // The quaternion types are registered a second time here, once for the sensor data store
        // above and once for UpdateOrientation.
        m_network.Subscribe(CdpDataQuaternion.TYPE_V3, CdpDataQuaternion.SizeIsValid, UpdateOrientation);
        m_network.Subscribe(CdpDataQuaternion.TYPE_V2, CdpDataQuaternion.SizeIsValid, UpdateOrientation);
        m_network.Subscribe(CdpDataQuaternion.TYPE_V1, CdpDataQuaternion.SizeIsValid, UpdateOrientation);
        m_network.Subscribe(CdpDataQuaternion.TYPE_MPU_V2, CdpDataQuaternion.SizeIsValid, UpdateOrientation);
        m_network.Subscribe(CdpDataQuaternion.TYPE_MPU_V1, CdpDataQuaternion.SizeIsValid, UpdateOrientation);
        m_network.Subscribe(CdpDataInfrastructure.TYPE_V1, CdpDataInfrastructure.SizeIsValid, ProcessInfrastructurePacket);
        m_network.Subscribe(CdpDataInfrastructure.TYPE_V2, CdpDataInfrastructure.SizeIsValid, ProcessInfrastructurePacket);
        m_network.Subscribe(CdpDataInfrastructure.TYPE_V3, CdpDataInfrastructure.SizeIsValid, ProcessInfrastructurePacket);
        m_network.Subscribe(CdpDataInfrastructure.TYPE_V4, CdpDataInfrastructure.SizeIsValid, ProcessInfrastructurePacket);
        m_network.Subscribe(CdpDataInfrastructure.TYPE_V5, CdpDataInfrastructure.SizeIsValid, ProcessInfrastructurePacket);
        m_network.Subscribe(CdpNodeStatusChange.TYPE_V1, CdpNodeStatusChange.SizeIsValid, ProcessNodeStatusChange);
        m_network.Subscribe(CdpNodeStatusChange.TYPE_V2, CdpNodeStatusChange.SizeIsValid, ProcessNodeStatusChange);
        // CDP log messages go straight to the message window.
        m_network.Subscribe(CdpLogMessage.TYPE_V1, CdpLogMessage.SizeIsValid, m_message_window.PrintCdpMessage);
        // Registers save and load callbacks with the config loader. The save callbacks return JSON
        // members without outer braces, and the load callbacks parse their input as a JSON object.
        m_config_loader.UserPreferencesSubscribe(SaveUserPreferences, LoadUserPreferences);
        m_config_loader.ViewerConfigSubscribe(SaveViewerConfig, LoadViewerConfig);
    }
    
    /// <summary>
    /// Accumulates frame time and redraws the heatmap when the mode is on, playback is not paused
    /// and a full refresh interval has passed; the counter resets only after a redraw.
    /// </summary>
    public override void _Process(double delta)
    {
        m_time_since_last_recolor += delta;
        if (m_heatmap_mode_active && !m_pause_play.IsPaused() && m_time_since_last_recolor >= 1.0f / m_heatmap_refresh_rate)
        {
            VisualizeHeatmap();
            m_time_since_last_recolor = 0.0;
        }
    }

    /// <summary>
    /// Returns the two JSON members device_settings and heatmap_settings as one string without
    /// enclosing braces, so it is not a complete JSON document on its own; LoadUserPreferences
    /// reads the same keys back.
    /// </summary>
    public string SaveUserPreferences()
    {
        // Device settings
        var deviceSettigns = new
        {
            ignore_device_names = m_ignore_device_names, 
            ignore_unconfigured_devices = m_ignore_unconfigured_devices,
            serial_number_size_scale = m_serial_number_size_scale
        };
        // Heatmap settings
        var heatmapSettings = new 
        {
            color_scheme = m_heatmap_color_scheme
        };

        return $"\"device_settings\":{JsonConvert.SerializeObject(deviceSettigns)}, \"heatmap_settings\":{JsonConvert.SerializeObject(heatmapSettings)}";
    }

    /// <summary>
    /// Reads the keys written by SaveUserPreferences. A missing section or key leaves the current
    /// value in place, so a partial file still loads; Value&lt;T&gt; throws if a present token
    /// cannot be converted.
    /// </summary>
    public void LoadUserPreferences(string data)
    {
        JObject preferences = JsonConvert.DeserializeObject<JObject>(data);

        // Device settings
        var deviceSettings = preferences["device_settings"];
        if (deviceSettings != null)
        {
            if (deviceSettings["ignore_device_names"] != null)
                m_ignore_device_names = deviceSettings["ignore_device_names"].Value<bool>();
            if (deviceSettings["ignore_unconfigured_devices"] != null)
                m_ignore_unconfigured_devices = deviceSettings["ignore_unconfigured_devices"].Value<bool>();
            if (deviceSettings["serial_number_size_scale"] != null)
                m_serial_number_size_scale = deviceSettings["serial_number_size_scale"].Value<float>();
        }
        // Heatmap settings
        var heatmapSettings = preferences["heatmap_settings"];
        if (heatmapSettings != null)
        {
            if (heatmapSettings["color_scheme"] != null)
                m_heatmap_color_scheme = heatmapSettings["color_scheme"].Value<int>();
        }
    }

    /// <summary>
    /// Builds the viewer config as two JSON members, defaults and devices, again without enclosing
    /// braces.
    /// </summary>
    public string SaveViewerConfig()
    {
        // Live devices may hold settings edited since they were cached, so they are copied into
        // the cache first and the output covers both on-screen and remembered devices. Both are
        // read under the device mutex, as the network thread spawns and removes devices.
        m_device_mutex.Lock();
        foreach (var (serial, _) in m_device_dict)
        {
            CacheAllDeviceSettings(serial);
        }
        
        var devices_to_be_serialized_dict = new Dictionary<string, DeviceSettings>();
        foreach (var (serial, device) in m_device_settings_cache)
        {
            // Keys are written as serial strings so that LoadViewerConfig can turn them back with
            // SerialNumber.FromString.
            devices_to_be_serialized_dict.Add(SerialNumber.ToString(serial), device);
        }
        m_device_mutex.Unlock();

        // Separate contract resolvers shape the defaults and the per-device output, and the device
        // resolver is handed the current globals. Both write enums by name through
        // StringEnumConverter, and the load side reads them back with ToObject.
        var settings = new JsonSerializerSettings
        {
            ContractResolver = new GlobalSettingsContractResolver(),
        };
        var deviceSettings = new JsonSerializerSettings
        {
            ContractResolver = new DeviceSettingsContractResolver(m_global_settings),
        };
        settings.Converters.Add(new Newtonsoft.Json.Converters.StringEnumConverter());
        deviceSettings.Converters.Add(new Newtonsoft.Json.Converters.StringEnumConverter());

        return $"\"defaults\":{JsonConvert.SerializeObject(m_global_settings, settings)}" + 
            $",\"devices\":{JsonConvert.SerializeObject(devices_to_be_serialized_dict, deviceSettings)}";
    }
    
    // NOTE: This will reset the viewer to use these new settings
    public void LoadViewerConfig(string data)
    {
        // Removing every device first means each one is recreated by later packets and takes its
        // settings from the rebuilt cache. ClearDevices caches settings as it removes devices, so
        // the cache is cleared after it to drop those entries.
        ClearDevices();
        m_device_settings_cache.Clear();
        JObject parsed_data = JsonConvert.DeserializeObject<JObject>(data);
        if (parsed_data is not null)
        {
            // Without a defaults section the current global settings are kept, and the per-device
            // entries below start from them.
            var defaults = (JObject) parsed_data["defaults"];
            if (defaults is not null)
            {
                m_global_settings = defaults.ToObject<DeviceSettings>();
            }

            // Dropping the global custom color lets LoadCachedDeviceSettings give each device that
            // inherits the defaults a fresh custom color seeded from its own default color.
            m_global_settings.m_custom_color = null;

            // Applies the default serial label visibility through the two label signals; a value
            // outside these four cases changes neither.
            switch (m_global_settings.m_show_serial_numbers)
            {
                case DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ALL:
                    UpdateTagLabelVisibility(true);
                    UpdateAnchorLabelVisibility(true);
                    break;
                case DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ONLY_TAGS:
                    UpdateTagLabelVisibility(true);
                    UpdateAnchorLabelVisibility(false);
                    break;
                case DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ONLY_ANCHORS:
                    UpdateTagLabelVisibility(false);
                    UpdateAnchorLabelVisibility(true);
                    break;
                case DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.HIDE_ALL:
                    UpdateTagLabelVisibility(false);
                    UpdateAnchorLabelVisibility(false);
                    break;
            }

            // The text is parsed a second time here to read the devices section.
            var devices = (JObject) JsonConvert.DeserializeObject<JObject>(data)["devices"];
            if (devices is not null)
            {
                // Make an entry in the device cache for each device in this file.
                // They may not all there already but that is fine
                foreach (var (serial_number_str, device_settings) in devices.ToObject<Dictionary<string, JObject>>())
                {
                    // The key is the string form that SaveViewerConfig writes.
                    uint serial_number = SerialNumber.FromString(serial_number_str);
                    // Each entry starts as a copy of the new defaults, and only the keys present
                    // in the file override it. The casts are Json.NET explicit token conversions
                    // and throw if a value has the wrong form. For example, an entry holding only
                    // m_tag_scale of 2 keeps every other default and gets a tag scale of 2.
                    DeviceSettings new_device_settings = m_global_settings.Copy();

                    if (device_settings["m_tag_smoothing"] is not null)
                        new_device_settings.m_tag_smoothing = (float) device_settings["m_tag_smoothing"];
                    if (device_settings["m_quality_filter"] is not null)
                        new_device_settings.m_quality_filter = (int) device_settings["m_quality_filter"];
                    if (device_settings["m_tag_time_until_gray"] is not null)
                        new_device_settings.m_tag_time_until_gray = (int) device_settings["m_tag_time_until_gray"];
                    if (device_settings["m_tag_time_until_remove"] is not null)
                        new_device_settings.m_tag_time_until_remove = (int) device_settings["m_tag_time_until_remove"];
                    if (device_settings["m_tag_trail_length"] is not null)
                        new_device_settings.m_tag_trail_length = (float) device_settings["m_tag_trail_length"];
                    if (device_settings["m_tag_scale"] is not null)
                        new_device_settings.m_tag_scale = (float) device_settings["m_tag_scale"];
                    if (device_settings["m_anchor_scale"] is not null)
                        new_device_settings.m_anchor_scale = (float) device_settings["m_anchor_scale"];
                    if (device_settings["m_using_custom_color"] is not null)
                        new_device_settings.m_using_custom_color = (bool) device_settings["m_using_custom_color"];
                    if (device_settings["m_custom_color"] is not null)
                        new_device_settings.m_custom_color = device_settings["m_custom_color"].ToObject<CustomColor>();
                    if (device_settings["m_show_serial_numbers"] is not null)
                        new_device_settings.m_show_serial_numbers = device_settings["m_show_serial_numbers"].ToObject<DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE>();
                    if (device_settings["m_tag_model_path"] is not null)
                        new_device_settings.m_tag_model_path = (string) device_settings["m_tag_model_path"];
                    if (device_settings["m_anchor_model_path"] is not null)
                        new_device_settings.m_anchor_model_path = (string) device_settings["m_anchor_model_path"];

                    // Writes or replaces the cache entry for this serial.
                    m_device_settings_cache[serial_number] = new_device_settings;
                }
            }

            // Replace all the cached devices with their new settings
            foreach (Device device in m_device_dict.Values)
            {
                // Devices still in the dictionary take their entry from the new cache, or a copy
                // of the new defaults.
                LoadCachedDeviceSettings(device);
            }
        }
    }

    // Get the settings for this device from cache if they exist, otherwise apply the global settings and cache those instead
    public void LoadCachedDeviceSettings(Device device)
    {
        // On a cache hit the device gets the cached settings; on a miss it gets a copy of the
        // globals. That copy reaches the cache later through CacheAllDeviceSettings, when the
        // device is removed or the config is saved.
        if (m_device_settings_cache.ContainsKey(device.m_serial_number))
        {
            device.m_settings = m_device_settings_cache[device.m_serial_number];
        }
        else
        {
            device.m_settings = m_global_settings.Copy();
        }

        // Settings without a custom color get one seeded with the device's default color, so the
        // calls below and later color edits have an object to work on.
        if (device.m_settings.m_custom_color == null)
        {
            device.m_settings.m_custom_color = new CustomColor();
            device.m_settings.m_custom_color.SetCustomColor(device.m_default_color);
        }
        // No wait for a v0 cdp color packet to update visual state
        if (device.m_settings.m_using_custom_color)
            device.SetColor(device.m_settings.m_custom_color.GetCustomColor(), Colors.CUSTOM_COLOR_PRIORITY);
        else
        {
            // Without a custom color, the custom toggle is turned off and the device's default
            // color is set at default priority.
            device.ToggleCustomColor(false);
            device.SetColor(device.m_default_color, Colors.DEFAULT_PRIORITY);
        }
        // Set the vantage point of this device's custom color
        device.m_settings.m_custom_color.SetBelongsToAnchor(device is Anchor);
    }

    /// <summary>
    /// Stores the live device's settings under its serial. The dictionary indexer throws
    /// KeyNotFoundException for a serial that is not live, so callers pass serials taken from
    /// m_device_dict. It takes no lock itself; SaveViewerConfig and RemoveDevice call it while
    /// holding the device mutex.
    /// </summary>
    public void CacheAllDeviceSettings(uint serial_num)
    {
        Device device = m_device_dict[serial_num];
        m_device_settings_cache[serial_num] = device.m_settings;
    }
    
    

    
    /***** GROUP DEVICE SETTING UPDATE FUNCTIONS *****/
    // All these settings are reset whenever someone loads a new viewer config file
    public void UpdateGlobalDeviceSettings(DeviceSettings new_global_settings)
    {
        // Both loops run under the device mutex. The globals are replaced only after them, because
        // UpdateSettings receives the old globals alongside the new ones.
        m_device_mutex.Lock();
        // Apply the changes to any device that is using the global settings
        foreach (KeyValuePair<uint, Device> pair in m_device_dict)
        {
            pair.Value.m_settings.UpdateSettings(m_global_settings, new_global_settings);
        }
        // Also apply the changes to the cached settings whose serial numbers don't belong to a device in the scene right now
        foreach (var serial in m_device_settings_cache.Keys.Except(m_device_dict.Keys))
        {
            m_device_settings_cache[serial].UpdateSettings(m_global_settings, new_global_settings);
        }
        m_device_mutex.Unlock();
        m_global_settings = new_global_settings.Copy();
    }

    /// <summary>
    /// A tag counts as following the default when its value equals the current global, so this must
    /// run before the global value changes. For example, with a global of 5, a tag at 5 gets
    /// new_time and a tag set to 8 keeps 8.
    /// </summary>
    public void UpdateAllTagTimeUntilGray(int new_time)
    {
        m_device_mutex.Lock();
        foreach (Device device in m_device_dict.Values)
        {
            if (device is Tag)
            {
                Tag dev = (Tag)device;
                // Only tags using the global device setting value should be updated
                if (dev.m_settings.m_tag_time_until_gray == m_global_settings.m_tag_time_until_gray)
                    dev.UpdateTimeUntilGray(new_time);
            }
        }
        m_device_mutex.Unlock();
    }

    /// <summary>
    /// Uses the same matching rule and ordering requirement as UpdateAllTagTimeUntilGray, but no
    /// new value is passed to the tag.
    /// </summary>
    public void UpdateAllTagTimeUntilRemove()
    {
        m_device_mutex.Lock();
        foreach (Device device in m_device_dict.Values)
        {
            if (device is Tag)
            {
                Tag dev = (Tag)device;
                // Only tags using the global device setting value should be updated
                if (dev.m_settings.m_tag_time_until_remove == m_global_settings.m_tag_time_until_remove)
                    dev.UpdateTimeUntilRemove();
            }
        }
        m_device_mutex.Unlock();
    }

    /// <summary>
    /// Uses the same matching rule. Floats are compared with ==, so only trail lengths exactly
    /// equal to the global count as following it.
    /// </summary>
    public void UpdateAllTagTrailLength(float new_lifetime)
    {
        m_device_mutex.Lock();
        foreach (Device device in m_device_dict.Values)
        {
            if (device is Tag)
            {
                Tag dev = (Tag)device;
                // Only tags using the global device setting value should be updated
                if (dev.m_settings.m_tag_trail_length == m_global_settings.m_tag_trail_length)
                    dev.UpdateTrailLength(new_lifetime);
            }
        }
        m_device_mutex.Unlock();
    }

    /// <summary>
    /// The scale is stored first so that it is saved with the user preferences, then it is applied
    /// to every device already in the scene.
    /// </summary>
    public void UpdateAllDeviceSerialNumberScale(float new_scale)
    {
        m_serial_number_size_scale = new_scale;
        m_device_mutex.Lock();
        foreach (Device device in m_device_dict.Values)
        {
            device.SetSerialNumberScale(new_scale);
        }
        m_device_mutex.Unlock();
    }

    /// <summary>
    /// Forwards pause to every live device under the device mutex; SetResumed does the same for
    /// resume.
    /// </summary>
    public void SetPaused()
    {
        m_device_mutex.Lock();
        foreach (Device device in m_device_dict.Values)
        {
            device.SetPaused();
        }
        m_device_mutex.Unlock();
    }

    public void SetResumed()
    {
        m_device_mutex.Lock();
        foreach (Device device in m_device_dict.Values)
        {
            device.SetResumed();
        }
        m_device_mutex.Unlock();
    }
    

    /***** HEATMAP MODE FUNCTIONALITY *****/

    public void SetHeatmapFocus(uint serial)
    {
        // Changing focus discards everything gathered for the previous focus: the chosen best
        // anchor, the moving averages and the pending statuses. Passing 0 turns focus off.
        m_heatmap_focused_device_serial = serial;
        // Clear data
        m_max_quality_serial = 0;
        m_average_quality_data.Clear();
        m_device_mutex.Lock();
        // Pending statuses are cleared under the device mutex because packet handlers write them
        // under it.
        m_anchor_status_data.Clear();
        m_device_mutex.Unlock();
    }

    public uint GetHeatmapFocus()
    {
        return m_heatmap_focused_device_serial;
    }

    /// <summary>
    /// Colors every live device for one heatmap pass, then empties the pending statuses, so a
    /// device with no status since the previous pass shows as inactive. The focused device gets the
    /// full-scale color, and other devices are colored from the latest status received for them.
    /// </summary>
    public void VisualizeHeatmap()
    {
        m_device_mutex.Lock();
        foreach (var (serial, device) in m_device_dict) 
        {
            // Is in focus
            if (serial == m_heatmap_focused_device_serial)
            {
                device.SetColor(CalculateHeatmapColor(1.0f), Colors.CUSTOM_MODE_PRIORITY);
            }
            // No status data
            else if (!m_anchor_status_data.ContainsKey(serial))
            {
                device.SetColor(Colors.INACTIVE, Colors.CUSTOM_MODE_PRIORITY);
            }
            // Anchor status is not good
            else if (m_anchor_status_data[serial].mStatus != CdpAnchorStatus.ANCHOR_STATUS__GOOD)
            {
                device.SetColor(Colors.BAD, Colors.CUSTOM_MODE_PRIORITY);
            }
            // Anchor status is good
            else 
            {
                // Average quality data needs to be kept over a span of time because the client's anchor statuses
                // handle quality on a scale of 0-100 at most
                if (!m_average_quality_data.ContainsKey(serial))
                {
                    // A device's moving average is created on its first good status and kept until
                    // the focus changes.
                    m_average_quality_data[serial] = new MovingAverage(100); 
                }
                m_average_quality_data[serial].AddData(m_anchor_status_data[serial].mQuality);
                // Determine the anchor with the max quality out of this set of anchors
                if (m_max_quality_serial == 0)
                {
                    // The first good anchor after a focus change becomes the reference, and any
                    // later anchor with a higher average replaces it; the reference keeps its
                    // place even if its own average falls.
                    m_max_quality_serial = serial;
                }
                else
                {
                    if (m_average_quality_data[serial].GetAverage() > 
                        m_average_quality_data[m_max_quality_serial].GetAverage())
                        {
                            m_max_quality_serial = serial;
                        }
                }
                // Calculate the chosen heatmap color for the quality value
                float percentage = m_average_quality_data[serial].GetAverage() / 
                    m_average_quality_data[m_max_quality_serial].GetAverage();
                // The fraction is taken against the best anchor so far, so it depends on the
                // visiting order within a pass. A larger average takes over the reference before
                // the division, so the fraction is at most 1. For example, if A averages 40 and B
                // averages 80, both get 1.0 on the first pass because each is the best when
                // visited; on the next pass A gets 40 / 80 = 0.5.
                device.SetColor(CalculateHeatmapColor(percentage), Colors.CUSTOM_MODE_PRIORITY);
            }
        }
        // Clear out old data
        m_anchor_status_data.Clear();
        m_device_mutex.Unlock();
    }

    /// <summary>
    /// Two sentinel fractions map straight to the inactive and bad colors before the scheme is
    /// consulted; any other fraction is passed to the chosen scheme's Sample.
    /// </summary>
    public Color CalculateHeatmapColor(float percentage_quality)
    {
        if (percentage_quality == Colors.INACTIVE_QUALITY)
        {
            return Colors.INACTIVE;
        }   
        if (percentage_quality == Colors.BAD_QUALITY)
        {
            return Colors.BAD;
        }
        switch (m_heatmap_color_scheme)
        {
            case (int)Colors.HEATMAP_COLOR_SCHEMES.IRONBOW:
                return Colors.HEATMAP_IRONBOW.Sample(percentage_quality);
            case (int)Colors.HEATMAP_COLOR_SCHEMES.BLUE_MONO:
                return Colors.HEATMAP_BLUE_MONO.Sample(percentage_quality);
            default:
                return Colors.HEATMAP_GREEN_TO_RED.Sample(percentage_quality);
        }
    }

    /***** THESE FUNCTIONS HANDLE UPDATING AND EXISTING DEVICES (TAGS AND ANCHORS) IN BOTH THE DICTIONARY AND SCENE *****/

    public void SpawnDevice<T>(uint serial_number, Vector3 startPos, PackedScene device_scene, CdpDataInfrastructure incoming_cdp_inf = null) where T : Device
    {
        // Spawning is reached from packet handlers, so Godot's thread checks are switched off only
        // for the instantiation and back on right after it.
        Godot.GodotThread.SetThreadSafetyChecksEnabled(false);
		Device device = device_scene.Instantiate<T>();
        Godot.GodotThread.SetThreadSafetyChecksEnabled(true);
        // Serial and position are set before the node enters the tree, which happens later through
        // the deferred AddChild below.
        device.m_serial_number = serial_number;
        device.Position = startPos;
        // Anchors receive the infrastructure packet that created them, as bytes plus its CDP type,
        // in a call queued to the main thread.
        if (device is Anchor newAnch)
        {
            newAnch.CallDeferred(Anchor.MethodName.SetNewInfrastructureData, incoming_cdp_inf.ConvertToByteArray(),
                incoming_cdp_inf.GetCdpTypeFromVersion());
        }
        // Registers the device with the sensor data store under the same serial.
        m_sensor_data.AddNode(serial_number, device);
        string serial_number_str = SerialNumber.ToString(serial_number);
        m_message_window.Print("Creating " + typeof(T).ToString().ToLower() + " with serial number " + serial_number_str);
		// AddChild is queued before SetName, so the name is applied once the node is in the tree;
		// the Ready handlers below fire when that deferred AddChild runs.
		m_devices.CallDeferred(Node.MethodName.AddChild, device);
		device.CallDeferred(Device.MethodName.SetName, serial_number_str);
		m_device_mutex.Lock();
		// Dictionary.Add throws on a serial that is already present, which is why both callers
		// spawn only after a failed lookup.
		m_device_dict.Add(serial_number, device);
        m_device_mutex.Unlock();
        // Tags choose their mesh from m_orientation_display_active as it is at spawn time, not as
        // it is when Ready fires.
        if (device is Tag)
        {
            // These devices don't have a load tag model chance so it is made here
            if (m_orientation_display_active)
            {
                // The arrow collision shape is built when Ready fires, and the mesh and shape
                // reach UpdateMesh through a deferred call.
                device.Ready += () => device.CallDeferred(Device.MethodName.UpdateMesh,
                                                        m_orientation_arrow_mesh, 
                                                        m_config_loader.CreateCollisionShape(m_orientation_arrow_mesh, ORIENTATION_ARROW_MESH_PATH));
            }
            else
            {
                device.Ready += () => 
                {
                    // An empty model path keeps the mesh that comes with the tag scene.
                    if (device.m_settings.m_tag_model_path != "")
                    {
                        // LoadAsset is given the glTF loader as its load function, and the mesh is
                        // the first item of its result.
                        Mesh newMesh = m_config_loader.LoadAsset<Mesh>(device.m_settings.m_tag_model_path, 
                                                                       path => m_config_loader.LoadGltfMesh(path)).Item1;
                        device.CallDeferred(Device.MethodName.UpdateMesh, newMesh, m_config_loader.CreateCollisionShape(newMesh, device.m_settings.m_tag_model_path));
                    }
                };
            }
        }
        else
        {
            device.Ready += () => 
            {
                // As with tags, an empty anchor model path keeps the scene's own mesh.
                if (device.m_settings.m_anchor_model_path != "")
                {
                    Mesh newMesh = m_config_loader.LoadAsset<Mesh>(device.m_settings.m_anchor_model_path, 
                                                                   path => m_config_loader.LoadGltfMesh(path)).Item1;
                    device.CallDeferred(Device.MethodName.UpdateMesh, newMesh, m_config_loader.CreateCollisionShape(newMesh, device.m_settings.m_anchor_model_path));
                }
            };
        }
    }

    /// <summary>
    /// Caches the device's settings and drops its dictionary entry but does not free the node. The
    /// serial must be live, because CacheAllDeviceSettings indexes the dictionary directly. The
    /// boundary shrink timer restarts once the entry is gone.
    /// </summary>
    public void RemoveDevice(uint serial_num)
    {
        // Mutex lock before editing the device dict
        m_device_mutex.Lock();
        // Cache their settings one last time so they can be loaded again if they appear
        CacheAllDeviceSettings(serial_num);
        // Remove the device data from the dictionary on removal, the rest will be cleared when they queue_free
        m_device_dict.Remove(serial_num); 
        m_device_mutex.Unlock();
        m_boundary.RestartShrinkTimer();
    }

    /// <summary>
    /// Frees the whole Devices container, and every device node under it, with one QueueFree. It
    /// then puts a new empty container in its place and points m_devices at it, so later spawns go
    /// there.
    /// </summary>
    public void ClearDevices()
    {
        // Delete all current devices first
        m_devices.QueueFree(); 
        Node3D new_devices = new Node3D();
        new_devices.Name = "Devices";
        AddChild(new_devices);
        m_devices = new_devices;
        // Each device's settings are cached on the way out, so they come back if that serial
        // appears again.
        foreach (var (serial_num, _) in m_device_dict)
        {
            // No mutex needed, already contained in the RemoveDevice function
            RemoveDevice(serial_num);
        }
        m_device_mutex.Lock();
        m_device_dict.Clear();
        m_device_mutex.Unlock();
    }
    
    /// <summary>
    /// Names are looked up by the serial inside the packet, not by the packet's source serial.
    /// While names are ignored the packet is dropped before its name is stored, so
    /// ToggleDeviceNames can later restore only names received while names were shown.
    /// </summary>
    public void UpdateDeviceName(uint serial, uint sequence, CdpDataItem data)
    {
		CdpDeviceName deviceName = new CdpDeviceName(data.GetData());
        if (m_ignore_device_names || deviceName.mName == "")
        {
            return;
        }
		m_device_mutex.Lock();
		bool wasFound = m_device_dict.TryGetValue(deviceName.mSerialNumber, out Device device);
		m_device_mutex.Unlock();
		if (wasFound && device is not null && deviceName.mName != "")
		{
			// The name is stored so that ToggleDeviceNames can put it back after serial numbers
			// were shown; the node rename is deferred to the main thread.
			device.m_name = deviceName.mName;
			device.CallDeferred(Device.MethodName.SetName, deviceName.mName);
		}
    }
    
    /// <summary>
    /// Packet colors are queued to the device at PACKET_DATA_PRIORITY; unknown serials are ignored.
    /// </summary>
    public void UpdateDeviceColor(uint serial, uint sequence, CdpDataItem data)
    {
		CdpDeviceColor deviceColor = new CdpDeviceColor(data.GetData());
		m_device_mutex.Lock();
		bool wasFound = m_device_dict.TryGetValue(deviceColor.mSerialNumber, out Device device);
		m_device_mutex.Unlock();
		if (wasFound && device is not null)
		{
			device.CallDeferred(Device.MethodName.SetColor, deviceColor.GetColorObject(), Colors.PACKET_DATA_PRIORITY);
		}
    }
    /// <summary>
    /// Turning the filter off forgets every serial seen as unconfigured. Infrastructure packets
    /// keep updating the set either way, so turning the filter on again blocks only serials marked
    /// unconfigured after it was turned off.
    /// </summary>
    public void SetIgnoreUnconfiguredDevices(bool to_ignore)
    {
        m_ignore_unconfigured_devices = to_ignore;
        if (!to_ignore)
        {
            m_unconfigured_device_mutex.Lock();
            m_unconfigured_device_serial_nums.Clear();
            m_unconfigured_device_mutex.Unlock();
        }
    }

    public bool GetIgnoreUnconfiguredDevices()
    {
        return m_ignore_unconfigured_devices;
    }

    /// <summary>
    /// Calls SetName directly, not deferred. With names ignored, each node shows its serial string;
    /// otherwise devices with a stored name get it back and the rest keep their current name.
    /// </summary>
    public void ToggleDeviceNames(bool button_pressed)
    {
        m_ignore_device_names = button_pressed;
        m_device_mutex.Lock();
        if (m_ignore_device_names)
        {
            foreach (var (_, device) in m_device_dict)
            {
                device.SetName(SerialNumber.ToString(device.m_serial_number));
            }
        }
        else
        {
            foreach (var (_, device) in m_device_dict)
            {
                if (device.m_name is not null && device.m_name != string.Empty)
                {
                    device.SetName(device.m_name);
                }
            }
        }
        m_device_mutex.Unlock();
    }

    /// <summary>
    /// Signal listeners receive the flag; LoadViewerConfig uses this and the anchor variant to
    /// apply the default label visibility.
    /// </summary>
    public void UpdateTagLabelVisibility(bool is_to_show)
    {
        EmitSignal(SignalName.m_update_tag_label_visibility_signal, is_to_show);
    }

    public void UpdateAnchorLabelVisibility(bool is_to_show)
    {
        EmitSignal(SignalName.m_update_anchor_label_visibility_signal, is_to_show);
    }

    /// <summary>
    /// Only the global flag changes; nothing here touches devices already in the scene.
    /// </summary>
    public void ToggleAutoScaling(bool button_pressed)
    {
        m_global_settings.m_auto_scale_devices = button_pressed;
    }

    /// <summary>
    /// Leaving heatmap mode puts each device's own color back on top, then clears focus and heatmap
    /// data. Entering it focuses the item currently focused in Main when that item is a device, and
    /// otherwise leaves the focus as it was.
    /// </summary>
    public void ToggleHeatmapMode(bool button_press)
    {
        m_heatmap_mode_active = button_press;

        if (!m_heatmap_mode_active)
        {
            m_device_mutex.Lock();
            foreach (var (_, device) in m_device_dict)
            {
                // If using a custom color, the custom color must be placed back on top of the stack
                if (device.m_settings.m_using_custom_color)
                {
                    device.SetColorPriority(Colors.CUSTOM_COLOR_PRIORITY);
                    device.SetColor(device.m_settings.m_custom_color.GetCustomColor(), Colors.CUSTOM_COLOR_PRIORITY);
                }
                else
                {
                    device.SetColorPriority(Colors.DEFAULT_PRIORITY);
                    device.SetColor(device.m_default_color, Colors.DEFAULT_PRIORITY);
                }
            }
            m_device_mutex.Unlock();
            SetHeatmapFocus(0);
        }
        else
        {
            if (m_main.GetFocusedItem() is not null)
            {
                if (m_main.GetFocusedItem() is Device)
                {
                    Device dev = (Device)m_main.GetFocusedItem();
                    // Sets the focus on the focused item
                    SetHeatmapFocus(dev.m_serial_number);
                    
                }
            }
        }
    }

    /// <summary>
    /// Builds one mesh and collision shape and passes them to every tag. Turning the display on
    /// sends the arrow with ignore_custom set, so tags with their own model show it too. Turning it
    /// off sends the global tag model, or a plain sphere when that path is empty, and lets tags
    /// with their own model path reload it.
    /// </summary>
    public void ToggleOrientationDisplay(bool button_press)
    {
        m_orientation_display_active = button_press;
        Mesh mesh;
        Shape3D collision_shape;
        bool ignore_custom = false;
        // Lets other existing devices know they can temporarily ignore the viewer settings and show the arrow instead
        if (m_orientation_display_active)
        {
            mesh = m_orientation_arrow_mesh;
            collision_shape = m_config_loader.CreateCollisionShape(m_orientation_arrow_mesh, ORIENTATION_ARROW_MESH_PATH);
            ignore_custom = true;
        }
        else
        {
            if (m_global_settings.m_tag_model_path == "")
            {
                mesh = new SphereMesh();
                collision_shape = new SphereShape3D();
            }
            else 
            {
                mesh = m_config_loader.LoadAsset<Mesh>(m_global_settings.m_tag_model_path, 
                    path => m_config_loader.LoadGltfMesh(path)).Item1;
                collision_shape = m_config_loader.CreateCollisionShape(mesh, m_global_settings.m_tag_model_path);
            }
        }
        UpdateAllTagMeshes(mesh, collision_shape, ignore_custom);
    }

    // Broadcasts the entered mesh and collision shapes to all tags. ignore_custom is used by the orientation toggle and when loading a new viewer config file
    public void UpdateAllTagMeshes(Mesh mesh, Shape3D collision_shape, bool ignore_custom = false)
    {
        m_device_mutex.Lock();
        foreach (var (_, item) in m_device_dict)
        {
            if (item is Tag tag)
            {
                if (!ignore_custom && item.m_settings.m_tag_model_path != m_global_settings.m_tag_model_path)
                {
                    Mesh newMesh = m_config_loader.LoadAsset<Mesh>(item.m_settings.m_tag_model_path, 
                        path => m_config_loader.LoadGltfMesh(path)).Item1;
                    Shape3D newCollisionShape = m_config_loader.CreateCollisionShape(newMesh, item.m_settings.m_tag_model_path);
                    tag.UpdateMesh(newMesh, newCollisionShape);
                }
                else
                {
                   tag.UpdateMesh(mesh, collision_shape);
                }
            }
        }
        m_device_mutex.Unlock();
    }

    /// <summary>
    /// Makes the same choice as UpdateAllTagMeshes for anchors, using the anchor model paths.
    /// </summary>
    public void UpdateAllAnchorMeshes(Mesh mesh, Shape3D collision_shape, bool ignore_custom = false)
    {
        foreach (var (_, item) in m_device_dict)
        {
            if (item is Anchor anchor)
            {
                if (!ignore_custom && item.m_settings.m_anchor_model_path != m_global_settings.m_anchor_model_path)
                {
                    Mesh newMesh = m_config_loader.LoadAsset<Mesh>(item.m_settings.m_anchor_model_path, 
                        path => m_config_loader.LoadGltfMesh(path)).Item1;
                    Shape3D newCollisionShape = m_config_loader.CreateCollisionShape(newMesh, item.m_settings.m_anchor_model_path);
                    anchor.UpdateMesh(newMesh, newCollisionShape);
                }
                else
                {
                   anchor.UpdateMesh(mesh, collision_shape);
                }
            }
        }
    }

    // CDP COMMANDS THAT CONTROL DEVICE INBOUND DATA STATUS

    private void ProcessDeviceStatus(uint serial, uint sequence, CdpDataItem data_item)
    {
        // Status packets that arrive while paused are dropped, not queued.
        if (m_pause_play.IsPaused())
            return;

        // The packet is parsed here only to find its device serial; the raw bytes and item type
        // are passed on, and the device reads them itself.
        var cdpDeviceStatus = new CdpDeviceStatus(data_item.GetData(), data_item.GetItemType());

        m_device_mutex.Lock();
        bool wasFound = m_device_dict.TryGetValue(cdpDeviceStatus.mSerialNumber, out var device);
        m_device_mutex.Unlock();
        if (wasFound)
        {
            device.CallDeferred(Device.MethodName.SetDeviceStatus,
                            data_item.GetData(), data_item.GetItemType());
        }
    }

    private void ProcessNodeStatusChange(uint serial, uint sequence, CdpDataItem data_item)
    {
        if (m_pause_play.IsPaused())
            return;

        var cdpNodeStatus = new CdpNodeStatusChange(data_item.GetData(), data_item.GetItemType());

        // Only the inactive status has an effect here; every other status change is ignored.
        if (cdpNodeStatus.mStatus == CdpNodeStatusChange.STATUS__INACTIVE)
        {
            m_device_mutex.Lock();
            bool wasFound = m_device_dict.TryGetValue(cdpNodeStatus.mSerialNumber, out var device);
            m_device_mutex.Unlock();
            if (wasFound)
            {
                device.CallDeferred(Device.MethodName.SetInactive);
            }
        }
    }

    // Note: This one will never be called directly from an anchor
    private void ProcessAnchorStatusArrayCdpData(uint source_serial, uint sequence, CdpDataItem data_item)
    {
        if (m_pause_play.IsPaused())
            return;

        // The array names the tag that reported it, and each entry is handled as if that tag had
        // sent the status directly.
        var cdpStatusArray = new CdpAnchorStatusArray(data_item.GetData(), data_item.GetItemType());
        // For each anchor status the indirect anchors know about, update the status accordingly
        foreach (var status in cdpStatusArray.mArray)
        {
            ParseAnchorStatusData(cdpStatusArray.mTagSerialNumber, status);
        }
    }

    // Called from direct anchor statuses because the tag in this case will be the source of the cdp packet and is something 
    // that can be called back on to get the source serial
    private void ProcessAnchorStatusCdpData(uint serial, uint sequence, CdpDataItem data_item)
    {
        if (m_pause_play.IsPaused())
            return;

        var anchorStatus = new CdpAnchorStatus(data_item.GetData(), data_item.GetItemType());
        // The packet's source serial stands in as the tag serial for this single status.
        ParseAnchorStatusData(serial, anchorStatus);
    }

    /// <summary>
    /// The status must name a known device. Unknown serials are dropped, a known device that is not
    /// an anchor is treated as having switched type and is removed, and anything else goes to the
    /// heatmap data.
    /// </summary>
    private void ParseAnchorStatusData(uint serial, CdpAnchorStatus anchor_status)
    {
        m_device_mutex.Lock();
        bool wasFound = m_device_dict.TryGetValue(anchor_status.mSerialNumber, out var device);
        m_device_mutex.Unlock();
        if (wasFound)
        {
            // If its a tag... the tag switched its type and we need to close the popup and send an error message
            if (device is not null && device is not Anchor)
            {
                HandleDeviceSwitchedType(device, anchor_status.mSerialNumber);
            }
            // Otherwise everything is all good and we can update the status
            else
            {
                UpdateAnchorStatusData(serial, anchor_status);
            }
        }
    }

    /// <summary>
    /// Stores a status under the serial of whichever side is not focused, so VisualizeHeatmap
    /// colors that device. For example, with tag 100 focused, a status from 100 about anchor 200 is
    /// stored under 200; with anchor 200 focused, the same status is stored under 100. Unrelated
    /// pairs are dropped, and a later status for the same key replaces the earlier one before the
    /// next pass.
    /// </summary>
    public void UpdateAnchorStatusData(uint serial, CdpAnchorStatus status)
    {
        // Anchor status data only gets worked on if we're in heatmap mode and keyed on the focused data 
        // It is written under the device mutex that VisualizeHeatmap reads and clears it under
        m_device_mutex.Lock();
        if (m_heatmap_focused_device_serial != 0)
        {
            // The serial we assume is the focused serial because of the owner of this cdp packet
            // and maybe the status serial is the focused device's aswell
            if (m_heatmap_focused_device_serial == serial)
            {
                m_anchor_status_data[status.mSerialNumber] = status;
            }
            else if (m_heatmap_focused_device_serial == status.mSerialNumber)
            {
                m_anchor_status_data[serial] = status;
            }
        }
        m_device_mutex.Unlock();
    }

    /// <summary>
    /// Every infrastructure packet, whatever the device role, restarts the server status timer
    /// through a deferred call on the main thread. Unlike the status handlers, this one also runs
    /// while paused.
    /// </summary>
    public void ProcessInfrastructurePacket(uint serial, uint sequence, CdpDataItem data)
    {
        var inf = new CdpDataInfrastructure(data.GetData(), data.GetItemType());
        CallDeferred(MethodName.SetReceivingServerStatus);
        // The unconfigured set follows each serial's latest packet, so a device that becomes
        // configured stops being filtered in UpdateTag.
        if (inf.IsUnconfigured())
        {
            m_unconfigured_device_mutex.Lock();
            m_unconfigured_device_serial_nums.Add(inf.mSerialNumber);
            m_unconfigured_device_mutex.Unlock();
        }
        else
        {
            m_unconfigured_device_mutex.Lock();
            m_unconfigured_device_serial_nums.Remove(inf.mSerialNumber);
            m_unconfigured_device_mutex.Unlock();
        }

        // Only anchors and seeders are drawn as anchors (every device before V5, roles 2 and 3
        // from V5). Other roles update the unconfigured set above and are otherwise ignored here.
        if (inf.IsAnchorInfrastructure())
        {
            // Easiest to work with type of anchors is if they exist in the "world" view space as he user sees them
            Vector3 newPosition = inf.mCoordinates.ConvertToVector3();
            // Boundary check around anchor position if valid
            if (m_boundary.OutsidePositionLimit(inf.mSerialNumber, newPosition))
                return;
            // Positions rejected by the limit check return before CheckBounds, so they never
            // extend the boundary.
            m_boundary.CheckBounds(newPosition);
            m_device_mutex.Lock();
            bool wasFound = m_device_dict.TryGetValue(inf.mSerialNumber, out var device);
            m_device_mutex.Unlock();
            if (wasFound && device is not null)
            {
                if (device is not Anchor)
                {
                    HandleDeviceSwitchedType(device, inf.mSerialNumber);
                    return;
                }
                
                // Updates for an existing anchor are all queued to the main thread in this order:
                // position, timer restart, raw infrastructure data, then the node color from its
                // connection and sync flags.
                Anchor anchor = (Anchor)device;
                anchor.CallDeferred(Anchor.MethodName.UpdatePosition, newPosition);
                anchor.CallDeferred(Anchor.MethodName.RestartTimer);
                anchor.CallDeferred(Anchor.MethodName.SetNewInfrastructureData, inf.ConvertToByteArray(), inf.GetCdpTypeFromVersion());
                anchor.CallDeferred(Anchor.MethodName.SetNodeColor, inf.IsEthernetConnected(), inf.IsUwbConnected(), inf.IsSeeder(), 
                                    inf.IsRxSynchronized(), inf.IsTxSynchronized());
            }
            else
            {
                // An unknown serial spawns a new anchor that carries this packet.
                SpawnDevice<Anchor>(inf.mSerialNumber, newPosition, m_anchor_scene, inf);
            }
        }
    }

    /// <summary>
    /// Moves or spawns the tag named in a position packet; there is no pause check here.
    /// </summary>
    public void UpdateTag(uint serial, uint sequence, CdpDataItem data)
    {
        var tag = new CdpDataPosition(data.GetData(), data.GetItemType());

        // If viewer is configured to ignore tags that have not been configured:
        if (m_ignore_unconfigured_devices)
        {
            m_unconfigured_device_mutex.Lock();
            bool is_tag_unconfigured = m_unconfigured_device_serial_nums.Contains(tag.mSerialNumber);
            m_unconfigured_device_mutex.Unlock();
            // If packet mentions tag as unconfigured, it is the first packet about the tag: else data is stored in hashmap.
            if (is_tag_unconfigured)
                return;
        }

        // The converted vector is used for the bounds checks and for spawning, while an existing
        // tag receives the raw coordinates with quality and anchors used.
        Vector3 newPosition = tag.mCoordinates.ConvertToVector3();


        if (m_boundary.OutsidePositionLimit(tag.mSerialNumber, newPosition))
            return;
        m_boundary.CheckBounds(newPosition);
        m_device_mutex.Lock();
        bool wasFound = m_device_dict.TryGetValue(tag.mSerialNumber, out var device);
        m_device_mutex.Unlock();
        // Found in dictionary
        if (wasFound && device is not null)
        {
            if (device is not Tag)
            {
                HandleDeviceSwitchedType(device, tag.mSerialNumber);
                return;
            }
            device.CallDeferred(Tag.MethodName.UpdatePosition, tag.mCoordinates.mX, tag.mCoordinates.mY, tag.mCoordinates.mZ, 
                                tag.mQuality, tag.mAnchorsUsed);
            device.CallDeferred(Tag.MethodName.RestartTimer);
        }
        else
        {
            SpawnDevice<Tag>(tag.mSerialNumber, newPosition, m_tag_scene);
        }
    }
    
    /// <summary>
    /// Drops the serial from the dictionary without caching its settings, warns the user, closes
    /// popups linked to the serial and queues the node for freeing. The next packet for this serial
    /// finds no entry and spawns a device of the new type.
    /// </summary>
    private void HandleDeviceSwitchedType(Device device, uint serial_number)
    {
        m_device_mutex.Lock();
        m_device_dict.Remove(serial_number); // The device obj will be queue freed by the navbar
        m_device_mutex.Unlock();
        m_message_window.Print("Device: " + SerialNumber.ToString(serial_number) + " switched its type. Closing all related popups.", Colors.ERROR_MESSAGE_COLOR);
        m_navbar.CallDeferred(Navbar.MethodName.CloseDeviceLinkedPopups, serial_number);
        device.CallDeferred(MethodName.QueueFree);

    }
    

    /// <summary>
    /// Ignored unless the orientation display is on. When the packet's source serial equals the
    /// quaternion's serial, the data is treated as ENU and sets the shared ENU-to-XYZ rotation;
    /// otherwise the rotation is queued to the tag with that serial.
    /// </summary>
    public void UpdateOrientation(uint serial, uint sequence, CdpDataItem data)
    {
        if (!m_orientation_display_active)
            return;
		CdpDataQuaternion quatData = new CdpDataQuaternion(data.GetData(), data.GetItemType());
        bool is_using_enu = serial == quatData.mSerialNumber;

        // This panel is handled differently in the case of using Quaternion data or ENU cdp data
        if (is_using_enu)
        {
            // Update ENU rotation panel
            QuaternionUtils.SetEnuToXyz(quatData.GetConvertedQuaternionData(is_using_enu));
        }
        else // is Quaternion data
        {
            m_device_mutex.Lock();
            bool wasFound = m_device_dict.TryGetValue(quatData.mSerialNumber, out var device);
            m_device_mutex.Unlock();
            if (wasFound && device is not null)
            {
                if (device is not Tag)
                {
                    HandleDeviceSwitchedType(device, quatData.mSerialNumber);
                }
                Quaternion convertedQuaternionData = quatData.GetConvertedQuaternionData(is_using_enu);
                device.CallDeferred(Tag.MethodName.SetRotation, convertedQuaternionData);
            }
        }
    }

    

    // Calling this function means that this user is connected to the correct server
    private void SetReceivingServerStatus()
    {
        // Restarting the one-shot timer pushes the next timeout a full
        // SERVER_STATUS_TIMEOUT_LENGTH seconds out.
        m_server_status_timer.Start(SERVER_STATUS_TIMEOUT_LENGTH);
        if (m_alerted_user_about_server_status)
        {
            m_message_window.Print("Server status is now being received again.", Colors.WARNING_MESSAGE_COLOR);
            m_alerted_user_about_server_status = false;
        }
    }

    /// <summary>
    /// Runs when the one-shot timer expires and prints nothing when there are no devices or
    /// playback is paused. The timer is not restarted here, so at most one warning is printed until
    /// infrastructure packets restart it.
    /// </summary>
    private void ServerTimedOut()
    {
        // Only want to send this message if something is actually being displayed right now
        m_device_mutex.Lock();
        // The count is read under the mutex because handlers add and remove devices.
        int device_count = m_device_dict.Count;
        m_device_mutex.Unlock();
        if (device_count == 0 || m_pause_play.IsPaused())
            return;
        m_message_window.Print("WARNING: Server status no longer being received. Server may be down.", 
            Colors.WARNING_MESSAGE_COLOR);
        m_alerted_user_about_server_status = true;
    }

    

    // Helper for the asset loader
    public int CountAssetDependencies(string filename)
    {
        int count = 0;
        // Check the ones in the device with the chance for custom device settings
        foreach (Device device in m_device_dict.Values)
        {
            var modelPath = device is Anchor ? device.m_settings.m_anchor_model_path : device.m_settings.m_tag_model_path;
            if (modelPath == filename)
                count += 1;
        }
        // Now the cached ones not active in the scene
        foreach (var (serial, settings) in m_device_settings_cache)
        {
            if (!m_device_dict.ContainsKey(serial))
            {
                // With no node to check, cached settings decide between anchor and tag through
                // IsAnchor.
                var modelPath = settings.IsAnchor() ? settings.m_anchor_model_path : settings.m_tag_model_path;
                if (modelPath == filename)
                    count += 1;
            }
        }
        // Finally the viewer wide settings
        if (m_global_settings.m_anchor_model_path == filename)
            count += 1;
        if (m_global_settings.m_tag_model_path == filename)
            count += 1;

        return count;
    }

    /// <summary>
    /// Clears the packet-sourced color on every device. ClearDeviceColor passes false because it
    /// has already printed a rate-limited message.
    /// </summary>
    public void ClearAllPacketColor(bool verbose)
    {
        if (verbose)
            m_message_window.Print("Clearing CDP Color From All Devices", Colors.INFO_MESSAGE_COLOR);
        foreach (var device in m_device_dict.Values)
        {
            device.ClearPacketColor(false);
        }
    }

    /// <summary>
    /// A clear-all packet is queued to ClearAllPacketColor on the main thread; otherwise only the
    /// named device is cleared, and unknown serials are ignored. Both messages go through the
    /// shared spam limiter.
    /// </summary>
    public void ClearDeviceColor(uint serial, uint sequence, CdpDataItem data)
    {
        CdpClearDeviceColor packet = new CdpClearDeviceColor(data.GetData());
        if (packet.IsClearAll())
        {
            m_message_window.PrintLimited("Clearing CDP Color From All Devices", m_clear_cdp_color_spam_limiter, Colors.INFO_MESSAGE_COLOR);
            CallDeferred(MethodName.ClearAllPacketColor, false);
        }
        else
        {
            m_device_mutex.Lock();
            bool was_found = m_device_dict.TryGetValue(packet.mSerialNumber, out var device);
            m_device_mutex.Unlock();
            if (was_found && device is not null)
            {
                m_message_window.PrintLimited("Clearing CDP Color From Device " + SerialNumber.ToString(device.m_serial_number),
                    m_clear_cdp_color_spam_limiter, Colors.INFO_MESSAGE_COLOR);
                device.CallDeferred(Device.MethodName.ClearPacketColor, false);
            }
        }
    }
}
