using Godot;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using ModelRoot = SharpGLTF.Schema2.ModelRoot;
using MeshPrimitive = SharpGLTF.Schema2.MeshPrimitive;
using Newtonsoft.Json.Linq;
using System.IO;

/// <summary>
/// Handles user preferences, config file loading & saving
/// </summary>
public partial class ConfigLoader : Node
{
    /// <summary>
    /// Returns a fragment such as "name": {...} and not a whole object, because the save methods
    /// wrap all fragments in one pair of braces.
    /// </summary>
    public delegate string SaveFunction();
    /// <summary>
    /// Receives the full JSON text of the file. The viewer config calls it with an empty string to
    /// reset a subscriber to its defaults.
    /// </summary>
    public delegate void LoadFunction(string s);

    /// <summary>
    /// Entries use glob form, so the checks below put "*" in front of Path.GetExtension before
    /// matching. The match is case-sensitive.
    /// </summary>
    public static readonly string[] SUPPORTED_IMAGE_TYPES = ["*.png", "*.jpg", "*.jpeg", "*.svg", "*.webp", "*.hdr", "*.bmp", "*.dds", "*.ktx", "*.exr", "*.tga"];
    public static readonly string[] SUPPORTED_MODEL_TYPES = ["*.gltf", "*.glb"];

    // Root Paths
    private string OS_PREFIX;
    /// <summary>
    /// Folder that holds the executable. The working config folder and the default config.zip are
    /// both resolved against it.
    /// </summary>
    private string EXECUTABLE_DIRECTORY;
    /// <summary>
    /// The system temp folder, where models are written as GLB before they are moved into assets.
    /// </summary>
    private string TMP_DIRECTORY;

    // Directories Within Root Paths
    private string RUNNING_CONFIG_DIRECTORY = "running/";
    /// <summary>
    /// Name of the JSON entry inside the config zip. It is written before zipping and read after
    /// extraction.
    /// </summary>
    private const string CONFIG_JSON_FILENAME = "config.json";

    /// <summary>
    /// Subfolder of the working folder that holds every imported file. ToRunningPath keeps only the
    /// file name, so assets form one flat namespace.
    /// </summary>
    private const string ASSETS_DIRECTORY = "assets/";

    // File Name / Descriptor
    public const string DEFAULT_USER_PREF_FILENAME = "user_preferences.json";
    public const string DEFAULT_VIEWER_CONFIG_FILENAME = "config.zip";
    public const string ASSETS_LABEL = "Assets://";
    /// <summary>
    /// 100,000,000 bytes. IsLargeAsset is true only above this size.
    /// </summary>
    public const int LARGE_ASSET_SIZE_BYTES = 100000000;
    /// <summary>
    /// IsLargeVertexCount is true from 65,537 summed positions upward.
    /// </summary>
    public const int LARGE_VERTEX_COUNT = 65536;

    // Subscribed Functions For Saving / Loading Preferences
    private List<Tuple<SaveFunction, LoadFunction>> m_user_config_subscriptions = new List<Tuple<SaveFunction, LoadFunction>>();
    /// <summary>
    /// Viewer config pairs. List order sets both the order of fragments in the saved JSON and the
    /// order of load calls.
    /// </summary>
    private List<Tuple<SaveFunction, LoadFunction>> m_viewer_config_subscriptions = new List<Tuple<SaveFunction, LoadFunction>>();

    private Navbar m_navbar;
    private MessageWindow m_message_window;
    private DeviceManager m_device_manager;
    private ObjectManager m_object_manager;

    private Dictionary<string, Godot.Resource> m_asset_dict = new Dictionary<string, Godot.Resource>();
    /// <summary>
    /// Collision shapes keyed by whatever path the caller passed to CreateCollisionShape.
    /// </summary>
    private Dictionary<string, Shape3D> m_collision_dict = new Dictionary<string, Shape3D>();

    /// <summary>
    /// Sibling nodes are found by relative paths, so the parent must contain UserInterface and
    /// Environment. The folders must be set before the two loads at the end, which read them.
    /// </summary>
    public override void _Ready()
    {
        m_message_window = GetNode<MessageWindow>("../UserInterface/MessageWindow");
        m_navbar = GetNode<Navbar>("../UserInterface/Navbar");
        m_device_manager = GetNode<DeviceManager>("../Environment/DeviceManager");
        m_object_manager = GetNode<ObjectManager>("../Environment/ObjectManager");

        // Set OS Prefix
        if (OperatingSystem.IsWindows())
        {
            // Each supported OS gets its own per-user base folder, and every one ends with a
            // separator so that plain string concatenation with a file name works.
            string appdata = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            OS_PREFIX = Path.Combine(appdata, @"solrizo-viewer\");
        }
        else if (OperatingSystem.IsLinux())
        {
            string appdata = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
            OS_PREFIX = Path.Combine(appdata, ".local/share/solrizo-viewer/");
        }
        else if (OperatingSystem.IsMacOS())
        {
            string appdata = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
            OS_PREFIX = Path.Combine(appdata, "Library/Application Support/solrizo-viewer/");
        }

        // Set Executable Path & TMP Path (For Model Conversions)
        EXECUTABLE_DIRECTORY = Path.GetDirectoryName(Godot.OS.GetExecutablePath());
        // Must be set before LoadViewerConfig, because ToRunningPath and the zip paths all depend
        // on it.
        TMP_DIRECTORY = Path.GetTempPath();

        // Create OS Path Folder If Not Already Exists
        if (!Directory.Exists(OS_PREFIX))
        {
            // Makes the folder exist before any save writes user_preferences.json into it.
            Directory.CreateDirectory(OS_PREFIX);
        }

        // Load Default USER Preferences
        LoadUserPreferences(DEFAULT_USER_PREF_FILENAME);

        // Load Default ViewerConfig With Default File
        LoadViewerConfig(DEFAULT_VIEWER_CONFIG_FILENAME);
    }

    // Save User Prefences
    public void SaveUserPreferences(string filename = DEFAULT_USER_PREF_FILENAME)
    {
        // Only the bare default name is moved into the per-user folder. Any other value is used
        // exactly as the caller gave it.
        if (filename == DEFAULT_USER_PREF_FILENAME)
        {
            filename = OS_PREFIX + DEFAULT_USER_PREF_FILENAME;
        }

        // Create Preferences .json String
        string json_string = "{";
        // Fragments are joined with commas. For example, "a":{} and "b":1 give {"a":{},"b":1},
        // which becomes {"b":1} once the empty object is removed. A malformed fragment makes
        // JToken.Parse throw, and that throw leaves this method.
        foreach (Tuple<SaveFunction, LoadFunction> subscription in m_user_config_subscriptions)
        {
            (SaveFunction save, LoadFunction load) = subscription;
            if (json_string != "{")
            {
                json_string += ",";
            }
            json_string += save();
        }
        json_string += "}";

        // Remove empty JSON Objects
        JToken viewer_config_json = JToken.Parse(json_string);
        RemoveEmptyObjects(viewer_config_json);
        json_string = viewer_config_json.ToString(Newtonsoft.Json.Formatting.Indented);

        File.WriteAllText(filename, json_string);

        // The check runs on the resolved path, so the short message also appears for any custom
        // path that contains the default name.
        if (filename.Contains(DEFAULT_USER_PREF_FILENAME))
        {
            m_message_window.Print("User Preferences Saved");
        }
        else
        {
            m_message_window.Print("User Preferences Saved To " + filename);
        }
    }

    // Save Viewer Config Options
    public void SaveViewerConfig(string filename = DEFAULT_VIEWER_CONFIG_FILENAME)
    {
        // Create Json String
        string json_string = "{";
        // Builds the combined object the same way as SaveUserPreferences, from the viewer config
        // subscribers.
        foreach (Tuple<SaveFunction, LoadFunction> subscription in m_viewer_config_subscriptions)
        {
            (SaveFunction save, LoadFunction load) = subscription;
            if (json_string != "{")
            {
                json_string += ",";
            }
            json_string += save();
        }
        json_string += "}";

        // Remove empty JSON Objects
        JToken viewer_config_json = JToken.Parse(json_string);
        RemoveEmptyObjects(viewer_config_json);
        json_string = viewer_config_json.ToString(Newtonsoft.Json.Formatting.Indented);

        // Save Directory
        string save_path = (filename == ConfigLoader.DEFAULT_VIEWER_CONFIG_FILENAME) ? Path.Combine(EXECUTABLE_DIRECTORY, filename) : filename;

        // Write config.json To Running Config Directory
        File.WriteAllText(Path.Combine(EXECUTABLE_DIRECTORY, RUNNING_CONFIG_DIRECTORY, ConfigLoader.CONFIG_JSON_FILENAME), json_string);

        // Zip Config Directory
        if (File.Exists(save_path))
        {
            // ZipFile.CreateFromDirectory fails when the destination already exists, so an old
            // archive is removed first.
            File.Delete(save_path);
        }
        // The archive holds the whole working folder, including every asset currently imported.
        ZipFile.CreateFromDirectory(Path.Combine(EXECUTABLE_DIRECTORY, RUNNING_CONFIG_DIRECTORY), save_path);

        // Messages
        if (filename == ConfigLoader.DEFAULT_VIEWER_CONFIG_FILENAME)
        {
            m_message_window.Print("Viewer Config Saved");
        }
        else
        {
            m_message_window.Print("Viewer Config Saved To " + filename);
        }
    }

    /// <summary>
    /// Removes properties whose value is an object with no members, then walks into each remaining
    /// property. Arrays and other non-object tokens are not walked into.
    /// </summary>
    private static void RemoveEmptyObjects(JToken token)
    {
        if (token.Type == JTokenType.Object)
        {
            JObject? obj = (JObject)token;

            // The matches are collected into a list before removal, because removing properties
            // while the enumeration is still running would change the collection under it.
            var emptyObjects = obj.Properties()
                                    .Where(p => p.Value.Type == JTokenType.Object && !p.Value.HasValues)
                                    .ToList();

            foreach (var prop in emptyObjects)
            {
                prop.Remove();
            }

            foreach (var prop in obj.Children<JProperty>().ToList())
            {
                RemoveEmptyObjects(prop.Value);
            }
        }
    }

    // Load User Preferences
    public void LoadUserPreferences(string filename = DEFAULT_USER_PREF_FILENAME)
    {
        // Resolves the file name the same way as SaveUserPreferences, so the two methods read and
        // write the same file.
        if (filename == DEFAULT_USER_PREF_FILENAME)
        {
            filename = OS_PREFIX + DEFAULT_USER_PREF_FILENAME;
        }

        // Read files & Update
        try
        {
            // Every subscriber gets the same full text and picks out its own part of it. An
            // exception from any subscriber also lands in the catch below.
            string preferences_string = System.IO.File.ReadAllText(filename);
            foreach (Tuple<SaveFunction, LoadFunction> subscription in m_user_config_subscriptions)
            {
                (SaveFunction save, LoadFunction load) = subscription;
                // Load Preferences
                load(preferences_string);
            }
            m_message_window.Print("User Preferences Loaded");
        }
        // File Does Not Exist
        catch (Exception e)
        {
            // A missing file only produces a message in the message window. Any other failure,
            // such as bad JSON or an error inside a load callback, opens a modal alert.
            if (e is FileNotFoundException)
            {
                if (filename.Contains(DEFAULT_USER_PREF_FILENAME))
                {
                    m_message_window.Print("Default User Preferences File Not Found", Colors.ERROR_MESSAGE_COLOR);
                }
                else
                {
                    m_message_window.Print("Specified User Preferences File Not Found: " + filename, Colors.ERROR_MESSAGE_COLOR);
                }
            }
            // Unable to Parse JSON
            else
            {
                AcceptDialog alert = new AcceptDialog();
                alert.Size = new Vector2I(200, 100);
                alert.PopupWindow = true;

                alert.Title = "Error";
                alert.InitialPosition = Window.WindowInitialPosition.CenterScreenWithMouseFocus;
                alert.DialogText = "Error Reading User Preferences File:\nEnsure Proper JSON Formatting";
    
                alert.Show();
                // The dialog is made a child of this node so that it joins the scene tree and can
                // be displayed.
                AddChild(alert);
            }
            
        }
    }

    // Load Viewer Config Options
    public void LoadViewerConfig(string filename = DEFAULT_VIEWER_CONFIG_FILENAME)
    {
        // Configure Running Directory
        try
        {
            // Removes the previous working folder entirely, so files from an earlier config cannot
            // mix with the new one.
            if (Directory.Exists(Path.Combine(EXECUTABLE_DIRECTORY, RUNNING_CONFIG_DIRECTORY)))
            {
                Directory.Delete(Path.Combine(EXECUTABLE_DIRECTORY, RUNNING_CONFIG_DIRECTORY), true);
            }
            // The default name is read from beside the executable. For a missing archive this
            // throws FileNotFoundException, which the catch reports as config not found.
            ZipFile.ExtractToDirectory((filename == ConfigLoader.DEFAULT_VIEWER_CONFIG_FILENAME) ? Path.Combine(EXECUTABLE_DIRECTORY, filename) : filename, 
                                        Path.Combine(EXECUTABLE_DIRECTORY, RUNNING_CONFIG_DIRECTORY));

            // Create Assets Directory If Needed
            CreateRunningAssetsDirectory();

            // config.json Directory
            string viewer_config_json = File.ReadAllText(Path.Combine(EXECUTABLE_DIRECTORY, RUNNING_CONFIG_DIRECTORY, CONFIG_JSON_FILENAME));

            // Load All Data
            foreach (Tuple<SaveFunction, LoadFunction> subscription in m_viewer_config_subscriptions)
            {
                (SaveFunction save, LoadFunction load) = subscription;
                // Load Viewer Config
                load(viewer_config_json);
            }

            // Success messages differ only by whether the default archive was used.
            if (filename == ConfigLoader.DEFAULT_VIEWER_CONFIG_FILENAME)
            {
                m_message_window.Print("Default Viewer Config Loaded");
            }
            else
            {
                m_message_window.Print("Viewer Config Loaded From " + filename);
            }
        }
        // Reset Viewer To Default Config, Handle Error Messages
        catch (Exception e)
        {
            // The running folder may have been deleted above, so its assets directory is made
            // again for later saves
            CreateRunningAssetsDirectory();

            // Clearing Viewer Configuration To Default
            foreach (Tuple<SaveFunction, LoadFunction> subscription in m_viewer_config_subscriptions)
            {
                (SaveFunction save, LoadFunction load) = subscription;
                // Clear Viewer Config
                load("");
            }

            // Error Messages
            if (e is FileNotFoundException)
            {
                // Failed To Find Default
                if (filename == ConfigLoader.DEFAULT_VIEWER_CONFIG_FILENAME)
                {
                    // Both not-found messages are printed after every subscriber has already been
                    // reset with an empty string.
                    m_message_window.Print("Default Config File Not Found", Colors.ERROR_MESSAGE_COLOR);
                }
                // Failed To Find Specified
                else
                {
                    m_message_window.Print("Specified Config File Not Found: " + filename, Colors.ERROR_MESSAGE_COLOR);
                }
            }
            // Unable to Parse JSON
            else
            {
                AcceptDialog alert = new AcceptDialog();
                alert.Size = new Vector2I(200, 100);
                alert.PopupWindow = true;

                alert.Title = "Error";
                alert.InitialPosition = Window.WindowInitialPosition.CenterScreenWithMouseFocus;
                alert.DialogText = "Error Reading Viewer Configuration File:\nUsing Default Viewer Configuration";
    
                alert.Show();
                AddChild(alert);

                // Any other exception, including one thrown by a load callback, still leaves every
                // subscriber reset. The dialog text and this line report the fallback to defaults.
                m_message_window.Print("Falling Back to Default Viewer Configuration", Colors.ERROR_MESSAGE_COLOR);
            }
        }
    }

    public (T, bool, string) LoadAsset<T>(string filename, Func<string, T>? load_method = null) where T : Godot.Resource
    {
        // Check if file exists
        if (File.Exists(filename) || filename.Contains(ConfigLoader.ASSETS_LABEL))
        {
            if (filename.Contains(ConfigLoader.ASSETS_LABEL) && GetFolderName(filename) != GetFolderName(ConfigLoader.ASSETS_LABEL))
            {
                m_message_window.Print("Failed to load asset " + filename + ", incompatable version.", Colors.ERROR_MESSAGE_COLOR);
                return (null, false, "");
            }

            string running_path = ToRunningPath(filename);
            // For example, a file ending in .gltf becomes "*.gltf", which is found in
            // SUPPORTED_MODEL_TYPES.
            bool is_model = ConfigLoader.SUPPORTED_MODEL_TYPES.Contains("*" + Path.GetExtension(filename));

            // if requested asset is not in assets already
            if (!filename.Contains(ConfigLoader.ASSETS_LABEL))
            {
                // A model is rewritten as GLB in the temp folder. For example, /home/u/car.gltf is
                // saved as temp/car.glb, and its target becomes assets/car.glb. The later copy,
                // compare and cleanup all work from that temp file.
                if (is_model)
                {
                    // convert to glb if necessary
                    ModelRoot model = ModelRoot.Load(filename);

                    // need to convert, copy to /tmp path
                    filename = ToGLB(filename);
                    running_path = ToGLB(running_path);
                    model.SaveGLB(ToTmpPath(filename));
                }

                // Copy into assets dir if it doesn't already exist
                if (!File.Exists(running_path))
                {
                    // For models FileCopy moves the temp file, so it no longer exists by the time
                    // of the cleanup below.
                    FileCopy(filename, running_path, is_model);
                } 

                // file already exists, but is not a duplicate
                else if (!FileEquals(filename, running_path, is_model))
                {
                    // if an asset already exists with same filename, name it NEW_FILENAME(1)
                    running_path = ToRunningPath(NextValidFileName(ToRunningPath(filename)));
                    if (!File.Exists(running_path))
                    {
                        m_message_window.Print("Duplicate Asset Names, Saving as " + ToAssetPath(running_path), Colors.ERROR_MESSAGE_COLOR);
                    }
                    FileCopy(filename, running_path, is_model);
                }

                // if we converted to glb, delete /tmp copy
                if (is_model && File.Exists(ToTmpPath(filename)))
                {
                    // Runs for an identical duplicate, where nothing was moved and the temp GLB is
                    // still there.
                    File.Delete(ToTmpPath(filename));
                }
            }

            T asset;
            string asset_name = ToAssetPath(running_path);
            // The cache lookup comes before any disk load, so a second request for the same name
            // returns the first instance.
            if (m_asset_dict.ContainsKey(asset_name))
            {
                asset = (T)m_asset_dict[asset_name];
            }
            else
            {
                if (load_method == null)
                {
                    // A caller can pass a custom loader, such as LoadGltfMesh, in place of the
                    // engine's resource loader, which is given the absolute file path.
                    asset = Godot.GD.Load<T>(running_path);
                }
                else
                {
                    asset = load_method(running_path);
                }
                // Null results are cached too, but the DeleteAsset call below drops the entry
                // again unless the asset still has dependencies.
                m_asset_dict[asset_name] = asset;
            }

            // Check if asset is valid
            if (asset == null)
            {
                // Removes both the cache entry and the copied file, so a bad import does not stay
                // in the assets folder.
                DeleteAsset(asset_name);
                m_message_window.Print("Failed to Import, Invalid Asset", Colors.EMERGENCY_MESSAGE_COLOR);
            }
            else
            {
                return (asset, true, asset_name);
            }
        }
        else
        {
            m_message_window.Print("File at " + filename + " Does Not Exist", Colors.ERROR_MESSAGE_COLOR);
        }
        return (null, false, "");
    }

    /// <summary>
    /// The assets folder may be missing after a failed extraction or from a zip without one, and
    /// imports copy files into it.
    /// </summary>
    private void CreateRunningAssetsDirectory()
    {
        if (!Directory.Exists(Path.Combine(EXECUTABLE_DIRECTORY, RUNNING_CONFIG_DIRECTORY, ASSETS_DIRECTORY)))
        {
            Directory.CreateDirectory(Path.Combine(EXECUTABLE_DIRECTORY, RUNNING_CONFIG_DIRECTORY, ASSETS_DIRECTORY));
        }
    }

    /// <summary>
    /// Returns the name of the folder that directly holds the path, for example "b" for a/b/c.png.
    /// </summary>
    private string GetFolderName(string path)
    {
        return Path.GetFileName(Path.GetDirectoryName(path));
    }

    /// <summary>
    /// Uses Godot's glTF importer. Setting BasePath lets it resolve files that the glTF references
    /// relative to itself. The result is null when the import fails.
    /// </summary>
    public Mesh LoadGltfMesh(string file_path)
    {
        var gltf_document = new GltfDocument();
        var gltf_state = new GltfState();
        gltf_state.BasePath = Path.GetDirectoryName(file_path);

        if (gltf_document.AppendFromFile(file_path, gltf_state) == Error.Ok)
        {
            var scene = gltf_document.GenerateScene(gltf_state);
            var meshes = GetMeshInstances(scene);

            // QueueFree only takes effect later in the frame, so the mesh instances are still
            // readable when CombineMeshes runs on the next line.
            scene.QueueFree();

            return CombineMeshes(meshes);
        }
        return null;
    }

    /// <summary>
    /// The first shape built for a path is returned for every later call with that path, even when
    /// a different mesh is passed in.
    /// </summary>
    public Shape3D CreateCollisionShape(Mesh mesh, string filepath)
    {
        if (m_collision_dict.ContainsKey(filepath))
        {
            return m_collision_dict[filepath];
        }
        ConcavePolygonShape3D collision_shape = mesh.CreateTrimeshShape();
        m_collision_dict[filepath] = collision_shape;
        return collision_shape;
    }

    /// <summary>
    /// Each instance's mesh is baked in its scene position through the accumulated parent
    /// transforms. The merged mesh then gets a -90 degree rotation about both X and Z.
    /// </summary>
    private Mesh CombineMeshes(List<MeshInstance3D> meshes)
    {
        ArrayMesh combined_mesh = new ArrayMesh();
        foreach (MeshInstance3D mesh_instance in meshes)
        {
            ArrayMesh intermediate_mesh = new ArrayMesh();
            // Copying into a fresh ArrayMesh first gives TransformMesh an ArrayMesh, whatever Mesh
            // subtype the instance holds.
            AppendToArrayMesh(mesh_instance.Mesh, intermediate_mesh);
            AppendToArrayMesh(TransformMesh(intermediate_mesh, GetGlobalTransform(mesh_instance)), combined_mesh);
        }

        return TransformMesh(combined_mesh, CreateTransform(Vector3.Zero, new Vector3(Mathf.DegToRad(-90), 0, Mathf.DegToRad(-90)), Vector3.One));
    }

    /// <summary>
    /// Check if a model has a large number of vertices
    /// </summary>
    public bool IsLargeVertexCount(string path)
    {
        try
        {
            ModelRoot model = ModelRoot.Load(path);
            int vertex_count = 0;

            // Counts each logical mesh once, whatever number of scene nodes use it. Any load or
            // read error makes the method return false.
            foreach (SharpGLTF.Schema2.Mesh mesh in model.LogicalMeshes)
            {
                foreach (MeshPrimitive primitive in mesh.Primitives)
                {
                    // The POSITION accessor count is the number of vertices in that primitive.
                    vertex_count += primitive.GetVertexAccessor("POSITION").Count;
                }
            }

            return vertex_count > LARGE_VERTEX_COUNT;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Multiplies transforms from the outermost Node3D ancestor down to this node. For example, a
    /// parent moved by (0,1,0) with a child scaled by 2 gives the move applied after the scale. The
    /// recursion ends once the parent is null.
    /// </summary>
    private Transform3D GetGlobalTransform(Node3D node)
    {
        if (node == null)
        {
            return Transform3D.Identity;
        }
        return GetGlobalTransform(node.GetParent<Node3D>()) * node.Transform;
    }

    private void AppendToArrayMesh(Mesh src, ArrayMesh dst)
    {
        for (int surface = 0; surface < src.GetSurfaceCount(); surface++)
        {
            // Every surface is added as triangles, whatever primitive type the source surface
            // uses.
            dst.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, src.SurfaceGetArrays(surface));
        }
    }

    private ArrayMesh TransformMesh(ArrayMesh src, Transform3D transform)
    {
        if (src == null)
        {
            return null;
        }
        var new_mesh = new ArrayMesh();

        // MeshDataTool edits one surface at a time, and each committed surface is appended to
        // new_mesh in the same order as the source.
        for (int surface = 0; surface < src.GetSurfaceCount(); surface++)
        {
            var temp = new MeshDataTool();
            temp.CreateFromSurface(src, surface);

            for (int v = 0; v < temp.GetVertexCount(); v++)
            {
                Vector3 vertex = temp.GetVertex(v);
                temp.SetVertex(v, transform * vertex);

                // Normals use the inverse transpose of the basis and are then normalized, so they
                // stay perpendicular to the surfaces under non-uniform scale.
                Basis normal_transform = transform.Basis.Inverse().Transposed();
                Vector3 normal = temp.GetVertexNormal(v);
                temp.SetVertexNormal(v, (normal_transform * normal).Normalized());
            }

            temp.CommitToSurface(new_mesh);
            temp.Dispose();
        }

        return new_mesh;
    }

    private Transform3D CreateTransform(Vector3 translate, Vector3 rotation, Vector3 scale)
    {
        // Rotation is given in radians as Euler angles. Scale is applied to the rotated basis, and
        // the translation becomes the origin.
        Basis new_basis = new Basis(Quaternion.FromEuler(rotation));
        new_basis = new_basis.Scaled(scale);
        return new Transform3D(new_basis, translate);
    }

    /// <summary>
    /// Collects mesh instances depth-first, each parent before its children. The root passed in is
    /// never included itself.
    /// </summary>
    private List<MeshInstance3D> GetMeshInstances(Node root)
    {
        var meshes = new List<MeshInstance3D>();

        foreach (Node child in root.GetChildren())
        {
            if (child is MeshInstance3D mesh_instance)
            {
                meshes.Add(mesh_instance);
            }
            meshes.AddRange(GetMeshInstances(child));
        }

        return meshes;
    }

    public void DeleteAsset(string filename)
    {
        // An empty name is what LoadAsset returns on failure, so passing that result straight back
        // does nothing.
        if (filename == "") return;
        // The asset stays in the cache and on disk while it is still in use.
        if (!HasDependencies(filename))
        {
            // Remove Objects From Godot Cache
            if (m_asset_dict.ContainsKey(filename))
            {
                m_asset_dict.Remove(filename);
            }
            if (m_collision_dict.ContainsKey(filename))
            {
                m_collision_dict.Remove(filename);
            }

            // Remove From Asset Folder
            if (File.Exists(ToRunningPath(filename)))
            {
                File.Delete(ToRunningPath(filename));
            }
        }
    }

    /// <summary>
    /// Any device reference blocks deletion, but object references block it only when there are two
    /// or more.
    /// </summary>
    private bool HasDependencies(string filename)
    {
        if (m_device_manager.CountAssetDependencies(filename) > 0)
        {
            return true;
        }
        if (m_object_manager.CountAssetDependencies(filename) > 1)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// If filename exists while running, return next valid filename
    /// </summary>
    private string NextValidFileName(string filename)
    {
        // The name is returned unchanged when it is free. Otherwise only the file name is kept and
        // suffixes are tried against the assets folder.
        if (!File.Exists(filename))
        {
            return filename;
        }

        string pathNoExtension = Path.GetFileNameWithoutExtension(filename); 
        string fileExtension = Path.GetExtension(filename);
        string runningPath = pathNoExtension;
        int i = 1;

        // The first pass checks the plain name. Each following pass adds the next number in
        // parentheses until a name is free.
        while (File.Exists(ToRunningPath(runningPath + fileExtension)))
        {
            runningPath = pathNoExtension + $"({i})";
            i++;
        }

        return runningPath + fileExtension;
    }


    /// <summary>
    /// Change a path's extension to .glb
    /// </summary>
    private string ToGLB(string old_path)
    {
        return Path.ChangeExtension(old_path, ".glb");
    }

    private string ToTmpPath(string old_path)
    {
        // Only the file name is kept, so files with the same name from different folders map to
        // the same temp path.
        return Path.Combine(TMP_DIRECTORY, Path.GetFileName(old_path));
    }

    private string ToAssetPath(string old_path)
    {
        return Path.Combine(ConfigLoader.ASSETS_LABEL, Path.GetFileName(old_path));
    }

    private string ToRunningPath(string old_path)
    {
        // Passing "" gives the assets folder itself, which the two listing methods use.
        return Path.Combine(EXECUTABLE_DIRECTORY, RUNNING_CONFIG_DIRECTORY, ASSETS_DIRECTORY, Path.GetFileName(old_path));
    }

    /// <summary>
    /// Copy a file for the viewer.
    /// </summary>
    private void FileCopy(string old_path, string new_path, bool is_model = false)
    {
        // A model's source is its GLB in the temp folder, which is moved rather than copied, so
        // that temp file is used up.
        if (is_model)
        {
            File.Move(ToTmpPath(old_path), new_path);
        }

        else
        {
            File.Copy(old_path, new_path);
        }
    }

    /// <summary>
    /// Check if two files are the same
    /// </summary>
    private bool FileEquals(string filepath1, string filepath2, bool is_model = false)
    {
        // For models the comparison uses the converted temp GLB, because that is the file that
        // would be stored.
        if (is_model)
        {
            filepath1 = ToTmpPath(filepath1);
        }

        // check same path
        if (filepath1 == filepath2)
        {
            return true;
        }

        FileStream file1 = new FileStream(filepath1, FileMode.Open);
        FileStream file2 = new FileStream(filepath2, FileMode.Open);

        // check same file size
        if (file1.Length != file2.Length)
        {
            file1.Close();
            file2.Close();
            return false;
        }

        // check if any bytes are mismatched
        int file1byte = 0;
        int file2byte = 0;
        // Reads both files one byte at a time. They can only reach end of file (-1) together,
        // because their lengths already match.
        while (file1byte != -1)
        {
            file1byte = file1.ReadByte();
            file2byte = file2.ReadByte();
            if (file1byte != file2byte)
            {
                file1.Close();
                file2.Close();
                return false;
            }
        }

        // all bytes are equal so files are the same
        file1.Close();
        file2.Close();
        return true;
    }

    /// <summary>
    /// Get all image asset names.
    /// </summary>
    public List<string> GetImageAssets()
    {
        var image_assets = new List<string>();
        if (Directory.Exists(ToRunningPath("")))
        {
            foreach (string file in Directory.EnumerateFiles(ToRunningPath("")))
            {
                if (ConfigLoader.SUPPORTED_IMAGE_TYPES.Contains("*" + Path.GetExtension(file)))
                {
                    image_assets.Add(ToAssetPath(file));
                }
            }
        }
        return image_assets;
    }

    /// <summary>
    /// Get all model asset names.
    /// </summary>
    public List<string> GetModelAssets()
    {
        var model_assets = new List<string>();
        // Same walk as GetImageAssets, filtered by the model extensions.
        if (Directory.Exists(ToRunningPath("")))
        {
            foreach (string file in Directory.EnumerateFiles(ToRunningPath("")))
            {
                if (ConfigLoader.SUPPORTED_MODEL_TYPES.Contains("*" + Path.GetExtension(file)))
                {
                    model_assets.Add(ToAssetPath(file));
                }
            }
        }
        return model_assets;
    }

    public void UserPreferencesSubscribe(SaveFunction save, LoadFunction load)
    {
        // Null callbacks are rejected at once, because the save and load loops call each one
        // without a null check. The same pair may still be added more than once.
        if (save == null || load == null)
        {
            throw new Exception("Save/Load Function Cannot Be Null");
        }
        var subscription = new Tuple<SaveFunction, LoadFunction>(save, load);
        m_user_config_subscriptions.Add(subscription);
    }

    public void ViewerConfigSubscribe(SaveFunction save, LoadFunction load)
    {
        // Same rule as UserPreferencesSubscribe, for the viewer config list.
        if (save == null || load == null)
        {
            throw new Exception("Save/Load Function Cannot Be Null");
        }
        var subscription = new Tuple<SaveFunction, LoadFunction>(save, load);
        m_viewer_config_subscriptions.Add(subscription);
    }

    /// <summary>
    /// When the window is asked to close, the working folder and every imported asset in it are
    /// deleted. Anything not saved into a config zip before that is gone.
    /// </summary>
    public override void _Notification(int what)
    {
        // When Exiting The Program
        if (what == NotificationWMCloseRequest)
        {
            // Clear Config Data
            Directory.Delete(Path.Combine(EXECUTABLE_DIRECTORY, RUNNING_CONFIG_DIRECTORY), true);
        }
    }

    public bool IsLargeAsset(string file_path)
    {
        // Reads only the size from the file system and does not open the file.
        return new FileInfo(file_path).Length > LARGE_ASSET_SIZE_BYTES;
    }
}
