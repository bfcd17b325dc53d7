using Godot;
using System;
using System.Collections.Generic;
 
public partial class CdpObject : Node3D
{   
    /// <summary>
    /// Draws CDP objects on top of Sdf objects.
    /// </summary>
    public const int RENDER_PRIORITY = 1;

    /// <summary>
    /// The object manager instance.
    /// </summary>
    private ObjectManager m_object_manager;

    /// <summary>
    /// Message window instance.
    /// </summary>
    private MessageWindow m_message_window;

    /// <summary>
    /// Network manager instance.
    /// </summary>
    private NetworkManager m_network;

    /// <summary>
    /// Readies the CDP object and sets up the necessary subscriptions.
    /// </summary>
    public override void _Ready()
    {
        // Access parent nodes
        m_object_manager = GetParent<ObjectManager>();
        // These relative paths rely on this node sitting three levels below the node that holds
        // UserInterface and NetworkManager.
        m_message_window = GetNode<MessageWindow>("../../../UserInterface/MessageWindow");
        m_network = GetNode<NetworkManager>("../../../NetworkManager");

        // Create subscriptions
        m_network.Subscribe(
            CdpDrawPrism.TYPE,
            CdpDrawPrism.SizeIsValid,
            new Callback(AddPrismFromCdpRawData)
        );

        // Each size validator filters items before its callback runs.
        m_network.Subscribe(
            CdpClearObject.TYPE,
            CdpClearObject.SizeIsValid,
            new Callback(ClearCdpObject)
        );
    }

    /// <summary>
    /// Adds a new prism CDP object from given CDP data item.
    /// Signal callback.
    /// </summary>
    /// <param name="serial">The serial number of the sender.</param>
    /// <param name="sequence">The sequence number of the data item.</param>
    /// <param name="data">The draw prism data item containing the necessary parameters.</param>
    public void AddPrismFromCdpRawData(uint serial, uint sequence, CdpDataItem data)
    {
        // Create draw prism from received data
        CdpDrawPrism draw_prism = new CdpDrawPrism(data.GetData());
        
        // create CDP object from parameters.
        AddCdpPrism(draw_prism);
    }   

    /// <summary>
    /// Clears the CdpObject in given data.
    /// </summary>
    /// <param name="serial">The serial number of the sender.</param>
    /// <param name="sequence">The sequence number of the data item.</param>
    /// <param name="data">The clear object data item containing the necessary parameters.</param>
    public void ClearCdpObject(uint serial, uint sequence, CdpDataItem data)
    {
        // Create clear object from received data
        CdpClearObject clear_object = new CdpClearObject(data.GetData());
        
        // Delete object from manager
        m_object_manager.DeleteObject(clear_object.mName, true);

        // Inform user
        m_message_window.Print("Cleared object \"" + clear_object.mName + "\".");
    }
    
    /// <summary>
    /// Adds a CDP object from given CDP data item.
    /// This will add a new spawn object command to the command queue of the ObjectManager.
    /// </summary>
    /// <param name="draw_prism_data_item">
    /// The CDP data item containing the parameters for a draw prism.
    /// </param>
    public void AddCdpPrism(CdpDrawPrism draw_prism_data_item)
    {
        // The vertices must form a simple polygon; self-intersecting or degenerate input makes
        // triangulation return nothing.
        List<Vector2> vertices = draw_prism_data_item.mVertices;
        float z_min = draw_prism_data_item.mZMin;
        float z_max = draw_prism_data_item.mZMax;
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        // Uses one smooth group for all faces, so GenerateNormals averages normals across the
        // prism edges.
        st.SetSmoothGroup(System.UInt32.MaxValue);
        
        // Ear clipping triangulation for faces
        int[] face_indices = Geometry2D.TriangulatePolygon(vertices.ToArray());
        
        // Check if triangulation is successful
        if(face_indices.Length == 0)
        {
            // Thrown before any mesh is committed, so no object is spawned for this item.
            throw new Exception("Polygon triangulation failed");
        }
        
        // Bottom face
        for (int i = 0; i < face_indices.Length; i += 3){
            // The bottom face reverses the index order so that it faces the opposite way from the
            // top face.
            AddTriangle(st,
                        To3D(vertices[face_indices[i+2]], z_min),  // reversed winding order
                        To3D(vertices[face_indices[i+1]], z_min),
                        To3D(vertices[face_indices[i]], z_min)
            );

        }

        // Top face
        for (int i = 0; i < face_indices.Length; i += 3){
            AddTriangle(st,
                        To3D(vertices[face_indices[i]], z_max),
                        To3D(vertices[face_indices[i+1]], z_max),
                        To3D(vertices[face_indices[i+2]], z_max)
            );

        }
        
        int next_index;
        Vector3 slinky_bottom_left;
        Vector3 slinky_bottom_right;
        Vector3 slinky_top_left;
        Vector3 slinky_top_right;
        
        // Faces connecting vertices
        for (int i = 0; i < vertices.Count; ++i)
        {
            // The modulo wraps the last vertex back to the first to close the side wall, e.g. with
            // 4 vertices, i=3 pairs with 0.
            next_index = (i + 1) % vertices.Count;

            slinky_bottom_left = To3D(vertices[i], z_min);
            slinky_bottom_right = To3D(vertices[next_index], z_min);
            slinky_top_left = To3D(vertices[i], z_max);
            slinky_top_right = To3D(vertices[next_index], z_max);
        
            // The two triangles form one side quad. Their winding must match the top and bottom
            // faces or the wall is lit from the inside.
            AddTriangle(st, slinky_bottom_left, slinky_bottom_right, slinky_top_right);

            AddTriangle(st, slinky_bottom_left, slinky_top_right, slinky_top_left);
 
        }

        // Normals must be generated before tangents, because tangent generation uses them.
        st.GenerateNormals();
        st.GenerateTangents();
        var cdp_object = st.Commit();

        m_object_manager.SpawnCdpObject(cdp_object, draw_prism_data_item);
    }

    /// <summary>
    /// Creates a new Vector3 from given vector and z value.
    /// </summary>
    /// <param name="vec">The vector2 with the x and y values.</param>
    /// <param name="z">The z coordinate of the vector3.</param>
    private static Vector3 To3D(Vector2 vec, float z)
    {
        // Puts the polygon's Y into Godot X and its X into Godot Z, and makes the height Godot's
        // up axis Y. Changing the order mirrors the prism.
        return new Vector3(vec.Y, z, vec.X);
    }
    
    /// <summary>
    /// Adds a new triangle to given surface tool.
    /// </summary>
    /// <param name="vec0">The first vector of this triangle.</param>
    /// <param name="vec1">The second vector of this triangle.</param>
    /// <param name="vec2">The third vector of this triangle.</param>
    private static void AddTriangle(SurfaceTool st, Vector3 vec0, Vector3 vec1, Vector3 vec2)
    {
        // UVs are the vertex's X and Y, so on walls the texture follows world units rather than a
        // 0 to 1 range.
        st.SetUV(new Vector2(vec0.X, vec0.Y));
        st.AddVertex(vec0);

        st.SetUV(new Vector2(vec1.X, vec1.Y));
        st.AddVertex(vec1);

        st.SetUV(new Vector2(vec2.X, vec2.Y));
        st.AddVertex(vec2);
    }
}
