using System;
using Rendario.Applications.Perseus.Project;

namespace Maps.UI.ViewModels.Utility
{
    /// <summary>
    /// Event argument to pass around that contains layers to center the view on
    /// </summary>
    public class CenterViewEventArgs : EventArgs
    {
        /// <summary>
        /// The layers to center
        /// </summary>
        public IVisibleLayer[] Layers { get; set; }
    }
}
