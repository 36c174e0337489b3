// Stand-in for the plug-in framework's mode of picking things in the viewer.
using System;

namespace Maps.Plugins.Interfaces.Services
{
    public interface ISelectionModeToggle
    {
        SelectionMode SelectionMode { get; set; }

        event EventHandler<SelectionEventArgs> SelectionModeChanged;
    }
}
