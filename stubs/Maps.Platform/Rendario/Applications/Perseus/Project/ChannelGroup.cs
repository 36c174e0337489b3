// Stand-in for the application core's group of channels of a multi-channel layer, shown or hidden together.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Rendario.Applications.Perseus.Project
{
    public class ChannelGroup : INotifyPropertyChanged
    {
        private string displayName;
        private bool isVisible = true;
        private bool isExpanded;

        public event PropertyChangedEventHandler PropertyChanged;

        public Guid Guid { get; set; } = Guid.NewGuid();

        public string DisplayName
        {
            get => displayName;
            set => Set(ref displayName, value);
        }

        public bool IsVisible
        {
            get => isVisible;
            set => Set(ref isVisible, value);
        }

        public bool IsExpanded
        {
            get => isExpanded;
            set => Set(ref isExpanded, value);
        }

        public IDictionary<string, string> MetaData { get; } = new Dictionary<string, string>();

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
