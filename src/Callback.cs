/*
 * Wraps a delegate that takes two uints and a CdpDataItem inside a Node.
 */
using Godot;
using System;

public partial class Callback : Node
{
	public Action<uint, uint, CdpDataItem> mFunction;

	public Callback(Action<uint, uint, CdpDataItem> func)
	{
		mFunction = func;
	}
}
