using System;
using Godot;

public partial class BoundaryGrid : Node3D
{
	public int[] m_bounds = new int[] { -4, 4, -4, 4, -4, 4 };
	public int[] m_custom_bounds = new int[] { -5, 5, -5, 5, -5, 5 };
	private readonly int[] DEFAULT_BOUNDS = new int[] { -4, 4, -4, 4, -4, 4 };
	private readonly float[] DEFAULT_LIMITS = new[] { -1000f, 1000f, -1000f, 1000f, -1000f, 1000f };
	private float[] m_position_limits = new[] { -1000f, 1000f, -1000f, 1000f, -1000f, 1000f };
	public bool[] m_custom_visibilities = new[] { true, true, true, true, true, true };

	public Mutex m_bounds_mutex = new Mutex();

	// Maximum and Minimum Bounds
	const int DEFAULT_MAX_BOUND_VALUE = 4;
	const int DEFAULT_MIN_BOUND_VALUE = -4;
	const int DEFAULT_MAX_CUSTOM_BOUND_VALUE = 5;
	const int DEFAULT_MIN_CUSTOM_BOUND_VALUE = -5;
	const float DEFAULT_MAX_POSITION_VALUE = 1000;
	const float DEFAULT_MIN_POSITION_VALUE = -1000;

	private const int SECONDS_UNTIL_SHRINK = 10;
	private const int SECONDS_UNTIL_SEQUENTIAL_SHRINK = 2;
	private const int BOUND_SHRINK_STEP = 5;

	// Pad wall by this amount
	private int PADDING = 1;

	private DeviceManager m_devices;
	private PausePlay m_pause_play;
	private MessageWindow m_message_window;
	private Wall[] m_walls;
	private VisibleOnScreenNotifier3D m_center;
	private RotationPivot m_rotation_pivot;
	private float POSITION_LIMIT_SPAM_INTERVAL = 10f;

	private bool m_is_manual_sizing = false;
	private bool m_is_manual_visiblity = false;

	private ConfigLoader m_config_loader;

	private Timer m_shrink_timer;
	private SpamLimiter m_position_limit_spam_limiter;

	public override void _Ready()
	{
		m_walls = GetNode<Walls>("Walls").m_walls;
		m_center = GetNode<VisibleOnScreenNotifier3D>("Center");
		m_rotation_pivot = GetNode<RotationPivot>("../RotationPivot");
		m_devices = GetNode<DeviceManager>("../DeviceManager");
		m_pause_play = GetNode<PausePlay>("../../PausePlay");
		m_config_loader = GetNode<ConfigLoader>("../../ConfigLoader");
		m_message_window = GetNode<MessageWindow>("../../UserInterface/MessageWindow");

		// Subscribe to Viewer Config Menu
		m_config_loader.ViewerConfigSubscribe(Save, Load);

		// Boundary Shrink Timer
		m_shrink_timer = new Timer();
		m_shrink_timer.OneShot = true;
		AddChild(m_shrink_timer);
		m_shrink_timer.Start(SECONDS_UNTIL_SHRINK);
		// The timer is one-shot, so each run of ShrinkBoundsByStep re-arms it. While paused or
		// manually sized the callback returns without re-arming, and only RestartShrinkTimer or
		// SetOverrideAutoSizing(false) restarts it.
		m_shrink_timer.Timeout += () =>
		{
			if (m_pause_play.IsPaused() || m_is_manual_sizing)
				return;
			ShrinkBoundsByStep(BOUND_SHRINK_STEP);
		};

		// Position Limit Spam Limiter
		m_position_limit_spam_limiter = new SpamLimiter();
		m_position_limit_spam_limiter.m_spam_interval = POSITION_LIMIT_SPAM_INTERVAL;
		Resize();
	}

	// Function to set Boundary Bounds with the device positions
	void ShrinkBoundsByStep(int step)
	{
		// Current Bounds
		int[] temp_bounds = new int[DEFAULT_BOUNDS.Length];
		DEFAULT_BOUNDS.CopyTo(temp_bounds, 0);

		// The device dictionary is read under its own mutex. That lock is released before
		// m_bounds_mutex is taken, so the two locks are never held together here.
		m_devices.m_device_mutex.Lock();

		// Iterate through boundary values
		foreach (Device device in m_devices.m_device_dict.Values)
		{
			// Each pair of slots covers one axis. Slots 0,1 read remapped component 0 (device Z),
			// slots 2,3 read X and 4,5 read Y. So the Optotrak Z axis drives the grid's X bounds.
			for (int i = 0; i < temp_bounds.Length; i += 2)
			{
				// Get Bounds by checking Position
				// Remap Positions from Optotrak Coordinate System to Boundary Grid
				Vector3 device_position = new Vector3(device.Position.Z, device.Position.X, device.Position.Y);

				// Set Minimum by using Floor
				temp_bounds[i] = device_position[i / 2] < temp_bounds[i] ?
					(int)(Math.Floor(device_position[i / 2])) :
					temp_bounds[i];

				// Set Maximum by using Ceiling
				temp_bounds[i + 1] = device_position[i / 2] > temp_bounds[i + 1] ?
					(int)(Math.Ceiling(device_position[i / 2])) :
					temp_bounds[i + 1];
			}
		}

		m_devices.m_device_mutex.Unlock();

		m_bounds_mutex.Lock();

		// Iterate through Boundary Grid bounds
		bool to_start_sequential_timer = false;
		for (int i = 0; i < m_bounds.Length; i++)
		{
			// Check for min/max (0,2,4 mins, 1,3,5 maxes)
			bool is_min = (i % 2 == 0);

			// If there are no devices in the volume (or all devices are inside default bounds)
			if (m_bounds[i] == DEFAULT_BOUNDS[i] ||
			(Math.Abs(m_bounds[i]) - step <= Math.Abs(temp_bounds[i])))
			{
				// Set Boundary Grid to default
				// or
				// Snap to furthest object if all device positions are in default bound area
				m_bounds[i] = temp_bounds[i];
				continue;
			}

			// If the next step results in the boundary being smaller than the default bounds
			if (Math.Abs(m_bounds[i]) - step <= Math.Abs(DEFAULT_BOUNDS[1]))
			{
				// Set to default bounds
				m_bounds[i] = is_min ? DEFAULT_MIN_BOUND_VALUE : DEFAULT_MAX_BOUND_VALUE;
				continue;
			}

			// Continue current shrink path
			m_bounds[i] = is_min ? m_bounds[i] + step : m_bounds[i] - step;
			to_start_sequential_timer = true;
		}

		m_bounds_mutex.Unlock();

		// Resize using current bounds
		Resize();

		// Start timer for next shrink
		if (to_start_sequential_timer)
			m_shrink_timer.Start(SECONDS_UNTIL_SEQUENTIAL_SHRINK);
		else
			m_shrink_timer.Start(SECONDS_UNTIL_SHRINK);
	}

	// Function to get the current size of the boundary
	public Vector3 GetSize()
	{
		// Calculate distance required to cover boundary grid minus
		// the padding length.
		/// The division by two is required, as the GridMap occupies two spaces
		float x_size = (m_bounds[1] + PADDING - (m_bounds[0] - PADDING)) / 2.0f;
		float y_size = (m_bounds[3] + PADDING - (m_bounds[2] - PADDING)) / 2.0f;
		float z_size = (m_bounds[5] + PADDING - (m_bounds[4] - PADDING)) / 2.0f;

		return new Vector3(x_size, y_size, z_size);
	}

	// Function to resize the wall to the specified dimensions
	public void Resize()
	{
		// The lock covers the wall and center updates as well, so they see one consistent set of
		// bounds. UpdateWallPositions and UpdateCenter must not lock it again.
		m_bounds_mutex.Lock();

		// Calculate distance required to cover boundary grid minus
		// the padding length.
		/// The division by two is required, as the GridMap occupies two spaces
		float x_size = (m_bounds[1] + PADDING - (m_bounds[0] - PADDING)) / 2.0f;
		float y_size = (m_bounds[3] + PADDING - (m_bounds[2] - PADDING)) / 2.0f;
		float z_size = (m_bounds[5] + PADDING - (m_bounds[4] - PADDING)) / 2.0f;
		ResizeWalls(x_size, y_size, z_size);

		UpdateWallPositions();

		UpdateCenter();
		m_bounds_mutex.Unlock();
	}

	// Function to update wall positions
	private void UpdateWallPositions()
	{
		// Move walls to corners using midpoint & dimensions
		int max_x = m_bounds[1];
		int max_y = m_bounds[3];
		int max_z = m_bounds[5];
		int min_x = m_bounds[0];
		int min_y = m_bounds[2];
		int min_z = m_bounds[4];

		// Calculate Midpoints
		float x_midpoint = GetMidpoint(max_x, min_x);
		float y_midpoint = GetMidpoint(max_y, min_y);
		float z_midpoint = GetMidpoint(max_z, min_z);

		// Update Each Wall Position
		m_walls[(int)WALLS.TOP].GlobalPosition = new Vector3(y_midpoint, max_z + PADDING, x_midpoint);
		m_walls[(int)WALLS.BOTTOM].GlobalPosition = new Vector3(y_midpoint, min_z - PADDING, x_midpoint);
		m_walls[(int)WALLS.EAST].GlobalPosition = new Vector3(y_midpoint, z_midpoint, max_x + PADDING);
		m_walls[(int)WALLS.WEST].GlobalPosition = new Vector3(y_midpoint, z_midpoint, min_x - PADDING);
		m_walls[(int)WALLS.NORTH].GlobalPosition = new Vector3(max_y + PADDING, z_midpoint, x_midpoint);
		m_walls[(int)WALLS.SOUTH].GlobalPosition = new Vector3(min_y - PADDING, z_midpoint, x_midpoint);
	}

	// Function to update the center
	private void UpdateCenter()
	{
		// This uses the same axis swap as UpdateWallPositions. Holding the "Shift" action leaves
		// the rotation pivot where it is, so a resize does not pull the camera pivot.
		m_center.GlobalPosition = new Vector3(GetMidpoint(m_bounds[3], m_bounds[2]),
			GetMidpoint(m_bounds[5], m_bounds[4]), GetMidpoint(m_bounds[1], m_bounds[0]));
		if (!Input.IsActionPressed("Shift"))
			m_rotation_pivot.SetPosition(m_center.GlobalPosition);
	}

	// Function to resize the walls
	private void ResizeWalls(float x_size, float y_size, float z_size)
	{
		m_walls[(int)WALLS.TOP].Scale = new Vector3(y_size, 1, x_size);
		m_walls[(int)WALLS.BOTTOM].Scale = new Vector3(y_size, 1, x_size);
		m_walls[(int)WALLS.SOUTH].Scale = new Vector3(x_size, 1, z_size);
		m_walls[(int)WALLS.NORTH].Scale = new Vector3(x_size, 1, z_size);
		m_walls[(int)WALLS.EAST].Scale = new Vector3(y_size, 1, z_size);
		m_walls[(int)WALLS.WEST].Scale = new Vector3(y_size, 1, z_size);
	}

	// Function to set the size of a wall
	public void SetWallSize(BOUNDS bound, int new_position)
	{
		m_bounds_mutex.Lock();
		// Writing here also updates m_custom_bounds, so a manual edit survives a later switch back
		// to manual sizing. Index order must follow BOUNDS.
		m_bounds[(int)bound] = new_position;
		m_bounds_mutex.Unlock();

		m_custom_bounds[(int)bound] = new_position;

		Resize();
	}

	// Function to set a position limit
	public void SetPositionLimit(BOUNDS bound, float new_limit)
	{
		m_position_limits[(int)bound] = new_limit;
	}

	// Function to assert a new limit is valid
	public bool IsValidPositionLimit(BOUNDS bound, float new_position)
	{
		// Check face and face limits for conflicts
		// For Mins, check if valid position is smaller than Max limit (which is conveniently one above it)
		// For Maxes, check if valid position is larger than Min limit (which is conveniently one below it)
		switch (bound)
		{
			// Each min is compared with the max stored one slot above it, and each max with the
			// min one slot below. This relies on BOUNDS listing each axis as MIN then MAX.
			case (BOUNDS.MIN_X):
				return new_position < m_position_limits[1];
			case (BOUNDS.MIN_Y):
				return new_position < m_position_limits[3];
			case (BOUNDS.MIN_Z):
				return new_position < m_position_limits[5];
			case (BOUNDS.MAX_X):
				return new_position > m_position_limits[0];
			case (BOUNDS.MAX_Y):
				return new_position > m_position_limits[2];
			case (BOUNDS.MAX_Z):
				return new_position > m_position_limits[4];
			default:
				return false;

		}
	}

	// Function to assert size is valid
	public bool IsValidWallPosition(BOUNDS bound, float new_position)
	{
		bool is_valid_position = false;

		m_bounds_mutex.Lock();

		// Check face and face limits for conflicts
		// For Mins, check if valid position is smaller than Max (which is conveniently one above it)
		// For Maxes, check if valid position is larger than Min (which is conveniently one below it)
		switch (bound)
		{
			case (BOUNDS.MIN_X):
				is_valid_position = new_position < m_bounds[1];
				break;
			case (BOUNDS.MIN_Y):
				is_valid_position = new_position < m_bounds[3];
				break;
			case (BOUNDS.MIN_Z):
				is_valid_position = new_position < m_bounds[5];
				break;
			case (BOUNDS.MAX_X):
				is_valid_position = new_position > m_bounds[0];
				break;
			case (BOUNDS.MAX_Y):
				is_valid_position = new_position > m_bounds[2];
				break;
			case (BOUNDS.MAX_Z):
				is_valid_position = new_position > m_bounds[4];
				break;
		}
		m_bounds_mutex.Unlock();

		return is_valid_position;
	}

	// Function to set boundary overriding to manually set size or static size
	public void SetOverrideAutoSizing(bool to_manually_size)
	{
		m_is_manual_sizing = to_manually_size;

		// Lose the padding when manually overriding the walls size
		PADDING = to_manually_size ? 0 : 1;

		if (!m_is_manual_sizing)
		{
			m_bounds_mutex.Lock();
			// Returning to auto sizing discards the grown bounds, and the box regrows from the
			// defaults as positions arrive.
			DEFAULT_BOUNDS.CopyTo(m_bounds, 0);
			m_bounds_mutex.Unlock();
			Resize();
			m_shrink_timer.Start(SECONDS_UNTIL_SHRINK);
		}
		else
		{
			m_bounds_mutex.Lock();
			m_custom_bounds.CopyTo(m_bounds, 0);
			m_bounds_mutex.Unlock();
			m_shrink_timer.Stop();
			Resize();
		}
	}

	// Function to set boundary overriding to show certain grid walls
	public void SetOverrideVisibility(bool is_manual_visiblity)
	{
		m_is_manual_visiblity = is_manual_visiblity;

		if (!is_manual_visiblity)
		{
			foreach (Wall wall in m_walls)
			{
				wall.Visible = true;
			}
		}
		else
		{
			for (int i = 0; i < m_walls.Length; i++)
			{
				m_walls[i].Visible = m_custom_visibilities[i];
			}
		}
	}

	// Function for Getting Midpoint Value
	private float GetMidpoint(float max, float min)
	{
		// Padding cancels out for a symmetric pad. For example, max 6 and min -4 give (7 + (-5)) /
		// 2 = 1. The midpoint is returned as a float because integer bounds can have a .5 middle.
		return (max + PADDING + (min - PADDING)) / 2.0f;
	}

	// Function for Getting Wall Rids
	public Rid[] GetWallRids()
	{
		// The array is sized by the last WALLS value (TOP = 5), so it holds all six walls indexed
		// by WALLS.
		Rid[] rid = new Rid[(int)WALLS.TOP + 1];

		rid[(int)WALLS.BOTTOM] = m_walls[(int)WALLS.BOTTOM].GetRid();
		rid[(int)WALLS.TOP] = m_walls[(int)WALLS.TOP].GetRid();
		rid[(int)WALLS.NORTH] = m_walls[(int)WALLS.NORTH].GetRid();
		rid[(int)WALLS.SOUTH] = m_walls[(int)WALLS.SOUTH].GetRid();
		rid[(int)WALLS.EAST] = m_walls[(int)WALLS.EAST].GetRid();
		rid[(int)WALLS.WEST] = m_walls[(int)WALLS.WEST].GetRid();

		return rid;
	}

	// Function for Enlarging Boundary to fit position values
	public bool CheckBound(int val, BOUNDS bound, bool min)
	{
		bool change = false;

		m_bounds_mutex.Lock();

		if (min)
		{
			// A bound can only grow here; shrinking is left entirely to ShrinkBoundsByStep.
			if (val < m_bounds[(int)bound])
			{
				m_bounds[(int)bound] = val;
				change = true;
			}
		}
		else
		{
			if (val > m_bounds[(int)bound])
			{
				m_bounds[(int)bound] = val;
				change = true;
			}
		}

		m_bounds_mutex.Unlock();

		return change;
	}

	// Function to set boundary lines to be outer bound of spectral graph
	public void CheckBounds(Vector3 point)
	{

		// Cancel if Manually Setting Size
		if (m_is_manual_sizing)
			return;

		bool change = false;
		// Incoming point X feeds grid Y, Y feeds grid Z and Z feeds grid X. Ceiling and Floor
		// round outward, so a point at 4.1 pushes MAX to 5.
		change = CheckBound((int)Math.Ceiling(point.X), BOUNDS.MAX_Y, false) || change;
		change = CheckBound((int)Math.Floor(point.X), BOUNDS.MIN_Y, true) || change;

		change = CheckBound((int)Math.Ceiling(point.Y), BOUNDS.MAX_Z, false) || change;
		change = CheckBound((int)Math.Floor(point.Y), BOUNDS.MIN_Z, true) || change;

		change = CheckBound((int)Math.Ceiling(point.Z), BOUNDS.MAX_X, false) || change;
		change = CheckBound((int)Math.Floor(point.Z), BOUNDS.MIN_X, true) || change;

		if (change)
		{
			// Resize and the timer restart touch scene nodes, so they are deferred to the main
			// thread. Callers may reach this from another thread.
			CallDeferred(MethodName.Resize);
			CallDeferred(MethodName.RestartShrinkTimer);
		}
	}

	// Function for Asserting All Limits Are Met
	private bool CheckLimit(float val, BOUNDS bound, bool min)
	{
		// Check for disabled limit
		if (m_position_limits[(int)bound] == 0)
			return false;

		if (min)
		{
			if (val < m_position_limits[(int)bound])
			{
				return true;
			}
		}
		else
		{
			if (val > m_position_limits[(int)bound])
			{
				return true;
			}
		}

		return false;
	}

	// Function for Checking If Device At A Point Is Out of Position Limits
	public bool OutsidePositionLimit(uint serial, Vector3 point)
	{
		bool is_outside = false;

		// Every check runs even after one fails. The message prints the position in grid order (Z,
		// X, Y), and PrintLimited rate-limits it at POSITION_LIMIT_SPAM_INTERVAL.
		is_outside = CheckLimit(point.X, BOUNDS.MAX_Y, false) || is_outside;
		is_outside = CheckLimit(point.X, BOUNDS.MIN_Y, true) || is_outside;

		is_outside = CheckLimit(point.Y, BOUNDS.MAX_Z, false) || is_outside;
		is_outside = CheckLimit(point.Y, BOUNDS.MIN_Z, true) || is_outside;

		is_outside = CheckLimit(point.Z, BOUNDS.MAX_X, false) || is_outside;
		is_outside = CheckLimit(point.Z, BOUNDS.MIN_X, true) || is_outside;

		if (is_outside)
			m_message_window.PrintLimited($"Device {SerialNumber.ToString(serial)} Position ({point.Z:F3}, {point.X:F3}, {point.Y:F3}) is Outside Limits",
				m_position_limit_spam_limiter, Colors.ERROR_MESSAGE_COLOR);

		return is_outside;
	}

	// Function to restart shrink timer
	public void RestartShrinkTimer()
	{
		m_shrink_timer.Start(SECONDS_UNTIL_SHRINK);
	}

	// Function to return if the visbility is manual
	public bool GetIsManualVisibility()
	{
		return m_is_manual_visiblity;
	}

	// Function to return if the boundary grid is set to manually size
	public bool GetIsManualSizing()
	{
		return m_is_manual_sizing;
	}

	// Function to get the boundary grid bound for the custom sizing
	public float GetCustomBoundSize(BOUNDS bound_direction_to_get)
	{
		return m_custom_bounds[(int)bound_direction_to_get];
	}

	// Function to get the specified override position limit size
	public float GetPositionLimitSize(BOUNDS bound_direction_to_get)
	{
		return m_position_limits[(int)bound_direction_to_get];
	}

	// Function to set the 'visible' state of a specified wall
	public void SetWallVisibility(WALLS wall_direction_to_set, bool to_show)
	{
		m_walls[(int)wall_direction_to_set].Visible = to_show;
		m_custom_visibilities[(int)wall_direction_to_set] = to_show;
	}

	// Function to get the custom visibility values
	public bool GetCustomWallVisibility(WALLS wall_direction_to_get)
	{
		return m_custom_visibilities[(int)wall_direction_to_get];
	}

	// Function to save config
	private string Save()
	{
		m_bounds_mutex.Lock();
		var boundary_grid_settings = new
		{
			is_manual_sizing = m_is_manual_sizing,
			is_manual_visiblity = m_is_manual_visiblity,
			boundary_order = "-X, X, -Y, Y, -Z, Z",
			custom_grid_wall_bounds = m_custom_bounds,
			custom_grid_wall_visiblities = m_custom_visibilities,
			position_limits = m_position_limits
		};
		m_bounds_mutex.Unlock();

		// This returns a bare "key": value fragment, not a whole JSON object. Load expects it to
		// be wrapped under "boundary_grid_settings".
		return "\"boundary_grid_settings\":" + Newtonsoft.Json.JsonConvert.SerializeObject(boundary_grid_settings);
	}

	// Function to load config
	private void Load(string data)
	{
		Newtonsoft.Json.Linq.JObject json_file = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(data);

		// If the root doesn't contain the boundary item, set to defaults
		if (json_file == null || json_file["boundary_grid_settings"] == null)
		{
			DEFAULT_BOUNDS.CopyTo(m_bounds, 0);
			DEFAULT_LIMITS.CopyTo(m_position_limits, 0);
			m_is_manual_visiblity = false;
			for (int i = 0; i < m_walls.Length; i++)
			{
				m_custom_visibilities[i] = true;
				m_walls[i].Visible = true;
			}
			Resize();
			return;
		}

		Newtonsoft.Json.Linq.JToken boundary_grid_settings = json_file["boundary_grid_settings"];

		// Load if overriding size
		m_is_manual_sizing = false;
		if (boundary_grid_settings["is_manual_sizing"] != null)
			SetOverrideAutoSizing((bool)boundary_grid_settings["is_manual_sizing"]);

		// Load if overriding visibility
		m_is_manual_visiblity = false;
		if (boundary_grid_settings["is_manual_visiblity"] != null)
			SetOverrideVisibility((bool)boundary_grid_settings["is_manual_visiblity"]);

		// Load Custom Grid Bounds
		if (boundary_grid_settings["custom_grid_wall_bounds"] != null)
		{
			// Assign Values
			m_custom_bounds = boundary_grid_settings["custom_grid_wall_bounds"].ToObject<int[]>();

			if (m_is_manual_sizing)
			{
				m_bounds_mutex.Lock();
				m_custom_bounds.CopyTo(m_bounds, 0);
				m_bounds_mutex.Unlock();
				Resize();
			}
			else
			{
				m_bounds_mutex.Lock();
				DEFAULT_BOUNDS.CopyTo(m_bounds, 0);
				m_bounds_mutex.Unlock();
				Resize();
			}
		}

		// Load Grid Visibilities
		if (boundary_grid_settings["custom_grid_wall_visiblities"] != null)
		{
			// Assign Values
			m_custom_visibilities = boundary_grid_settings["custom_grid_wall_visiblities"].ToObject<bool[]>();

			// Apply if custom visibility selected
			for (int i = 0; i < m_walls.Length; i++)
			{
				if (m_is_manual_visiblity)
					m_walls[i].Visible = m_custom_visibilities[i];
				else
					m_walls[i].Visible = true;
			}
		}

		// Load Position Limits
		if (boundary_grid_settings["position_limits"] != null)
		{
			// Assign Values
			m_position_limits = boundary_grid_settings["position_limits"].ToObject<float[]>();
		}
	}

	// Boundaries
	public enum BOUNDS
	{
		MIN_X,
		MAX_X,
		MIN_Y,
		MAX_Y,
		MIN_Z,
		MAX_Z
	}

	// Walls
	public enum WALLS
	{
		WEST,
		EAST,
		SOUTH,
		NORTH,
		BOTTOM,
		TOP
	}
}
