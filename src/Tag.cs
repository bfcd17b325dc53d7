using Godot;

public partial class Tag : Device
{
    /// <summary>
    /// Emits the trail of smaller circles behind the tag; its lifetime, width curve and color are
    /// all set from this class.
    /// </summary>
    private TrailRenderer m_trail; // And object used to make trails of smaller circles follow the tag's path.
    private Timer m_timeout_timer; // Timer that holds how long until tag is removed after it has become inactive
    /// <summary>
    /// Smoothing window that starts at 100 samples and is resized in SmoothPosition whenever the
    /// smoothing setting differs from its current size.
    /// </summary>
    private MovingAverageVector m_moving_position_average = new MovingAverageVector(100);
    private CdpDataCoordinates m_average_position = new CdpDataCoordinates();
    private const float BASE_TRAIL_WIDTH = 0.16f; // The base width of the tag trail before scaling.

    /// <summary>
    /// Both stay at -1 until the first position update arrives, so stats read before any data show
    /// -1.
    /// </summary>
    private int m_current_anchor_count = -1;
    private int m_current_quality = -1;

    public override void _Ready()
    {
        // Set default color
        m_default_color = Colors.TAG_ACTIVE; 

        // Create the trail
        m_trail = GetNode<TrailRenderer>("Trail"); // Point to the node handling the trailing path to not have to do it each time tag moves

        // Set mesh to the instance created from the parent's script
        m_mesh = GetNode<MeshInstance3D>("MeshInstance3D");

        // Add highlight to the tag
        m_highlight_shader = (ShaderMaterial)GD.Load<ShaderMaterial>("res://Assets/highlight.material").Duplicate(false);
        // The material is duplicated so each tag can change its own highlight without affecting
        // the other tags.
        m_mesh.MaterialOverlay = m_highlight_shader;

        // Get access to devices class that contains the mutex, settings, and original spawn location
        m_devices = GetNode<DeviceManager>("../../../DeviceManager");
        m_devices.Connect(DeviceManager.SignalName.m_update_tag_label_visibility_signal, Callable.From<bool>(UpdateDeviceLabelVisibility));

        // For writing messages to a text box
        m_message_window = GetNode<MessageWindow>("../../../../UserInterface/MessageWindow");

        // Get handle to Main for the Im() function
        m_main = GetNode<Main>("../../../../../Main");
        // Must run before anything below reads m_settings, which supplies the inactive time, trail
        // length, scale and label visibility.
        m_devices.LoadCachedDeviceSettings(this);

        // Get the inactive timer
        m_inactive_time = m_settings.m_tag_time_until_gray;

        // Start inactive timer
        m_inactive_timer = GetNode<Timer>("Inactive");
        // Starts counting toward gray as soon as the tag spawns, even before its first position
        // update.
        m_inactive_timer.Start(m_inactive_time);

        // Get the inactive remove timer
        m_timeout_timer = GetNode<Timer>("Timeout");

        //Label and color changing
        m_label = GetNode<DeviceLabel>("Label");
        m_label.SetScale(m_devices.m_serial_number_size_scale);

        // Connect the signal for when the Area3D is clicked
        m_mesh.GetNode<Area3D>("Area3D").Connect("input_event", new Callable(this, "OnClick"));

        // Configure how the trail will affect the screen
        m_trail.Lifetime = m_settings.m_tag_trail_length; // Set the lifetime of the path. source: https://godotengine.org/qa/72010/godot-tutorial-trail-how-painting-trail
        // The trail adds a new point only after the tag moves at least 0.1 units, so small jitter
        // does not add points.
        m_trail.MinVertexDistance = 0.1f; // How far must the tag move before adding another part to the path
        m_trail.LineAlignment = LineRenderer.Alignment.View; // Keep the trail always facing forward
        m_trail.TextureSamplingMode = LineRenderer.TextureMode.PerSegment; // Add texture such as transparency

        // Configure trail lager to shrink from the tag instead of constant width
        m_trail.Curve = new Curve();
        // Applies the width before the first frame so the trail starts at the configured tag
        // scale.
        UpdateTrailScale(m_settings.m_tag_scale);

        // Set the color of the trail
        StandardMaterial3D new_material = new StandardMaterial3D();
        // The trail gets its own material so SetColor can recolor it later. This must exist before
        // SetColor below, which skips the trail while the material is null.
        new_material.Set("albedo_color", m_current_color);
        m_trail.material = new_material;

        SetColor(m_default_color, Colors.DEFAULT_PRIORITY); // Set the location's color

        // Set the default device serial number visibility state
        SetDefaultLabelVisiblityBasedOnSettings();
    }

    /**
     * \brief Changes the devices color based on the new specified color. This also updates the trail
     *          located behind the device.
     * 
     * \param Godot::Color The color which the device will change itself to.
     * \return void
     */
    public override void SetColor(Color color, int color_priority)
    {
        base.SetColor(color, color_priority);

        // Ensure trail already created (errors otherwise)
        if (m_trail != null && m_trail.material != null)
        {
            // Uses m_current_color, which base.SetColor has just updated, rather than the color
            // argument.
            m_trail.material.Set("albedo_color", m_current_color);
        }
    }

    /**
     * \brief Changes the devices trailing particles to last the specified amount of seconds, and update
     *          tag setting configuration.
     * 
     * \param new_lifetime The new amount of seconds the trail for the tag will stay on the screen.
     * \return void
     */
    public void UpdateTrailLength(float new_lifetime)
    {
        // A lifetime of zero or less turns the trail off and keeps the old Lifetime, so a later
        // positive value turns it back on.
        if (new_lifetime <= 0)
        {
            m_trail.Emitting = false;
            return;
        }

        m_trail.Emitting = true;
        m_trail.Lifetime = new_lifetime;
    }

    /**
     * \brief Changes the size of the tag trail
     * 
     * \param The new scale to use for the tag trail
     * \returns void
     */
    private void UpdateTrailScale(float new_scale)
    {
        // Configure trail lager to shrink from the tag instead of constant width
        m_trail.Curve.ClearPoints();
        // At the tag the trail is 0.16 times the scale wide, for example 0.32 at scale 2, and it
        // narrows to nothing at its end.
        m_trail.Curve.AddPoint(new Vector2(0.0f, BASE_TRAIL_WIDTH * new_scale));
        m_trail.Curve.AddPoint(new Vector2(1.0f, 0.0f));
    }

    /**
     * \brief Helper function to update a device's current position with a point smoothing calculation.
     *      Done to remove a jumpy position changes resulting from bad data. 
     *      Data frames from a picket often have some minor variance even if the device is stationary.
     *      Use this function to average a number of frames and use the average to set the new position, instead of
     *      instantly updating to the newest location.
     * 
     * \param The x position of the device position.
     * \param The y position of the device position.
     * \param The z position of the device position.
     * \param The number of data points to average
     * \returns void
     */
    private void SmoothPosition(float pos_x, float pos_y, float pos_z, double smoothing_factor)
    {
        // Changing the smoothing setting resizes the window. (int) drops any fractional part of
        // the factor.
        if (smoothing_factor != m_moving_position_average.GetAverageSize())
        {
            m_moving_position_average.ResetSize((int)smoothing_factor);
        }

        Godot.Vector3 temp_pos = new Godot.Vector3(pos_x, pos_y, pos_z);
        m_moving_position_average.AddData(temp_pos);

        // The position shown is the mean of the buffered samples, not the newest reading. It lags
        // behind real movement until the window refills.
        Godot.Vector3 new_pos = m_moving_position_average.GetAverage();
        m_average_position.mX = new_pos.X;
        m_average_position.mY = new_pos.Y;
        m_average_position.mZ = new_pos.Z;
    }

    /**
     * \brief Changes the devices current position with the given position and also saves all position data relevant to
     *      the tag such as its original spawn location, previous location, new location, and the total distance traveled.
     *          Also reset's the tag's timer.
     *
     * \param pos_x The x location for the tag's new position.
     * \param pos_y The y location for the tag's new position.
     * \param pos_z The z location for the tag's new position.
     * \param quality The quality value of the position data (from 0 to 65535).
     * \param anchors_used The number of anchors used to figure out the position data.
     * \return voids
     */
    public void UpdatePosition(float pos_x, float pos_y, float pos_z, ushort quality, byte anchors_used)
    {
        // Only update the tag position if the position quality is greater than the set value
        if (quality >= m_settings.m_quality_filter)
        {
            // Point smoothing for jittering
            SmoothPosition(pos_x, pos_y, pos_z, m_settings.m_tag_smoothing);

            // Only update the device's position when the timer is not paused (so do not update when paused)
            // (Ignore the inactive updating the location)
            m_position_stats.UpdateData(m_average_position.mX, m_average_position.mY, m_average_position.mZ, true, true);
            // Only readings that pass the quality filter move the tag.
            Position = m_average_position.ConvertToVector3(); // Set the new position of the Tag
        }
        else
        {
            // A rejected reading still counts in the stats, flagged false, but the stored average
            // from the last accepted reading is reused. The smoothing buffer and the position do
            // not change.
            m_position_stats.UpdateData(m_average_position.mX, m_average_position.mY, m_average_position.mZ, false, true);
        }

        // Recorded even when the reading was filtered out, so the stats show the latest quality
        // and anchor count, not those of the shown position.
        m_current_quality = quality;
        m_current_anchor_count = anchors_used;
    }

    /**
     * \brief Changes the amount of time until a tag is shown as gray on the screen.
     * 
     * \param new_time The new amount of time for until the tag becomes inactive.
     * \return void
     */
    public void UpdateTimeUntilGray(int new_time)
    {
        m_inactive_time = new_time;

        // Stops any pending removal so a tag that was already inactive is not freed after the
        // timers restart.
        m_timeout_timer.Stop();
        RestartTimer();
    }

    /**
     * \brief Changes the amount of time until a tag is removed from the list of devices being shown on the
     *          screen after becoming inactive as been removed.
     * 
     * \return void
     */
    public void UpdateTimeUntilRemove()
    {
        m_timeout_timer.Stop();
        RestartTimer();
    }

    /**
     * \brief Pauses the device from serial solrizo data.
     * 
     * \return void
     */
    public override void SetPaused()
    {
        // The removal countdown freezes while paused, so a paused tag is not removed.
        m_timeout_timer.Paused = true; // Stop timeout timer from incrementing
        m_trail.SetProcess(false); // Stop the movement of the trail

        // True parent handles checking if currently inactive or not
        base.SetPaused();
    }

    /**
     * \brief Resumes the device to being ready to take in solrizo serial data.
     * 
     * \return void
     */
    public override void SetResumed()
    {
        m_timeout_timer.Paused = false; // Resume the timeout timer
        m_trail.SetProcess(true); // Resume the trail

        // True parent handles checking if currently inactive or not
        base.SetResumed();
    }

    /**
     * \brief Restarts the timer tracking how long until the device is marked as inactive (gray color when shown).
     * 
     * \return void
     */
    public override void RestartTimer()
    {
        // The base restarts the inactive countdown. A tag that was gray returns to the active
        // color.
        base.RestartTimer();

        // If tag resumed, also set color to what it was before inactive if its default color indicates inactive
        if (m_default_color == Colors.INACTIVE)
        {
            SetColor(Colors.TAG_ACTIVE, Colors.DEFAULT_PRIORITY); 
        }
    }

    /**
     * \brief Called when the Timer instance managing the activity monitoring reached zero.
     *          Marks the tag as now inactive, and starts the timer for the tag being removed after
     *          sometime as elapsed.
     * 
     * \return void
     */
    protected override void Inactive()
    {
        base.Inactive();

        // Start the timeout timer for the tag getting removed from the list of active tags
        m_timeout_timer.Start(m_settings.m_tag_time_until_remove);
    }

    /**
     * \brief Called when the Timer instance managing the how long until the inactive device is removed from the screen has
     *          reached zero. Marks the device as removed and runs the code equivalent of QueueFree().
     * 
     * \return void
     */
    private void Timeout()
    {
        // If the device is not paused, actually remove it
        if (m_inactive_timer.IsStopped())
        {
            // Ensure mutex enabled or else might be error casued from accessing guid to spawn new tag from this thread
            m_devices.m_device_mutex.Lock();

            // Remove the device from the list of devices
            m_devices.RemoveDevice(m_serial_number);
            // Unlocks before QueueFree so the lock is released even though the node itself is
            // freed later.
            m_devices.m_device_mutex.Unlock();

            QueueFree(); // Remove the node from the 3D tree after being removed from the devices list
        }
    }

    /**
     * \brief Sets the visibility state of the tag's device serial number based on the current settings.
     * 
     * \return void
     */
    private void SetDefaultLabelVisiblityBasedOnSettings()
    {
        switch (m_settings.m_show_serial_numbers)
        {
            case DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ALL:
            case DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ONLY_TAGS:
                ShowDeviceLabel();
                break;
            case DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ONLY_ANCHORS:
                HideDeviceLabel();
                break;
            case DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.HIDE_ALL:
                HideDeviceLabel();
                break;
        }
    }

    /**
     * \brief Helper function to fetch position stats and relevant information about an tag.
     * 
     * \param packet_count The number of position updates received for this tag
     * \param avg The average position obtained from all the position updates
     * \param std_dev The standard devation of the position data obtained from all the position updates
     * \param total_dev The distance between the first position update and the current position update
     *          of the tag. 
     * \param quality The quality of the most recent position update
     * \param num_anchors The number of anchors used to determine the most recent position update
     * \returns void
     */
    public override void GetPositionStats(out int packet_count, out Vector3 avg, out Vector3 std_dev, out Vector3 total_dev, out int quality, out int num_anchors, out DeviceInfoPopup.SYNC_STATE synchronization, out DeviceInfoPopup.CONNECTIVITY_STATE connectivity)
    {
        base.GetPositionStats(out packet_count, out avg, out std_dev, out total_dev, out quality, out num_anchors, out synchronization, out connectivity);
        // Replaces the base values with the latest quality and anchor count from UpdatePosition.
        quality = m_current_quality;
        num_anchors = m_current_anchor_count;
    }

    /*
     * Called every process
     */
    public override void _Process(double delta)
    {
        base._Process(delta);

        // Scale the tag, device label, and tag's trail
        if (m_devices.m_global_settings.m_auto_scale_devices)
        {
            // Need to get the scale of the tag's mesh here since if auto scaling is on,
            // it is updated in the base class and may differ from the tag setting in the devices manager settings.
            UpdateTrailScale(m_mesh.Scale.X);
        }
        else
        {
            // Scale the mesh here since if auto scaling is off, is is not set in the base class.
            m_mesh.Scale = new Vector3( m_settings.m_tag_scale,  m_settings.m_tag_scale,  m_settings.m_tag_scale);
            // Reapplied every frame so that changes to the tag scale setting show up immediately.
            UpdateTrailScale(m_settings.m_tag_scale);
        }        
    }
}
