/*
 * Drives a Godot camera that the user pans, orbits, rolls and zooms with keys and mouse drags, and
 * keeps ten numbered view slots that can be saved, reset and recalled. Three per-frame handlers
 * read the same Up/Down/Left/Right actions for different motions: NothingHeld pans, ShiftHeld
 * orbits around the rotation pivot, and CtrlHeld zooms and rolls. Drag handling in each handler
 * compares the current mouse position with m_prev_mouse_pos, which starts as Vector2.Inf so the
 * first sample only records a position. Slot recalls, the default view and FocusOnPoint all go
 * through LoadCameraFromSettings, which animates position and basis with a shared tween. _Ready
 * registers two save/load pairs with ConfigLoader: user preferences (rotation options and frame
 * cap) and viewer config (slot contents and default slot index).
 */
using Godot;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using static ConfigLoader;

public partial class Camera3D : Godot.Camera3D
{

    /// <summary>
    /// One view: global position, orientation as a quaternion and whether the projection is
    /// perspective. It is a class, so slots hold references to these objects.
    /// </summary>
    public class CameraSettings
    {
        public Vector3 m_position;
        public Quaternion m_rotation;
        public bool m_perspective;

        public CameraSettings(Vector3 pos, Quaternion rot, bool persp)
        {
            m_position = pos;
            m_rotation = rot;
            m_perspective = persp;
        }
    }

    // Nodes
    public RotationPivot m_rotation_point;
    MessageWindow m_message_window;
    public UserInterface m_ui;

    // Constants
    public const float ZOOM_FACTOR = 1f;
    public const float WINDOW_RESIZE_ZOOM_FACTOR = 100f;
    public const float MOVE_SPEED = 1f;
    public const float ROTATION_SPEED = 0.5f;

    /// <summary>
    /// Used both as the starting Fov in degrees and as the per-second zoom step in CtrlHeld.
    /// </summary>
    private const float DEFAULT_PERSPECTIVE_ZOOM = 10f;
    /// <summary>
    /// Starting orthographic Size, also the multiplier ZoomToFit applies to the grid's largest
    /// extent.
    /// </summary>
    private const float DEFAULT_ORTHOGRAPHIC_ZOOM = 15f;
    /// <summary>
    /// One slot per digit key, matching the 0 to 9 range GetNumKeyPressed can return.
    /// </summary>
    private const int NUM_KEYS = 10;
    /// <summary>
    /// Turns distance from the grid center into a speed factor, e.g. 40 units * 0.1 + 1 = 5, so
    /// motion is faster when far away.
    /// </summary>
    private const float DISTANCE_SCALE = 0.1f;
    private const int ZOOM_TO_FIT_SCALE = 15;
    /// <summary>
    /// Fraction of each zoom step applied to the orthographic Size, so zooming also has an effect
    /// when the projection is orthogonal.
    /// </summary>
    private const float PERSP_TO_ORTHO_RATIO = 0.15f;
    /// <summary>
    /// Radians of orbit per pixel of drag at the reference window height: a 100 px drag turns 0.5
    /// rad.
    /// </summary>
    private const float MOUSE_ROTATION_RATIO = 0.005f;
    private const float MOUSE_MOVE_RATIO = 0.002f;
    /// <summary>
    /// Seconds each LoadCameraFromSettings animation takes.
    /// </summary>
    private const float SMOOTHING_DURATION = 0.25f;
    /// <summary>
    /// Reference height for drags: deltas are multiplied by this over the real viewport height, so
    /// in a 576 px high viewport each pixel counts double.
    /// </summary>
    private const float DEFAULT_WINDOW_HEIGHT = 1152.0f;
    /// <summary>
    /// Slot shown at startup and after a viewer-config load when the data sets no other index.
    /// </summary>
    private const int DEFAULT_POSITION_INDEX = 2;
    /// <summary>
    /// The six signed world axes; CalculateGlobalRotationAxis snaps the horizontal orbit axis to
    /// the one closest to the camera's up.
    /// </summary>
    private readonly Vector3[] GLOBAL_ROTATION_AXES = {
        Vector3.Up, Vector3.Down, Vector3.Forward, Vector3.Back, Vector3.Left, Vector3.Right
    };
    /// <summary>
    /// Preset for each of the ten slots, copied into m_camera_settings on start and on each
    /// viewer-config load, and read by ResetCameraSettingToDefault.
    /// </summary>
    public readonly CameraSettings[] DEFAULT_CAMERA_SETTINGS = { new CameraSettings(new Vector3(0, -75, 0), new Quaternion(0.5f, -0.5f, 0.5f, 0.5f), true),
                                            new CameraSettings(new Vector3(-75, 0, 0), new Quaternion(0, -1, 0, 1), true),
                                            new CameraSettings(new Vector3(-45, 41, 44), new Quaternion(-0.26f, -0.37f, -0.11f, 0.88f), true),
                                            new CameraSettings(new Vector3(0, 0, 75), new Quaternion(0, 0, 0, 1), true),
                                            new CameraSettings(new Vector3(42.6f, 43.6f, 43.7f), new Quaternion(-0.28f, 0.36f, 0.12f, 0.88f), true),
                                            new CameraSettings(new Vector3(75, 0, 0), new Quaternion(0, 0.71f, 0, 0.71f), true),
                                            new CameraSettings(new Vector3(43.3f, 42.5f, -44.1f), new Quaternion(-0.11f, 0.88f, 0.27f, 0.36f), true),
                                            new CameraSettings(new Vector3(0, 0, -75), new Quaternion(0, 1, 0, 0), true),
                                            new CameraSettings(new Vector3(-42.9f, 45, -41.9f), new Quaternion(0.12f, 0.87f, 0.29f, -0.37f), true),
                                            new CameraSettings(new Vector3(0, 75, 0), new Quaternion(0.5f, 0.5f, 0.5f, -0.5f), true)
                                                            };

    // Public Vars
    public const int FAR_DISTANCE = 4000;
    /// <summary>
    /// How far along the screen-center ray the pivot is placed when nothing is under the mouse and
    /// the grid center is off-screen.
    /// </summary>
    public const int ROTATION_PIVOT_DEFAULT_DISTANCE = 10;
    /// <summary>
    /// Layer mask for the pivot raycast, so only areas on layer 1 can become a pivot.
    /// </summary>
    public const int DEVICE_COLLISION_MASK = 1;
    /// <summary>
    /// After a load, orthographic Size is the target's distance to the grid center divided by this,
    /// e.g. 51 units gives Size 10.
    /// </summary>
    public const float DISTANCE_TO_SIZE_RATIO = 5.1f;
    /// <summary>
    /// Vector2.Inf marks "no previous sample"; the drag branches only move the camera once a real
    /// previous position exists.
    /// </summary>
    public Vector2 m_prev_mouse_pos = Vector2.Inf;
    /// <summary>
    /// 60 degrees in radians. In global mode the snapped axis is re-chosen only after the camera's
    /// up drifts this far from it, so the axis does not flip back and forth.
    /// </summary>
    const float AXIS_CHANGE_THRESHOLD = 60f * (float)Math.PI / 180f;
    /// <summary>
    /// Axis for horizontal orbiting: the camera's own up, or a snapped world axis in global mode.
    /// </summary>
    Vector3 m_horizontal_rotation_axis = new Vector3();

    Vector2 m_mouse_pos = Vector2.Inf;
    public bool m_mouse_click_held = false;

    public CameraSettings[] m_camera_settings = new CameraSettings[NUM_KEYS];
    Node3D m_gizmo;
    Tween m_camera_tween;
    ConfigLoader m_config_loader;
    BoundaryGrid m_grid;
    public VisibleOnScreenNotifier3D m_center;
    /// <summary>
    /// Kept current by EnteredScreen and ExitedScreen; decides whether UpdateRotationPivot may move
    /// the pivot when the raycast misses.
    /// </summary>
    public bool m_center_is_visible = false;

    public bool m_using_global_h_rotation = false;
    public bool m_invert_horizontal_rotation = false;
    public bool m_invert_vertical_rotation = false;
    float m_prev_window_height;

    public int m_default_position_index = DEFAULT_POSITION_INDEX;

    /// <summary>
    /// Raised when a slot is saved or reset, with the slot index and its perspective flag.
    /// </summary>
    [Signal] public delegate void m_updated_settings_signalEventHandler(int index, bool is_perspective);

    public override void _Ready()
    {
        // Fills every slot before any config load, so recalls work even if no viewer config is
        // ever loaded.
        DEFAULT_CAMERA_SETTINGS.CopyTo(m_camera_settings, 0);
        m_ui = GetNode<UserInterface>("../../UserInterface");
        m_rotation_point = GetNode<RotationPivot>("../RotationPivot");
        m_message_window = m_ui.GetNode<MessageWindow>("MessageWindow");
        m_gizmo = GetNode<Node3D>("../../GizmoViewport/SubViewport/GizmoView/Gizmo");
        m_grid = GetNode<BoundaryGrid>("../BoundaryGrid");
        m_center = m_grid.GetNode<VisibleOnScreenNotifier3D>("Center");
        m_config_loader = GetNode<ConfigLoader>("../../ConfigLoader");
 
        // Fov is in degrees; Size is the orthographic view height in world units.
        Fov = DEFAULT_PERSPECTIVE_ZOOM;
        Size = DEFAULT_ORTHOGRAPHIC_ZOOM;
        Far = FAR_DISTANCE;

        // The grid's Center notifier reports visibility changes through these two handlers.
        m_center.Connect("screen_entered", new Callable(this, nameof(EnteredScreen)));
        m_center.Connect("screen_exited", new Callable(this, nameof(ExitedScreen)));

        // ConfigLoader receives the Save/Load pair for user preferences and the viewer-config pair
        // for the slots.
        m_config_loader.UserPreferencesSubscribe(new SaveFunction(Save), new LoadFunction(Load));
        m_config_loader.ViewerConfigSubscribe(new SaveFunction(SaveViewerConfig), new LoadFunction(LoadViewerConfig));
    }

    public void SetMaxFramerate(int fps)
    {
        // In Godot, 0 means no frame cap.
        Engine.MaxFps = fps;
    }

    public int GetMaxFramerate()
    {
        return Engine.MaxFps;
    }

    /// <summary>
    /// Returns two "key":value pairs joined by a comma with no outer braces, e.g.
    /// "render_settings":{"max_framerate":60}, "camera_settings":{...}.
    /// </summary>
    public string Save()
    {
        var camera_settings = new {
            use_global_rotation = m_using_global_h_rotation,
            invert_horizontal_rotation = m_invert_horizontal_rotation,
            invert_vertical_rotation = m_invert_vertical_rotation
        };
        var render_settings = new {
            max_framerate = GetMaxFramerate()
        };

        return $"\"render_settings\":{JsonConvert.SerializeObject(render_settings)}, \"camera_settings\":{JsonConvert.SerializeObject(camera_settings)}";
    }

    /// <summary>
    /// Every key is optional; a missing key leaves the current value unchanged.
    /// </summary>
    public void Load(string data)
    {
        JObject json_data = JsonConvert.DeserializeObject<JObject>(data);
        var camera_settings_json = json_data["camera_settings"];
        if (camera_settings_json != null) {
            if (camera_settings_json["use_global_rotation"] != null) {
                m_using_global_h_rotation = (bool)camera_settings_json["use_global_rotation"];
                if (m_using_global_h_rotation) {
                    // The axis is snapped at once so ShiftHeld starts from a world axis, not a
                    // leftover local one.
                    m_horizontal_rotation_axis = CalculateGlobalRotationAxis();
                }
            }
            if (camera_settings_json["invert_horizontal_rotation"] != null) {
                m_invert_horizontal_rotation = (bool)camera_settings_json["invert_horizontal_rotation"];
            }
            if (camera_settings_json["invert_vertical_rotation"] != null) {
                m_invert_vertical_rotation = (bool)camera_settings_json["invert_vertical_rotation"];
            }
        }

        var render_settings_json = json_data["render_settings"];
        if (render_settings_json != null) {
            if (render_settings_json["max_framerate"] != null) { 
                SetMaxFramerate((int)render_settings_json["max_framerate"]); 
            }
        }
    }

    /// <summary>
    /// Each slot is written with its own index, so the loader places entries by that field rather
    /// than by list order. The default-index key name must match the one read in LoadViewerConfig.
    /// </summary>
    string SaveViewerConfig()
    {
        var cameras_json = new List<object>();
        for (int i = 0; i < m_camera_settings.Length; i++) {
            var camera_json = new {
                index = i,
                position = m_camera_settings[i].m_position,
                rotation = m_camera_settings[i].m_rotation,
                perspective = m_camera_settings[i].m_perspective
            };
            cameras_json.Add(camera_json);
        }
        return $"\"camera_settings\":{JsonConvert.SerializeObject(cameras_json)}" + 
            $",\"default_camera_postion\":{JsonConvert.SerializeObject(m_default_position_index)}";
    }
    void LoadViewerConfig(string data)
    {
        // Resetting first means slots absent from the data keep their presets rather than values
        // from an earlier load.
        DEFAULT_CAMERA_SETTINGS.CopyTo(m_camera_settings, 0);
        m_default_position_index = DEFAULT_POSITION_INDEX;

        JObject json_data = JsonConvert.DeserializeObject<JObject>(data);
        if (json_data != null) {
            var camera_settings_json = json_data["camera_settings"];
            if (camera_settings_json != null) {
                var settings_list = camera_settings_json.Children().ToList();
                if (settings_list != null) {
                    for (int i = 0; i < settings_list.Count; i++) {
                        // The target slot comes from each entry's "index" field, so entries may
                        // appear in any order.
                        m_camera_settings[(int)settings_list[i]["index"]] = new CameraSettings(
                            settings_list[i]["position"].ToObject<Vector3>(),
                            settings_list[i]["rotation"].ToObject<Quaternion>(),
                            settings_list[i]["perspective"].ToObject<bool>());
                    }
                }
                // Only read when camera_settings is present; otherwise the index stays at
                // DEFAULT_POSITION_INDEX.
                var default_camera_json = JsonConvert.DeserializeObject<JObject>(data)["default_camera_postion"];
                if (default_camera_json != null) { 
                    m_default_position_index = (int)default_camera_json; 
                }
            }
        }
         
        // Runs even when the data holds nothing, so every viewer-config load animates to the
        // default view.
        SetPositionToDefault();
    }

    public void SetPositionToDefault() {
        // Goes through the tween, so the change is animated rather than instant.
        LoadCameraFromSettings(m_camera_settings[m_default_position_index]);
        m_message_window.Print($"Loading Camera {m_default_position_index} Settings");
    }

    public void EnteredScreen()
    {
        m_center_is_visible = true;
    }
    public void ExitedScreen()
    {
        m_center_is_visible = false;
    }

    public void UpdateRotationPivot()
    {
        // Areas only, no bodies, on layer 1, through the pixel under the mouse.
        var hit = RaycastFromCamera(GetViewport().GetMousePosition(), true, false, DEVICE_COLLISION_MASK);
        if (hit.Count > 0)
        {
            // The hit collider is cast to Area3D, and its parent's global position becomes the
            // pivot.
            var point = hit["collider"].As<Area3D>().GetParent<Node3D>().GlobalPosition;
            m_rotation_point.SetPosition(point);
        }
        // check if center in screen
        else if (!m_center_is_visible)
        {
            // Half the visible size is the screen's middle pixel, e.g. 1920x1080 gives (960, 540).
            var screen_space_origin = GetViewport().GetVisibleRect().Size / 2f;
            var point = ProjectRayOrigin(screen_space_origin) + ProjectRayNormal(screen_space_origin) * ROTATION_PIVOT_DEFAULT_DISTANCE;
            m_rotation_point.SetPosition(point);
        }
    }

    /// <summary>
    /// Casts a ray from the camera through a screen point for projection_distance units and returns
    /// Godot's IntersectRay dictionary, which is empty on a miss.
    /// </summary>
    public Godot.Collections.Dictionary RaycastFromCamera(
        Vector2 screen_space_origin, bool area_collision, bool body_collision,
        uint collision_mask = 0u, Godot.Collections.Array<Rid> excluded_rids = null, 
        int projection_distance = FAR_DISTANCE)
    {
        var start_point = ProjectRayOrigin(screen_space_origin);
        var end_point = start_point + ProjectRayNormal(screen_space_origin) * projection_distance;
        PhysicsRayQueryParameters3D ray_query = new()
        {
            From = start_point,
            To = end_point,
        };
        if (excluded_rids != null) { ray_query.Exclude = excluded_rids; }
        ray_query.CollideWithBodies = body_collision;
        ray_query.CollideWithAreas = area_collision;

        // A mask of 0 leaves the query's own default mask in place.
        if (collision_mask != 0u) { ray_query.CollisionMask = collision_mask; }
        return GetWorld3D().DirectSpaceState.IntersectRay(ray_query);
    }

    public void NothingHeld(double delta)
    {
        // Uses the local Position of both nodes. Example: 40 units apart gives 40 * 0.1 + 1 = 5.
        var distance = Math.Abs(this.Position.DistanceTo(m_center.Position) * DISTANCE_SCALE) + 1;
        if (m_mouse_click_held)
        {
            m_mouse_pos = GetViewport().GetMousePosition();
            if (m_prev_mouse_pos != Vector2.Inf)
            {
                var adjusted_scale = DEFAULT_WINDOW_HEIGHT / GetViewport().GetVisibleRect().Size.Y; // normalize scales to different window sizes
                // X is negated and Y is not, so the scene follows the cursor. At 1152 px height
                // and factor 5, a 10 px move right gives -10 * 5 * 1 * 0.002 = -0.1.
                var x_translation = -(m_mouse_pos.X - m_prev_mouse_pos.X) * distance * adjusted_scale * MOUSE_MOVE_RATIO;
                var y_translation = (m_mouse_pos.Y - m_prev_mouse_pos.Y) * distance * adjusted_scale * MOUSE_MOVE_RATIO;
                // This cap has no +1, so at 40 units one frame may move at most 4. At zero
                // distance the cap is 0 and any drag is rescaled to no movement.
                var displacement_clamp = MOVE_SPEED * this.Position.DistanceTo(m_center.Position) * DISTANCE_SCALE;
                var target_displacement = new Vector3(x_translation, y_translation, 0);
                if (target_displacement.Length() > displacement_clamp) { 
                    target_displacement = RescaleVector(target_displacement, displacement_clamp);
                }
                // Translate works in the camera's local frame, so panning follows its own right
                // and up.
                Translate(target_displacement);
            }
            m_prev_mouse_pos = m_mouse_pos;

            return;
        }

        // The else-if chain applies one action per frame; speed is units per second scaled by the
        // distance factor.
        if (Input.IsActionPressed("Up"))
        {
            Translate(new Vector3(0, MOVE_SPEED * (float)delta * distance, 0));
        }
        else if (Input.IsActionPressed("Down"))
        {
            Translate(new Vector3(0, -MOVE_SPEED * (float)delta * distance, 0));
        }
        else if (Input.IsActionPressed("Left"))
        {
            Translate(new Vector3(-MOVE_SPEED * (float)delta * distance, 0, 0));
        }
        else if (Input.IsActionPressed("Right"))
        {
            Translate(new Vector3(MOVE_SPEED * (float)delta * distance, 0, 0));
        }
        else if(Input.IsActionJustPressed("CameraSave")) {
            // Returns -1 when no number key is held, and then there is no slot to load.
            var key_number = GetNumKeyPressed();
            if (key_number < 0) return;
            // Slots can be null if external data stored null; the message reports that instead of
            // loading.
            if (m_camera_settings[key_number] != null) {
                LoadCameraFromSettings(m_camera_settings[key_number]);
                m_message_window.Print($"Loading Camera {key_number} Settings");
            } else {
                m_message_window.Print($"No Saved Camera {key_number} Settings");
            } 
        }
    }

    public void ShiftHeld(double delta)
    {
        int horizontal_inverted = m_invert_horizontal_rotation ? -1 : 1;
        int vertical_inverted = m_invert_vertical_rotation ? -1 : 1;

        if (m_using_global_h_rotation) {
            // In global mode the snapped axis is kept until the camera's up is at least 60 degrees
            // away. In local mode it is refreshed every frame from the current basis.
            if (Basis.Y.AngleTo(m_horizontal_rotation_axis) >= AXIS_CHANGE_THRESHOLD) {
                m_horizontal_rotation_axis = CalculateGlobalRotationAxis();
            }
        } else {
            m_horizontal_rotation_axis = Transform.Basis.Y;
        }

        if (m_mouse_click_held)
        {
            m_mouse_pos = GetViewport().GetMousePosition();
            if (m_prev_mouse_pos != Vector2.Inf)
            {
                var adjusted_scale = DEFAULT_WINDOW_HEIGHT / GetViewport().GetVisibleRect().Size.Y; // normalize scales to different window sizes
                // Horizontal drag orbits around the chosen horizontal axis, vertical drag around
                // the camera's right axis; both pass through the pivot.
                RotateAround(m_rotation_point.GlobalPosition, m_horizontal_rotation_axis, (m_mouse_pos.X - m_prev_mouse_pos.X) * adjusted_scale * -MOUSE_ROTATION_RATIO * horizontal_inverted);
                RotateAround(m_rotation_point.GlobalPosition, Transform.Basis.X, (m_mouse_pos.Y - m_prev_mouse_pos.Y) * adjusted_scale * -MOUSE_ROTATION_RATIO * vertical_inverted);
            }
            m_prev_mouse_pos = m_mouse_pos;

            return;
        }
        if (Input.IsActionPressed("Up"))
        {
            // ROTATION_SPEED * PI is PI/2 rad per second, i.e. 90 degrees per second while held.
            RotateAround(m_rotation_point.GlobalPosition, Transform.Basis.X, ROTATION_SPEED * (float)Math.PI * (float)delta * vertical_inverted);
        }
        else if (Input.IsActionPressed("Down"))
        {
            RotateAround(m_rotation_point.GlobalPosition, Transform.Basis.X, -ROTATION_SPEED * (float)Math.PI * (float)delta * vertical_inverted);
        }
        else if (Input.IsActionPressed("Left"))
        {
            RotateAround(m_rotation_point.GlobalPosition, m_horizontal_rotation_axis, ROTATION_SPEED * (float)Math.PI * (float)delta * horizontal_inverted);
        }
        else if (Input.IsActionPressed("Right"))
        {
            RotateAround(m_rotation_point.GlobalPosition, m_horizontal_rotation_axis, -ROTATION_SPEED * (float)Math.PI * (float)delta * horizontal_inverted);
        }
    }

    /// <summary>
    /// Picks the entry of GLOBAL_ROTATION_AXES with the smallest angle to the camera's up. On a tie
    /// the earlier entry wins, because the comparison is strict.
    /// </summary>
    Vector3 CalculateGlobalRotationAxis() {
        var cam_up = Basis.Y;
        var min_angle = float.MaxValue;
        var min_index = -1;
        for(int i = 0; i < GLOBAL_ROTATION_AXES.Length; i++) {
            var global_axis = GLOBAL_ROTATION_AXES[i];
            var angle = cam_up.AngleTo(global_axis);
            if(angle < min_angle) {
                min_angle = angle;
                min_index = i;
            }
        }

        return GLOBAL_ROTATION_AXES[min_index];
    }

    public void ToggleRotationAxis(bool button_pressed) {
        m_using_global_h_rotation = button_pressed;
        // Recomputed even when switching off; in local mode ShiftHeld overwrites it each frame
        // anyway.
        this.m_horizontal_rotation_axis = CalculateGlobalRotationAxis();
    }
    public void ToggleInvertedHRotation(bool button_pressed) {
        m_invert_horizontal_rotation = button_pressed;
    }
    public void ToggleInvertedVRotation(bool button_pressed) {
        m_invert_vertical_rotation = button_pressed;
    }
    public void CtrlHeld(double delta)
    {
        if (Input.IsActionPressed("Up"))
        {
            // Step is delta * 10 * 1, e.g. 0.16 at 16 ms, further scaled inside ZoomIn by
            // distance.
            ZoomIn((float)delta * DEFAULT_PERSPECTIVE_ZOOM * ZOOM_FACTOR);
        }
        else if (Input.IsActionPressed("Down"))
        {
            ZoomOut((float)delta * DEFAULT_PERSPECTIVE_ZOOM * ZOOM_FACTOR);
        }
        else if (Input.IsActionPressed("Left"))
        {
            // Rolls about the camera's own Z axis through its own position, so only the
            // orientation changes.
            RotateAround(Position, Transform.Basis.Z, -ROTATION_SPEED * (float)Math.PI * (float)delta);
        }
        else if (Input.IsActionPressed("Right"))
        {
            RotateAround(Position, Transform.Basis.Z, ROTATION_SPEED * (float)Math.PI * (float)delta);
        }
        else if(Input.IsActionJustPressed("CameraSave")) {
            // Same -1 case as in NothingHeld: with no number key held there is no slot to save to.
            var key_number = GetNumKeyPressed();
            if (key_number < 0) return;
            var position = GlobalPosition;
            // Stores the current orientation as a quaternion; the position saved is global.
            var rotation = new Quaternion(Basis);
            var perspective = Projection == ProjectionType.Perspective;
            // A new object replaces the slot rather than editing the one there, which may be a
            // shared preset instance.
            m_camera_settings[key_number] = new CameraSettings(position, rotation, perspective);
            EmitSignal(SignalName.m_updated_settings_signal, key_number, perspective);
            m_message_window.Print($"Saving Camera {key_number} Settings");
        }
    }

    /// <summary>
    /// Digits are checked from 0 upward, so with several held the lowest wins; -1 means none.
    /// IsKeyLabelPressed matches the key's label, not its physical position.
    /// </summary>
    public int GetNumKeyPressed() {
        var key_number = -1;
        if (Input.IsKeyLabelPressed(Key.Key0))
        {
            key_number = 0;
        }
        else if (Input.IsKeyLabelPressed(Key.Key1))
        {
            key_number = 1;
        }
        else if (Input.IsKeyLabelPressed(Key.Key2))
        {
            key_number = 2;
        }
        else if (Input.IsKeyLabelPressed(Key.Key3))
        {
            key_number = 3;
        }
        else if (Input.IsKeyLabelPressed(Key.Key4))
        {
            key_number = 4;
        }
        else if (Input.IsKeyLabelPressed(Key.Key5))
        {
            key_number = 5;
        }
        else if (Input.IsKeyLabelPressed(Key.Key6))
        {
            key_number = 6;
        }
        else if (Input.IsKeyLabelPressed(Key.Key7))
        {
            key_number = 7;
        }
        else if (Input.IsKeyLabelPressed(Key.Key8))
        {
            key_number = 8;
        }
        else if (Input.IsKeyLabelPressed(Key.Key9))
        {
            key_number = 9;
        }
        return key_number;
    }

    /// <summary>
    /// Rotates both the orientation and the offset from point by the same angle. Example: point at
    /// origin, camera at (0,0,10), axis up, angle PI/2 puts the camera at (10,0,0), still facing
    /// the point.
    /// </summary>
    public void RotateAround(Vector3 point, Vector3 axis, float angle)
    {
        var old_transform = Transform;
        var rotation_basis = old_transform.Basis.Rotated(axis.Normalized(), angle);
        var new_position = point + (old_transform.Origin - point).Rotated(axis.Normalized(), angle);
        Transform = new Transform3D(rotation_basis, new_position);
    }

    /// <summary>
    /// Moves forward along -Basis.Z and shrinks Size, so both projections zoom in. With factor 1
    /// and scale 5, Size drops by 0.75 and the camera moves 5 units.
    /// </summary>
    public void ZoomIn(float zoom_factor = ZOOM_FACTOR)
    {
        var local_scale = Math.Abs(this.Position.DistanceTo(m_center.Position) * DISTANCE_SCALE) + 1;
        Size -= zoom_factor * PERSP_TO_ORTHO_RATIO * local_scale;
        Position -= zoom_factor * Basis.Z * local_scale;
    }

    public void ZoomOut(float zoom_factor = ZOOM_FACTOR)
    {
        var local_scale = Math.Abs(this.Position.DistanceTo(m_center.Position) * DISTANCE_SCALE) + 1;
        Size += zoom_factor * PERSP_TO_ORTHO_RATIO * local_scale;
        Position += zoom_factor * Basis.Z * local_scale;
    }

    public void FocusOnPoint(Vector3 focus_point, float scale=1.0f) {
        // Places the camera scale units behind the point along its current back axis, keeping the
        // current orientation.
        var new_position = focus_point + Basis.Z * scale;
        // The flag is true, so focusing always switches to perspective.
        LoadCameraFromSettings(new CameraSettings(new_position, new Quaternion(Basis), true));
    }

    public void ZoomToFit()
    {
        var grid_size = m_grid.GetSize();
        // Largest extent of the grid; e.g. size (4,2,3) gives 4, so the camera ends 60 units from
        // the center.
        var max_dist = grid_size[(int)grid_size.MaxAxisIndex()];
        FocusOnPoint(m_center.GlobalPosition, max_dist * DEFAULT_ORTHOGRAPHIC_ZOOM);
    }

    public void TogglePerspective()
    {
        if (Projection == ProjectionType.Orthogonal) 
            { Projection = ProjectionType.Perspective; } 
        else { Projection = ProjectionType.Orthogonal; }
    }
    
    public void SetPerspective(bool perspective)
    {
        if (perspective) { Projection = ProjectionType.Perspective; }
        else { Projection = ProjectionType.Orthogonal; }
    }

    public void LoadCameraFromSettings(CameraSettings settings)
    {
        // Stops any running animation first, so two tweens cannot set the transform at once.
        m_camera_tween?.Kill();
        // Parallel mode runs the position and rotation tweens together over the same duration.
        m_camera_tween = CreateTween().SetParallel(true);

        m_camera_tween.TweenMethod( // Change position
            Callable.From(new Action<Vector3>((Vector3 new_position)=> { SetPosition(new_position); })),
            GlobalPosition, settings.m_position, SMOOTHING_DURATION
        );
        m_camera_tween.TweenMethod( // Change Rotation
            Callable.From(new Action<Basis>((Basis new_basis) => { SetBasis(new_basis); })),
            Basis, new Basis(settings.m_rotation.Normalized()), SMOOTHING_DURATION
        );
        // Projection and Size change at once, not over the tween; Size is taken from the target
        // position, not the current one.
        SetPerspective(settings.m_perspective);
        Size = (settings.m_position.DistanceTo(m_center.GlobalPosition) / DISTANCE_TO_SIZE_RATIO);
    }

    /// <summary>
    /// Wrapped in a method so the tween callable has a setter to call each step.
    /// </summary>
    public void SetBasis(Basis new_basis) {
        Basis = new_basis;
    }

    public void SetPosition(Vector3 new_position) {
        Position = new_position;
    }

    /// <summary>
    /// Keeps the direction and sets the length to scale; Godot's Normalized returns a zero vector
    /// for zero input, so the result stays zero.
    /// </summary>
    public static Vector3 RescaleVector(Vector3 vec, float scale)
    {
        return vec.Normalized() * scale;
    }

    public void UpdateDefaultView(int new_default_index) {
        // Only records the index; the camera moves on the next SetPositionToDefault, and the value
        // is written by SaveViewerConfig.
        m_default_position_index = new_default_index;
    }

    public void ResetCameraSettingToDefault(int index) {
        // Builds a new object from the preset's fields, so later edits to the slot do not reach
        // the preset.
        m_camera_settings[index] = new CameraSettings(
            DEFAULT_CAMERA_SETTINGS[index].m_position, 
            DEFAULT_CAMERA_SETTINGS[index].m_rotation, 
            DEFAULT_CAMERA_SETTINGS[index].m_perspective);
        EmitSignal(SignalName.m_updated_settings_signal, index, m_camera_settings[index].m_perspective);
    }
}
