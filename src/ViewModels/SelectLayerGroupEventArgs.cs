/*
 * Title is fixed at construction; SelectedLayerGroup is settable so the chosen layer group can be
 * passed back to the raiser.
 */
using Rendario.Applications.Perseus.Project;
using System;

namespace Maps.UI.ViewModels
{
    public class SelectLayerGroupEventArgs : EventArgs
    {
        public SelectLayerGroupEventArgs(string title)
        {
            Title = title;
        }

        public string Title { get; private set; }
        public LayerGroup SelectedLayerGroup { get; set; }
    }
}
