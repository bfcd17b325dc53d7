using Godot;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

/// <summary>
/// This script is attached to the Navbar node and is responsible for the navigation bar
/// at the top of the UI. It provides users various showdown menus for device and object exploration, global settings, UI options, etc.
/// </summary>
public partial class Navbar : Control
{

    private Godot.Color NAVBAR_HIDE = new Godot.Color(1.0f, 1.0f, 1.0f, 0.0f);

    private Godot.Color NAVBAR_SHOW = new Godot.Color(1.0f, 1.0f, 1.0f);

    private Color UNITY_GREY = new Color("#484848");

    private Color HOVER_COLOR = new Color("747474");

    [Signal]
    public delegate void m_object_name_changed_signalEventHandler(string old_name, string new_name);

    // main components
    private MenuBar m_menu_bar;

    private PopupMenu m_devices_button;

    private PopupMenu m_objects_button;

    // managers and custom nodes
    private NetworkManager m_network_manager;

    private DeviceManager m_device_manager;

    private BoundaryGrid m_boundary_grid;

    private MessageWindow m_message_window;

    private ObjectManager m_object_manager;

    private VBoxContainer m_mode_symbol_container;

    private Main m_main;

    private MeasurementManager m_measurement_manager;

    private ConfigLoader m_config_loader;

    // other
    private Camera3D m_camera;

    private bool m_is_hidden;

    private ColorRect m_nav_background;

    private Texture2D m_measurement_mode_symbol;

    private PopupHandler m_popup_handler;

    private Popup m_find_devices_popup;

    private bool m_exclusive_popup_open;

    // navbar constants
    public const int NAVBAR_HEIGHT = 23;

    private const int NAVBRAR_WIDTH_PADDING = 5;

    // file button popup cases
    public const int SAVE_CONFIG_CASE = 0;

    public const int SAVE_CONFIG_AS_CASE = 1;

    public const int LOAD_CONFIG_CASE = 2;

    // edit button popup cases
    public const int EDIT_NETWORK_SETTINGS_CASE = 0;

    public const int EDIT_NETWORK_SELECTION_CASE = 1;

    public const int EDIT_USER_SETTINGS_CASE = 2;

    // view button popup cases
    public const int VIEW_CONFIGURE_GRID_CASE = 0;

    public const int VIEW_CAMERA_DEFAULTS_CASE = 1;

    public const int VIEW_UWB_HEATMAP_MODE_CASE = 2;

    public const int VIEW_MEASUREMENT_MODE_CASE = 3;

    public const int VIEW_CLEAR_MEASUREMENTS_CASE = 4;

    public const int VIEW_PAUSE_PLAY_CASE = 5;

    // devices button popup cases
    public const int DEVICES_SETTINGS_CASE = 0;

    public const int DEVICES_LIST_CASE = 1;

    public const int DEVICES_FIND_CASE = 2;

    public const int DEVICES_CLEAR_CASE = 3;

    public const int DEVICES_DEVICE_INFO_CASE = 4;

    public const int DEVICES_DEVICE_CONFIG_CASE = 5;

    // objects button popup cases
    public const int OBJECTS_IMPORT_CASE = 0;

    public const int OBJECTS_LIST_CASE = 1;

    public const int OBJECTS_DELETE_OBJECT_CASE = 2;

    public const int OBJECTS_OBJECT_PROPERTIES_CASE = 3;

    // help button popup cases
    public const int HELP_KEYBOARD_SHORTCUTS_CASE = 0;

    public const int HELP_COLOR_LEGEND_CASE = 1;

    public const int HELP_VIEWER_HELP_CASE = 2;

    public const int HELP_ABOUT_CASE = 3;

    public const int HELP_EXTERNAL_LICENSES_CASE = 4;

    public const int HELP_TUTORIAL_CASE = 5;

    public const string MAIN_PATH = @"../../../Main";

    private const string NETWORK_MANAGER_PATH = @"../../NetworkManager";

    private const string DEVICE_MANAGER_PATH = @"../../Environment/DeviceManager";

    private const string OBJECT_MANAGER_PATH = @"../../Environment/ObjectManager";

    private const string PAUSE_PLAY_PATH = @"../../PausePlay";

    private const string CAMERA_PATH = @"../../Environment/Camera3D";

    private const string CONFIG_LOADER_PATH = @"../../ConfigLoader";

    private const string MESSAGE_WINDOW_PATH = @"../MessageWindow";

    private const string SYMBOL_CONTAINER_PATH = @"../../ModeSymbolContainer";

    private const string BOUNDARY_GRID_PATH = @"../../Environment/BoundaryGrid";

    private const string MEASUREMENT_MANAGER_PATH = @"../../Environment/MeasurementManager";
   
    /// <summary>
    /// This function is used to initialize the navbar. It mostly configures different
    /// popup menus and sets paths to managers and nodes.
    /// </summary>
    public override void _Ready()
    {
        // configure the mouse filter for passthrough UI
        MouseFilter = MouseFilterEnum.Pass; 

        // generate the grey navbar background
        m_nav_background = new ColorRect();
        m_nav_background.SetAnchorsPreset(Control.LayoutPreset.FullRect);

        // make the navbar background passthrough
        m_nav_background.MouseFilter = Control.MouseFilterEnum.Pass;

        // set the color of the navbar
        m_nav_background.Color = UNITY_GREY;

        // set the size of the navbar
        m_nav_background.SetSize(new Vector2(GetViewportRect().Size.X + NAVBRAR_WIDTH_PADDING, NAVBAR_HEIGHT));

        // add the navbar background to the scene
        AddChild(m_nav_background);

        // navbar starts off unhidden
        m_is_hidden = false;

        // instantiate the menu bar
        m_menu_bar = new MenuBar();

        // prefer the native global menu where supported
        m_menu_bar.PreferGlobalMenu = true;

        // the menu bar passes mouse input through so that it doesn't occlude the camera
        m_menu_bar.MouseFilter = Control.MouseFilterEnum.Pass;

        // normal style for menu bar options
        StyleBoxFlat normal_style = new StyleBoxFlat();
        normal_style.BgColor = UNITY_GREY;
        normal_style.ContentMarginLeft = 5;
        normal_style.ContentMarginRight = 5;

        // hover style for menu bar options
        StyleBoxFlat hovered_style = new StyleBoxFlat();
        hovered_style.BgColor = HOVER_COLOR;
        hovered_style.ContentMarginLeft = 5;
        hovered_style.ContentMarginRight = 5;

        // apply the style override
        m_menu_bar.AddThemeStyleboxOverride("normal", normal_style);
        m_menu_bar.AddThemeStyleboxOverride("hover", hovered_style);
        m_menu_bar.AddThemeStyleboxOverride("pressed", normal_style);
        m_menu_bar.AddThemeStyleboxOverride("focus", normal_style);

        // instantiate the file menu
        PopupMenu file_menu = new PopupMenu();
        file_menu.Name = "File";

        // add the saving and loading options to the file menu
        file_menu.AddItem("Save Configuration", SAVE_CONFIG_CASE);
        file_menu.SetItemShortcut(SAVE_CONFIG_CASE, CreateShortcut(Key.S, true));
        file_menu.AddItem("Save Configuration As", SAVE_CONFIG_AS_CASE);
        // The literal 1 equals SAVE_CONFIG_AS_CASE; the shortcut is Ctrl+Shift+S, so it does not
        // clash with Ctrl+S for plain save.
        file_menu.SetItemShortcut(1, CreateShortcut(Key.S, true, true));
        file_menu.AddItem("Load Configuration", LOAD_CONFIG_CASE);
        file_menu.SetItemShortcut(LOAD_CONFIG_CASE, CreateShortcut(Key.L, true));

        // connect signals for the file menu
        file_menu.Connect("id_pressed", new Callable(this, MethodName.FilePressed));
        m_menu_bar.AddChild(file_menu);

        // instantiate the edit menu
        PopupMenu edit_menu = new PopupMenu();
        edit_menu.Name = "Edit";

        // add options to the edit menu
        edit_menu.AddItem("Network Settings", EDIT_NETWORK_SETTINGS_CASE);
        edit_menu.SetItemShortcut(EDIT_NETWORK_SETTINGS_CASE, CreateShortcut(Key.N, true));
        edit_menu.AddItem("SOLRIZONet Selection", EDIT_NETWORK_SELECTION_CASE);
        edit_menu.SetItemShortcut(EDIT_NETWORK_SELECTION_CASE, CreateShortcut(Key.B, true));
        edit_menu.AddItem("User Preferences", EDIT_USER_SETTINGS_CASE);
        edit_menu.SetItemShortcut(EDIT_USER_SETTINGS_CASE, CreateShortcut(Key.U, true));

        // connect signals for the edit menu
        edit_menu.Connect("id_pressed", new Callable(this, MethodName.EditPressed));
        m_menu_bar.AddChild(edit_menu);

        // instantiate the view menu
        PopupMenu view_menu = new PopupMenu();
        view_menu.Name = "View";

        // add options to the view menu
        view_menu.AddItem("Configure Grid", VIEW_CONFIGURE_GRID_CASE);
        view_menu.SetItemShortcut(VIEW_CONFIGURE_GRID_CASE, CreateShortcut(Key.G, true));
        view_menu.AddItem("Camera Defaults", VIEW_CAMERA_DEFAULTS_CASE);
        view_menu.SetItemShortcut(VIEW_CAMERA_DEFAULTS_CASE, CreateShortcut(Key.C, true));
        view_menu.AddItem("UWB Heatmap Mode", VIEW_UWB_HEATMAP_MODE_CASE);
        view_menu.SetItemShortcut(VIEW_UWB_HEATMAP_MODE_CASE, CreateShortcut(Key.V, true));
        view_menu.AddItem("Toggle Measurement Mode", VIEW_MEASUREMENT_MODE_CASE);
        view_menu.SetItemShortcut(VIEW_MEASUREMENT_MODE_CASE, CreateShortcut(Key.M, true));
        view_menu.AddItem("Clear Measurements", VIEW_CLEAR_MEASUREMENTS_CASE);
        view_menu.SetItemShortcut(VIEW_CLEAR_MEASUREMENTS_CASE, CreateShortcut(Key.Delete, true));
        view_menu.AddItem("Pause/Play", VIEW_PAUSE_PLAY_CASE);
        view_menu.SetItemShortcut(VIEW_PAUSE_PLAY_CASE, CreateShortcut(Key.Space));

        // connect signals for the view menu
        view_menu.Connect("id_pressed", new Callable(this, MethodName.ViewPressed));
        m_menu_bar.AddChild(view_menu);

        // instantiate the devices menu
        m_devices_button = new PopupMenu();
        m_devices_button.Name = "Devices";

        // add options for the devices menu
        m_devices_button.AddItem("Global Device Settings", DEVICES_SETTINGS_CASE);
        m_devices_button.SetItemShortcut(DEVICES_SETTINGS_CASE, CreateShortcut(Key.T, true));
        m_devices_button.AddItem("Device List", DEVICES_LIST_CASE);
        m_devices_button.SetItemShortcut(DEVICES_LIST_CASE, CreateShortcut(Key.D, true));
        m_devices_button.AddItem("Find Device", DEVICES_FIND_CASE);
        m_devices_button.SetItemShortcut(DEVICES_FIND_CASE, CreateShortcut(Key.Slash));
        m_devices_button.AddItem("Clear Devices", DEVICES_CLEAR_CASE);
        m_devices_button.SetItemShortcut(DEVICES_CLEAR_CASE, CreateShortcut(Key.Escape, true));
        m_devices_button.AddItem("Selected Device Info", DEVICES_DEVICE_INFO_CASE);
        m_devices_button.SetItemShortcut(DEVICES_DEVICE_INFO_CASE, CreateShortcut(Key.I));
        m_devices_button.SetItemDisabled(DEVICES_DEVICE_INFO_CASE, true);
        m_devices_button.AddItem("Selected Device Settings", DEVICES_DEVICE_CONFIG_CASE);
        // Plain C is bound here and on the object properties item, and Ctrl+C is bound to Camera
        // Defaults; the device and object items start disabled, so they take effect only while
        // their menu options are enabled.
        m_devices_button.SetItemShortcut(DEVICES_DEVICE_CONFIG_CASE, CreateShortcut(Key.C));
        m_devices_button.SetItemDisabled(DEVICES_DEVICE_CONFIG_CASE, true);

        // connect signals for the devices menu
        m_devices_button.Connect("id_pressed", new Callable(this, MethodName.DevicesPressed));

        m_menu_bar.AddChild(m_devices_button);

        // instantiate the objects menu
        m_objects_button = new PopupMenu();
        m_objects_button.Name = "Objects";

        // add options for the objects menu
        m_objects_button.AddItem("Import Object", OBJECTS_IMPORT_CASE);
        m_objects_button.SetItemShortcut(OBJECTS_IMPORT_CASE, CreateShortcut(Key.O, true));
        m_objects_button.AddItem("Object List", OBJECTS_LIST_CASE);
        m_objects_button.SetItemShortcut(OBJECTS_LIST_CASE, CreateShortcut(Key.Q, true));
        m_objects_button.AddItem("Delete Selected Object", OBJECTS_DELETE_OBJECT_CASE);
        m_objects_button.SetItemShortcut(OBJECTS_DELETE_OBJECT_CASE, CreateShortcut(Key.Delete));
        m_objects_button.SetItemDisabled(OBJECTS_DELETE_OBJECT_CASE, true);
        m_objects_button.AddItem("Selected Object Properties", OBJECTS_OBJECT_PROPERTIES_CASE);
        m_objects_button.SetItemShortcut(OBJECTS_OBJECT_PROPERTIES_CASE, CreateShortcut(Key.C));
        m_objects_button.SetItemDisabled(OBJECTS_OBJECT_PROPERTIES_CASE, true);

        // connect signals for the objects menu
        m_objects_button.Connect("id_pressed", new Callable(this, MethodName.ObjectsPressed));

        m_menu_bar.AddChild(m_objects_button);

        // instantiate the help menu
        PopupMenu help_menu = new PopupMenu();
        help_menu.Name = "Help";

        // add options for the help menu
        help_menu.AddItem("Keyboard Shortcuts", HELP_KEYBOARD_SHORTCUTS_CASE);
        help_menu.SetItemShortcut(HELP_KEYBOARD_SHORTCUTS_CASE, CreateShortcut(Key.K, true));
        help_menu.AddItem("Color Legend", HELP_COLOR_LEGEND_CASE);
        help_menu.SetItemShortcut(HELP_COLOR_LEGEND_CASE, CreateShortcut(Key.J, true));
        help_menu.AddItem("Viewer Help", HELP_VIEWER_HELP_CASE);
        help_menu.SetItemShortcut(HELP_VIEWER_HELP_CASE, CreateShortcut(Key.F1));
        help_menu.AddItem("About SOLRIZO Viewer", HELP_ABOUT_CASE);
        help_menu.SetItemShortcut(HELP_ABOUT_CASE, CreateShortcut(Key.F2));
        help_menu.AddItem("External Licenses", HELP_EXTERNAL_LICENSES_CASE);
        help_menu.SetItemShortcut(HELP_EXTERNAL_LICENSES_CASE, CreateShortcut(Key.F3));

        // connect signals for the help menu
        help_menu.Connect("id_pressed", new Callable(this, MethodName.HelpPressed));
        m_menu_bar.AddChild(help_menu);

        // add the menu bar to the scene
        AddChild(m_menu_bar);

        // set paths to nodes and managers
        m_main = GetNode<Main>(MAIN_PATH);
        m_network_manager = GetNode<NetworkManager>(NETWORK_MANAGER_PATH);
        m_device_manager = GetNode<DeviceManager>(DEVICE_MANAGER_PATH);
        m_object_manager = GetNode<ObjectManager>(OBJECT_MANAGER_PATH);
        m_config_loader = GetNode<ConfigLoader>(CONFIG_LOADER_PATH);
        m_camera = GetNode<Camera3D>(CAMERA_PATH);
        m_message_window = GetNode<MessageWindow>(MESSAGE_WINDOW_PATH);
        m_boundary_grid = GetNode<BoundaryGrid>(BOUNDARY_GRID_PATH);
        m_measurement_manager = GetNode<MeasurementManager>(MEASUREMENT_MANAGER_PATH);
        m_mode_symbol_container = GetNode<VBoxContainer>(SYMBOL_CONTAINER_PATH);

        // The same texture instance is used for adding and removing the symbol, which lets
        // RemoveModeSymbol match it by reference.
        m_measurement_mode_symbol = GD.Load<Texture2D>("res://Assets/measurement_mode_icon.png");
       
        // finally, create the PopupHandler node
        m_popup_handler = new PopupHandler();

        AddChild(m_popup_handler);
    }

    /// <summary>
    /// This function opens the network selection popup.
    /// </summary>
    public void OpenNetworkSelectPopup()
    {
        EditPressed(EDIT_NETWORK_SELECTION_CASE);
    }

    /// <summary>
    /// This function returns a shortcut that can be inserted into a popup menu.
    /// </summary>
    /// <param name="key">Base key of the shortcut.</param>
    /// <param name="ctrl">Whether ctrl should be required for the shortcut execution.</param>
    /// <param name="shift">Whether shift should be required for the shortcut execution.</param>
    /// <returns>A shortcut to be inserted into a popup menu.</returns>
    private Shortcut CreateShortcut(Key key, bool ctrl = false, bool shift = false)
    {
        Shortcut new_shortcut = new Shortcut();
        InputEventKey input_key = new InputEventKey();
        input_key.Keycode = key;
        input_key.CtrlPressed = ctrl;
        input_key.ShiftPressed = shift;
        new_shortcut.Events.Add(input_key);
        return new_shortcut;
    }

    /// <summary>
    /// Callback function for edit popup. Only certain popups should display if an exclusive popup is displaying.
    /// This sets exclusive_popup_open to true, causing the "Navbar" menu buttons to be unresponsive until the current popup.
    /// is closed. Then, it opens a popup defined by CreatePopup for the requested edit.
    /// </summary>
    private void EditPressed(Int32 id)
    {
        // The exclusive flag blocks every Edit item while any exclusive dialog is open; it is
        // cleared only by that dialog's close button or a file dialog's select/cancel.
        if(m_exclusive_popup_open)
        {
            return;
        }
        switch (id)
        {
            // network settings
            case EDIT_NETWORK_SETTINGS_CASE:
                HideNavbar();
                m_exclusive_popup_open = true;
                Popup network_settings_popup = new NetworkSettingsPopup(m_network_manager, m_device_manager, m_message_window);

                // close
                ConnectGenericSignals(network_settings_popup);
                this.AddChild(network_settings_popup);
                m_popup_handler.AddPopup(network_settings_popup);
                break;

            // network selection
            case EDIT_NETWORK_SELECTION_CASE:
                HideNavbar();
                m_exclusive_popup_open = true;
                Popup network_selection_popup = new NetworkSelectionPopup(m_network_manager);

                // close
                ConnectGenericSignals(network_selection_popup);
                this.AddChild(network_selection_popup);
                m_popup_handler.AddPopup(network_selection_popup);
                break;

            // user settings
            case EDIT_USER_SETTINGS_CASE:
                HideNavbar();
                m_exclusive_popup_open = true;
                Popup user_settings_popup = new UserSettingsPopup(m_device_manager, m_camera, m_message_window);

                // close
                ConnectGenericSignals(user_settings_popup);
                this.AddChild(user_settings_popup);
                m_popup_handler.AddPopup(user_settings_popup);
                break;

            default:
                break;
        }
    }

    /// <summary>
    /// Callback function for view popup. Only certain popups should display if an exclusive popup is displaying.
    /// This sets exclusive_popup_open to true, causing the "Navbar" menu buttons to be unresponsive until the current popup
    /// is closed. Then, it opens a popup defined by CreatePopup for the requested view.
    /// </summary>
    private void ViewPressed(Int32 id)
    {
        // Only the dialog-opening cases check the exclusive flag, so measurement toggling,
        // clearing measurements and pause/play still work while an exclusive dialog is open.
        switch(id)
        {
            // configure grid
            case VIEW_CONFIGURE_GRID_CASE:
                if (m_exclusive_popup_open)
                {
                    return;
                }
                HideNavbar();
                m_exclusive_popup_open = true;
                Popup configure_grid_popup = new ConfigureGridPopup(m_boundary_grid);

                // close
                ConnectGenericSignals(configure_grid_popup);
                this.AddChild(configure_grid_popup);
                m_popup_handler.AddPopup(configure_grid_popup);
                break;

            // camera defaults
            case VIEW_CAMERA_DEFAULTS_CASE:
                if (m_exclusive_popup_open)
                {
                    return;
                }
                HideNavbar();
                m_exclusive_popup_open = true;
                Popup camera_defaults_popup = new CameraDefaultsPopup(m_camera);

                // close
                ConnectGenericSignals(camera_defaults_popup);
                this.AddChild(camera_defaults_popup);
                m_popup_handler.AddPopup(camera_defaults_popup);
                break;

            // uwb heatmap setting
            case VIEW_UWB_HEATMAP_MODE_CASE:
                if (m_exclusive_popup_open)
                {
                    return;
                }
                HideNavbar();
                m_exclusive_popup_open = true;
                Popup heatmap_popup = new HeatmapPopup(m_device_manager);

                // close
                ConnectGenericSignals(heatmap_popup);
                this.AddChild(heatmap_popup);
                m_popup_handler.AddPopup(heatmap_popup);
                break;

            // measurement mode setting
            case VIEW_MEASUREMENT_MODE_CASE:
                // The notice and the symbol read the mode back after setting it, so they show
                // whatever state the manager actually accepted.
                m_measurement_manager.SetMeasurementMode(!m_measurement_manager.GetMeasurementMode());
                string measurement_mode_notice = m_measurement_manager.GetMeasurementMode() ? "Entered Measurement Mode" : "Exited Measurement Mode";
                m_message_window.Print(measurement_mode_notice, Colors.NOTICE_MESSAGE_COLOR);
             
                if (m_measurement_manager.GetMeasurementMode())
                {
                    AddModeSymbol(m_measurement_mode_symbol);
                }
                else
                {
                    RemoveModeSymbol(m_measurement_mode_symbol);
                }
                break;

            // clear measurements
            case VIEW_CLEAR_MEASUREMENTS_CASE:
                m_measurement_manager.ClearMeasurements();
                break;

            // pause/play
            case VIEW_PAUSE_PLAY_CASE:
                // PausePlay is looked up on each press and not cached in _Ready.
                PausePlay pause_play = GetNode<PausePlay>(PAUSE_PLAY_PATH);
                pause_play.PausePlayClicked();
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Callback function for device popup. Only certain popups should display if an exclusive popup is displaying.
    /// This sets exclusive_popup_open to true, causing the "Navbar" menu buttons to be unresponsive until the current popup
    /// is closed. Then, it opens a popup defined by CreatePopup for the requested device action/view.
    /// </summary>
    private void DevicesPressed(Int32 id)
    {
        switch (id)
        {
            // global device settings
            case DEVICES_SETTINGS_CASE:
                if (m_exclusive_popup_open)
                {
                    return;
                }

                HideNavbar();
                m_exclusive_popup_open = true;
                Popup global_device_settings_popup = new DeviceSettingsPopup(m_device_manager, this, m_config_loader);
                
                // close
                ConnectGenericSignals(global_device_settings_popup);
                this.AddChild(global_device_settings_popup);
                m_popup_handler.AddPopup(global_device_settings_popup);
                break;

            // device list
            case DEVICES_LIST_CASE:
                if (m_exclusive_popup_open)
                {
                    return;
                }
                HideNavbar();
                m_exclusive_popup_open = true;
                Popup device_list_popup = new DeviceListPopup(m_device_manager, this, m_main);
                
                // close
                ConnectGenericSignals(device_list_popup);
                this.AddChild(device_list_popup);
                m_popup_handler.AddPopup(device_list_popup);
                break;

            // find device
            case DEVICES_FIND_CASE:
                if (m_exclusive_popup_open)
                {
                    return;
                }

                HideNavbar();
                m_exclusive_popup_open = true;

                // The find-device popup is created once and reused: closing it hides it instead of
                // freeing it, so later opens take the else branch and show the same node again.
                if (m_find_devices_popup == null)
                {
                    m_find_devices_popup = new FindDevicePopup(m_device_manager, m_camera, m_message_window, m_main);
                    // This close handler replaces ConnectGenericSignals for this popup, because
                    // the generic handler would QueueFree it and leave m_find_devices_popup
                    // pointing at a freed node.
                    m_find_devices_popup.GetCloseButton().Pressed += () => {
                        m_popup_handler.RemovePopup(m_find_devices_popup);
                        ShowNavbar();
                        m_find_devices_popup.Hide();
                        m_exclusive_popup_open = false;
                    };

                    // bring popup to the top
                    m_find_devices_popup.Connect(Popup.SignalName.m_move_to_top_signal, Callable.From(() => {
                        MovePopupToTop(m_find_devices_popup);
                    }));
                    m_find_devices_popup.GuiInput += (InputEvent input_event) => { m_popup_handler.OnPopupInput(input_event, m_find_devices_popup); };

                    this.AddChild(m_find_devices_popup);
                    m_popup_handler.AddPopup(m_find_devices_popup);
                }
                else
                {
                    // The popup was removed from the handler when it was hidden, so it has to be
                    // added back each time it is shown again.
                    m_find_devices_popup.Show();
                    m_popup_handler.AddPopup(m_find_devices_popup);
                    MovePopupToTop(m_find_devices_popup);
                }

                break;

            // clear devices
            case DEVICES_CLEAR_CASE:
                m_device_manager.ClearDevices();
                break;

            // device info
            case DEVICES_DEVICE_INFO_CASE:
                // The cast assumes the focused item is a Device; this item starts disabled and is
                // enabled only through AddDeviceMenuOptions, which callers use when a device gets
                // focus.
                CreateDeviceInfoPopup(((Device)m_main.GetFocusedItem()).m_serial_number);
                break;

            // device config
            case DEVICES_DEVICE_CONFIG_CASE:
                CreateDeviceConfigPopup(((Device)m_main.GetFocusedItem()).m_serial_number);
                break;

            default:
                break;
        }
    }

    /// <summary>
    /// Callback function for file popup. Only certain popups should display if an exclusive popup is displaying.
    /// This sets exclusive_popup_open to true, causing the "Navbar" menu buttons to be unresponsive until the current popup
    /// is closed. Then, it opens a popup defined by CreatePopup for the requested file action.
    /// </summary>
    private void FilePressed(Int32 id)
    {
        if (m_exclusive_popup_open)
        {
            return;
        }

        switch (id)
        {
            // save configuration
            case SAVE_CONFIG_CASE:
                // Quick save always writes the fixed relative name "config.zip", resolved against
                // the process working directory.
                m_config_loader.SaveViewerConfig("config.zip");
                break;

            // save configuration as
            case SAVE_CONFIG_AS_CASE:
                // File dialogs do not hide the navbar, but they do set the exclusive flag, which
                // is cleared again on both select and cancel. Any other way of closing the dialog
                // leaves the flag set.
                m_exclusive_popup_open = true;
                FileDialog save_config_as_dialog = CreateFileDialog(FileDialog.FileModeEnum.SaveFile, new string[] { "*.zip" }, "config.zip");
                save_config_as_dialog.FileSelected += (string path) =>
                {
                    m_config_loader.SaveViewerConfig(path);
                    m_exclusive_popup_open = false;
                };
                save_config_as_dialog.Canceled += () => { m_exclusive_popup_open = false; };
                save_config_as_dialog.Show();
                break;
            case LOAD_CONFIG_CASE:
                m_exclusive_popup_open = true;
                FileDialog select_viewer_config_dialog = CreateFileDialog(FileDialog.FileModeEnum.OpenFile,
                                                                            new string[] { "*.zip" });

                select_viewer_config_dialog.FileSelected += (string path) => { m_exclusive_popup_open = false; m_config_loader.LoadViewerConfig(path); };
                select_viewer_config_dialog.Canceled += () => { m_exclusive_popup_open = false; };
                select_viewer_config_dialog.Show();
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Callback function for objects popup. Only certain popups should display if an exclusive popup is displaying.
    /// This sets exclusive_popup_open to true, causing the "Navbar" menu buttons to be unresponsive until the current popup
    /// is closed. Then, it opens a popup defined by CreatePopup for the requested object action/view.
    /// </summary>
    private void ObjectsPressed(Int32 id)
    {
        if (m_exclusive_popup_open)
        {
            return;
        }

        switch (id)
        {
            // import object
            case OBJECTS_IMPORT_CASE:
                HideNavbar();
                m_exclusive_popup_open = true;
                Popup import_object_popup = new ImportObjectPopup(m_object_manager, this, m_config_loader);
                ConnectGenericSignals(import_object_popup);
                // This second handler runs after the generic close handlers, because Pressed
                // invokes subscribers in the order they were added, so the object is deleted while
                // the popup is already queued to be freed.
                import_object_popup.GetCloseButton().Pressed += () => { ((ImportObjectPopup)import_object_popup).DeleteVisualizationObject(true); };
                this.AddChild(import_object_popup);
                m_popup_handler.AddPopup(import_object_popup);
                break;

            // object list
            case OBJECTS_LIST_CASE:
                HideNavbar();
                m_exclusive_popup_open = true;
                Popup object_list_popup = new ObjectListPopup(m_object_manager, this, m_main);
                
                // close
                ConnectGenericSignals(object_list_popup);
                this.AddChild(object_list_popup);
                m_popup_handler.AddPopup(object_list_popup);
                break;

            // object properties
            case OBJECTS_OBJECT_PROPERTIES_CASE:
                // The cast assumes the focused item is an Object3D; the item is enabled only
                // through AddObjectMenuOptions.
                CreateObjectPropertiesPopup(((Object3D)m_main.GetFocusedItem()).m_name);
                break;

            // delete selected object
            case OBJECTS_DELETE_OBJECT_CASE:
                m_object_manager.DeleteObject(((Object3D)m_main.GetFocusedItem()).m_name, true);
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Callback function for help popup. Only certain popups should display if an exclusive popup is displaying.
    /// This sets exclusive_popup_open to true, causing the "Navbar" menu buttons to be unresponsive until the current popup
    /// is closed. Then, it opens a popup defined by CreatePopup for requested help material.
    /// </summary>
    private void HelpPressed(Int32 id)
    {
        switch (id)
        {

            // about solrizo viewer
            case HELP_ABOUT_CASE:
                if (m_exclusive_popup_open)
                {
                    return;
                }
                HideNavbar();
                m_exclusive_popup_open = true;
                Popup about_popup = new AboutSolrizoViewerPopup();

                // close
                ConnectGenericSignals(about_popup);
                this.AddChild(about_popup);
                m_popup_handler.AddPopup(about_popup);
                break;

            // viewer help
            case HELP_VIEWER_HELP_CASE:

                // open url in browser window
                Process reference_link = new Process();
                reference_link.StartInfo.FileName = @"https://www.docs.example/latest/software/viewer/";
                // Shell execute is needed to open a URL with the system's default browser instead
                // of running it as a file.
                reference_link.StartInfo.UseShellExecute = true;
                reference_link.Start();
                reference_link.Dispose();
                break;

            // keyboard shortcuts
            case HELP_KEYBOARD_SHORTCUTS_CASE:
                if (m_exclusive_popup_open)
                {
                    return;
                }
                HideNavbar();
                m_exclusive_popup_open = true;
                Popup keyboard_shortcuts_popup = new KeyboardShortcutsPopup();
                
                // close
                ConnectGenericSignals(keyboard_shortcuts_popup);
                this.AddChild(keyboard_shortcuts_popup);
                m_popup_handler.AddPopup(keyboard_shortcuts_popup);
                break;

            // color legend
            case HELP_COLOR_LEGEND_CASE:
                if (m_exclusive_popup_open)
                {
                    return;
                }
                HideNavbar();
                m_exclusive_popup_open = true;
                Popup color_legend_popup = new ColorLegendPopup(m_device_manager);
                
                // close
                ConnectGenericSignals(color_legend_popup);
                this.AddChild(color_legend_popup);
                m_popup_handler.AddPopup(color_legend_popup);
                break;

            // external licenses
            case HELP_EXTERNAL_LICENSES_CASE:
                if (m_exclusive_popup_open)
                {
                    return;
                }
                HideNavbar();
                m_exclusive_popup_open = true;
                Popup external_licenses_popup = new ExternalLicensesPopup();

                // close
                ConnectGenericSignals(external_licenses_popup);
                this.AddChild(external_licenses_popup);
                m_popup_handler.AddPopup(external_licenses_popup);
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// This function creates a standard file dialog for different file actions.
    /// </summary>
    /// <param name="setting">The file mode action.</param>
    /// <param name="filters">The types of files to include in the search.</param>
    /// <param name="default_filename">The default filename to be included.</param>
    public FileDialog CreateFileDialog(FileDialog.FileModeEnum setting, string[] filters, string default_filename = null)
    {
        FileDialog file_dialog = new FileDialog();
        file_dialog.Access = FileDialog.AccessEnum.Filesystem;
        file_dialog.UseNativeDialog = true;
        file_dialog.FileMode = setting;
        file_dialog.Filters = filters;
        if (default_filename != null)
        {
            file_dialog.CurrentFile = default_filename;
        }
        // The dialog is added to the viewport, not to this node, so hiding the navbar or
        // reordering its children does not affect it. It is freed once a file is chosen or the
        // dialog is cancelled.
        file_dialog.FileSelected += (string path) => file_dialog.QueueFree();
        file_dialog.Canceled += file_dialog.QueueFree;
        GetViewport().AddChild(file_dialog);
        return file_dialog;
    }

    /// <summary>
    /// This function connects two common signals to a popup: close -> modal close and (de)select -> move to top.
    /// </summary>
    /// <param name="popup">The popup to configure.</param>
    private void ConnectGenericSignals(Popup popup, bool show_navbar = true, bool exclusive = true)
    {
        // Close handlers run in subscription order: first the navbar is shown and the popup is
        // freed, then the exclusive flag is cleared.
        popup.GetCloseButton().Pressed += () => { ModalClosePressed(popup, show_navbar); };

        // Linked popups pass exclusive=false, so closing them never clears a flag that an
        // exclusive dialog may still hold.
        if(exclusive)
        {
            popup.GetCloseButton().Pressed += () => { m_exclusive_popup_open = false; };
        }

        // The move-to-top signal reorders the popup among this node's children, so it draws above
        // its siblings.
        popup.Connect(Popup.SignalName.m_move_to_top_signal, Callable.From(() => {
            MovePopupToTop(popup);
        }));

        popup.GuiInput += (InputEvent input_event) => { m_popup_handler.OnPopupInput(input_event, popup); };
    }

    /// <summary>
    /// This function closes a popup based on callback signals and clears out references to it.
    /// </summary>
    /// <param name="to_close">Popup to destruct.</param>
    private void ModalClosePressed(Popup to_close, bool show_navbar = true)
    {
        if(show_navbar)
        {
            ShowNavbar();
        }
        m_popup_handler.RemovePopup(to_close);
        to_close.QueueFree();
    }

    /// <summary>
    /// This function hides the navbar.
    /// </summary>
    private void HideNavbar()
    {
        // Hiding uses a zero-alpha self-modulate plus Ignore instead of Hide(), so the menu bar
        // keeps its layout and stays in the tree while it cannot be seen or clicked.
        m_menu_bar.SelfModulate = NAVBAR_HIDE;
        m_menu_bar.MouseFilter = MouseFilterEnum.Ignore;
        m_nav_background.Hide();
    }

    /// <summary>
    /// This function shows the navbar.
    /// </summary>
    private void ShowNavbar()
    {
        m_menu_bar.SelfModulate = NAVBAR_SHOW;
        m_menu_bar.MouseFilter = MouseFilterEnum.Pass;
        m_nav_background.Show();
    }

    /// <summary>
    /// This function places a popup at the top of the scene tree.
    /// </summary>
    /// <param name="popup">The popup to move to the top.</param>
    private void MovePopupToTop(Popup popup)
    {
        // The last child draws on top, so GetChildCount()-1 puts the popup in front of every other
        // child, the background and menu bar included.
        MoveChild(popup, GetChildCount() - 1);
    }

    /// <summary>
    /// This function handles escape key input. If there are popups in the stack,
    /// escape will close around them for each key press. Otherwise, it will cycle
    /// through showing and hiding the navbar.
    /// </summary>
    public void HandleEscapeInput()
    {
        // function closes a popup otherwise returns if there are none
        if (m_popup_handler.HandleEscapeInput())
        {
            return;
        }

        // m_is_hidden tracks only the escape-key toggle; dialogs call Hide/ShowNavbar without
        // changing it, so after a dialog closes the navbar is shown even if escape had hidden it.
        if (m_is_hidden)
        {
            ShowNavbar();
            m_is_hidden = false;
        }
        else
        {
            HideNavbar();
            m_is_hidden = true;
        }
        

    }

    /// <summary>
    /// This menu adds device options to the devices menu option buttons.
    /// </summary>
    public void AddDeviceMenuOptions()
    {
        m_devices_button.SetItemDisabled(DEVICES_DEVICE_INFO_CASE, false);
        m_devices_button.SetItemDisabled(DEVICES_DEVICE_CONFIG_CASE, false);
    }

    /// <summary>
    /// This menu clears device options to the devices menu option buttons.
    /// </summary>
    public void ClearDeviceMenuOptions()
    {
        m_devices_button.SetItemDisabled(DEVICES_DEVICE_INFO_CASE, true);
        m_devices_button.SetItemDisabled(DEVICES_DEVICE_CONFIG_CASE, true);
    }

    /// <summary>
    /// This menu adds object options to the objects menu option buttons.
    /// </summary>
    public void AddObjectMenuOptions()
    {
        m_objects_button.SetItemDisabled(OBJECTS_DELETE_OBJECT_CASE, false);
        m_objects_button.SetItemDisabled(OBJECTS_OBJECT_PROPERTIES_CASE, false);
    }

    /// <summary>
    /// This menu clears object options in the objects menu option buttons.
    /// </summary>
    public void ClearObjectMenuOptions()
    {
        m_objects_button.SetItemDisabled(OBJECTS_DELETE_OBJECT_CASE, true);
        m_objects_button.SetItemDisabled(OBJECTS_OBJECT_PROPERTIES_CASE, true);
    }

    /// <summary>
    /// Function for opening the object properties popup. If any already exist, close that one and open a new one.
    /// </summary>
    public void CreateObjectPropertiesPopup(string name)
    {
        ObjectPropertiesPopup new_popup = new ObjectPropertiesPopup(name, m_object_manager, this, m_main);
        OpenObjectLinkedPopup<ObjectPropertiesPopup>(name, new_popup);
        // A count of 1 means the new popup is the only one open, so it is pinned just below the
        // navbar at y = NAVBAR_HEIGHT (23). Further popups keep their default position. If an
        // existing popup was reused, the count is usually larger, so nothing moves.
        if (m_popup_handler.m_popups.Count == 1)
        {
            new_popup.Position = new Vector2(0.0f, NAVBAR_HEIGHT);
        }
    }

    /// <summary>
    /// Function for opening the device info popup. If any already exist, close that one and open a new one.
    /// </summary>
    public void CreateDeviceInfoPopup(uint serial_number)
    {
        DeviceInfoPopup new_popup = new DeviceInfoPopup(serial_number, m_device_manager, this);
        OpenDeviceLinkedPopup<DeviceInfoPopup>(serial_number, new_popup);
        if (m_popup_handler.m_popups.Count == 1)
        {
            new_popup.Position = new Vector2(0.0f, NAVBAR_HEIGHT);
        }
    }

    /// <summary>
    /// Function for opening the device flags popup. If any already exist, close that one and open a new one.
    /// </summary>
    public void CreateDeviceFlagsPopup(uint serial_number)
    {
        DeviceFlagsPopup new_popup = new DeviceFlagsPopup(serial_number, m_device_manager);
        OpenDeviceLinkedPopup<DeviceFlagsPopup>(serial_number, new_popup);
    }

    /// <summary>
    /// Function for opening the device config popup. If any already exist, close that one and open a new one.
    /// </summary>
    public void CreateDeviceConfigPopup(uint serial_number)
    {
        DeviceConfigPopup new_popup = new DeviceConfigPopup(serial_number, m_device_manager, this, m_config_loader);
        OpenDeviceLinkedPopup<DeviceConfigPopup>(serial_number, new_popup);
        if (m_popup_handler.m_popups.Count == 1)
        {
            new_popup.Position = new Vector2(0.0f, NAVBAR_HEIGHT);
        }
    }

    /// <summary>
    /// Function for opening the device color picker popup. If any already exist, close that one and open a new one.
    /// </summary>
    public void CreateDeviceColorPickerPopup(uint serial_number, Color current_color)
    {
        DeviceColorPickerPopup new_popup = new DeviceColorPickerPopup(current_color, serial_number, m_device_manager);
        OpenDeviceLinkedPopup<DeviceColorPickerPopup>(serial_number, new_popup);
    }

    /// <summary>
    /// Function for opening the object color picker popup. If any already exist, close that one and open a new one.
    /// </summary>
    public void CreateObjectColorPickerPopup(string name, Color current_color)
    {
        ObjectColorPickerPopup new_popup = new ObjectColorPickerPopup(current_color, name, m_object_manager);
        OpenObjectLinkedPopup<ObjectColorPickerPopup>(name, new_popup);
    }

    /* -------------------------------- LINKED POPUP FUNCTIONS --------------------------------------- */
    /// <summary>
    /// Linked popups open the given popup if none exist, close all linked ones and open the given popup if some exist,
    /// or bring a linked popup to the front and focus it with the keyboard if one exists and the close button is pressed.
    /// </summary>
    /// <typeparam name="T">The type of popup being opened. Limited to Object/Device Linked popups.</typeparam>
    /// <param name="serial_number">Device Serial Number. Used to determine which popups should be closed.</param>
    /// <param name="new_popup">The popup to be opened.</param>
    public void OpenDeviceLinkedPopup<T>(uint serial_number, Popup new_popup) where T : IDeviceLinked
    {
        // Only one linked popup of type T exists per serial number. When one is already open, the
        // new instance is freed unused and the existing one is raised and focused.
        Popup existing_popup = GetExistingDeviceLinkedPopup<T>(serial_number);
        if(existing_popup != null)
        {
            new_popup.QueueFree();
            MovePopupToTop(existing_popup);
            m_popup_handler.FocusPopup(existing_popup);
            return;
        }

        // Linked popups neither hide nor restore the navbar and do not take the exclusive flag, so
        // several can stay open next to an exclusive dialog.
        ConnectGenericSignals(new_popup, false, false);
        AddChild(new_popup);
        m_popup_handler.AddPopup(new_popup);
    }

    /// <summary>
    /// Close all popups which are linked to the provided serial number.
    /// </summary>
    public void CloseDeviceLinkedPopups(uint serial_number)
    {
        // The list is copied first because emitting pressed removes the popup from m_popups, and
        // changing that list while iterating over it would throw.
        List<Popup> popups_to_close = new List<Popup>(m_popup_handler.m_popups);
        
        foreach (Popup popup in popups_to_close)
        {
            if(popup is IDeviceLinked && ((IDeviceLinked)popup).m_device_serial_num == serial_number)
            {
                // Emitting pressed runs the same handlers as a user click, so the popup is removed
                // from the handler and freed.
                popup.GetCloseButton().EmitSignal("pressed");
            }
        }
    }

    /// <summary>
    /// The open popup of type T linked to the provided serial number, or null if there is none.
    /// </summary>
    public Popup GetExistingDeviceLinkedPopup<T>(uint serial_number) where T : IDeviceLinked
    {
        foreach (Popup popup in m_popup_handler.m_popups)
        {
            if (popup is T linked_popup && linked_popup.m_device_serial_num == serial_number)
            {
                return popup;
            }
        }
        return null;
    }

    /// <summary>
    /// The open popup of type T linked to the provided object name, or null if there is none.
    /// </summary>
    public Popup GetExistingObjectLinkedPopup<T>(string name) where T : IObjectLinked
    {
        foreach (Popup popup in m_popup_handler.m_popups)
        {
            if (popup is T linked_popup && linked_popup.m_object_name == name)
            {
                return popup;
            }
        }
        return null;
    }

    public void OpenObjectLinkedPopup<T>(string name, Popup new_popup) where T : IObjectLinked
    {
        Popup existing_popup = GetExistingObjectLinkedPopup<T>(name);
        if (existing_popup != null)
        {
            new_popup.QueueFree();
            MovePopupToTop(existing_popup);
            m_popup_handler.FocusPopup(existing_popup);
            return;
        }

        ConnectGenericSignals(new_popup, false, false);
        AddChild(new_popup);
        m_popup_handler.AddPopup(new_popup);
    }

    /// <summary>
    /// Close all popups which are linked to the provided object name.
    /// </summary>
    public void CloseObjectLinkedPopups(string name)
    {
        // Matches are collected first and closed afterwards, because each close removes the popup
        // from m_popups, the list being iterated.
        List<Popup> popups_to_close = new List<Popup>();

        foreach (Popup popup in m_popup_handler.m_popups)
        {
            if (popup is IObjectLinked && ((IObjectLinked)popup).m_object_name == name)
            {
                popups_to_close.Add(popup);
            }
        }

        foreach (Popup popup in popups_to_close)
        {
            popup.GetCloseButton().EmitSignal("pressed");
        }
    }

    /// <summary>
    /// This function adds a type of mode symbol to the mode symbol container. This could
    /// be a symbol for measurement mode, heatmap mode, etc. This is different than starting
    /// the heatmap because mode symbols shouldn't be removed because of graph changes.
    /// </summary>
    private void AddModeSymbol(Texture2D symbol_texture)
    {
        TextureRect symbol_rect = new TextureRect();
        symbol_rect.MouseFilter = MouseFilterEnum.Ignore;
        symbol_rect.ExpandMode = TextureRect.ExpandModeEnum.FitHeight;
        symbol_rect.Texture = symbol_texture;
        m_mode_symbol_container.AddChild(symbol_rect);
    }

    /// <summary>
    /// This function removes a type of mode symbol from the mode symbol container.
    /// </summary>
    private void RemoveModeSymbol(Texture2D symbol_texture)
    {
        // The cast expects every child of the container to be a TextureRect; any other child type
        // would throw here.
        foreach(TextureRect symbol_node in m_mode_symbol_container.GetChildren().Cast<TextureRect>())
        {
            // Matching is by texture reference, so every symbol that uses this texture is removed,
            // duplicates included.
            if (symbol_node.Texture == symbol_texture)
            {
                // QueueFree defers removal to the end of the frame, so the node still counts as a
                // child until then.
                symbol_node.QueueFree();
            }
        }
    }
}
