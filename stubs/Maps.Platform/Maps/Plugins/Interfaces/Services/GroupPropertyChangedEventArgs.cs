// Stand-in for the plug-in framework's notice that a property of a layer in a group changed.
using System;
using System.ComponentModel;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public class GroupPropertyChangedEventArgs : EventArgs
    {
        public GroupPropertyChangedEventArgs(ILayer layer, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            Layer = layer;
            PropertyChangedEventArgs = propertyChangedEventArgs;
        }

        public ILayer Layer { get; }

        public PropertyChangedEventArgs PropertyChangedEventArgs { get; }
    }
}
