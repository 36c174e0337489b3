// Stand-in for the application core's tile set template: a named tile set kept to create new ones like it, per microscope mode.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Rendario.Applications.Perseus.Project
{
    public class TileSetTemplate : INotifyPropertyChanged
    {
        private string displayName;
        private bool isDefault;

        public TileSetTemplate(TileLayer tileLayer, string mode)
        {
            TileLayer = tileLayer;
            Mode = mode;
            displayName = tileLayer.DisplayName;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public Guid Guid { get; set; } = Guid.NewGuid();

        public string DisplayName
        {
            get => displayName;
            set => Set(ref displayName, value);
        }

        /// <summary>The tile set the template makes copies of.</summary>
        public TileLayer TileLayer { get; }

        /// <summary>The microscope mode the template is for.</summary>
        public string Mode { get; }

        /// <summary>Whether new tile sets in this mode use the template.</summary>
        public bool IsDefault
        {
            get => isDefault;
            set => Set(ref isDefault, value);
        }

        /// <summary>Templates that come with the program cannot be renamed or deleted.</summary>
        public bool IsFactory { get; set; }

        /// <summary>Settings of other plug-ins for tile sets made from the template, by plug-in.</summary>
        public IDictionary<Guid, string> ExternalPluginParameters { get; } = new Dictionary<Guid, string>();

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
