// Stand-in for the third-party Gizmo3D addon (the transform gizmo on node Environment/Gizmo3D), which
// no package registry serves. It holds only what the project calls: the tool mode, the selection box
// flag and the selected nodes. Nothing drags it without the engine's input, so it never reports editing.
using Godot;
using System.Collections.Generic;

namespace Gizmo3DPlugin
{
	public partial class Gizmo3D : Node3D
	{
		public enum ToolMode { Move, Rotate, Scale }

		public ToolMode Mode { get; set; } = ToolMode.Move;

		public bool ShowSelectionBox { get; set; } = true;

		public bool Editing { get; private set; } = false;

		private readonly List<Node3D> m_selection = new List<Node3D>();

		public void Select(Node3D node)
		{
			if (!m_selection.Contains(node))
			{
				m_selection.Add(node);
			}
		}

		public void ClearSelection()
		{
			m_selection.Clear();
		}
	}
}
