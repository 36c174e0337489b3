/*
 * Identifies a plugin by its Guid, which is fixed at construction.
 */
using System;

namespace Maps.UI.ViewModels
{
	public class PluginPanelEventArgs : EventArgs
	{
		public PluginPanelEventArgs(Guid pluginGuid)
		{
			PluginGuid = pluginGuid;
		}

		public Guid PluginGuid { get; private set; }
	}
}
