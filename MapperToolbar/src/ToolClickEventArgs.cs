/*
 * Carries the chosen tool when the map toolbar reports a button click.
 */
using System;

namespace MapperToolbar
{
	public class ToolClickEventArgs : EventArgs
	{
		public ToolClickEventArgs(ToolTypes tool)
		{
			Tool = tool;
		}
		public ToolTypes Tool { get; set; }
	}
}
