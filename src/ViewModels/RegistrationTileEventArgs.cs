/*
 * Wraps the tile layer passed to OnRequestShowRegistrationDialog; CurrentTileLayer is get-only and
 * set once by the constructor.
 */
using Rendario.Applications.Perseus.Project;
using System;

namespace Maps.UI.ViewModels
{
    public class RegistrationTileEventArgs : EventArgs
    {
        public RegistrationTileEventArgs(TileLayer tileLayer)
        {
            CurrentTileLayer = tileLayer;
        }

        public TileLayer CurrentTileLayer { get; }
    }
}
