// Stand-in for the application core's channel of a multi-channel layer: keeps its display settings and raises their changes.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Rendario.Applications.Perseus.Project
{
    public class ChannelDefinition : INotifyPropertyChanged
    {
        private string displayName;
        private bool displayNameLocked;
        private bool isVisible = true;
        private bool isSelectable = true;
        private bool isAdditive;
        private double opacity = 1.0;
        private double gamma = 1.0;
        private bool invertIntensity;
        private bool saturationWarningEnabled;
        private string lookupTableName;
        private ushort userMinPixelIntensity;
        private ushort userMaxPixelIntensity = ushort.MaxValue;
        private Guid groupGuid;
        private Dictionary<string, string> metadata = new Dictionary<string, string>();

        // The color is kept as ARGB so that the class loads without the WPF assemblies.
        private uint intensityArgb = 0xFFFFFFFF;
        private bool appliedIsVisible = true;
        private uint appliedIntensityArgb = 0xFFFFFFFF;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Raised by ApplyChanges when the visibility differs from the last applied one.</summary>
        public event EventHandler IsVisibleChanged;

        /// <summary>Raised by ApplyChanges when the color differs from the last applied one.</summary>
        public event EventHandler IntensityColorChanged;

        public Guid Guid { get; set; } = Guid.NewGuid();

        public Guid GroupGuid
        {
            get => groupGuid;
            set => Set(ref groupGuid, value);
        }

        public string DisplayName
        {
            get => displayName;
            set => Set(ref displayName, value);
        }

        public bool DisplayNameLocked
        {
            get => displayNameLocked;
            set => Set(ref displayNameLocked, value);
        }

        public bool IsVisible
        {
            get => isVisible;
            set => Set(ref isVisible, value);
        }

        public bool IsSelectable
        {
            get => isSelectable;
            set => Set(ref isSelectable, value);
        }

        public bool IsAdditive
        {
            get => isAdditive;
            set => Set(ref isAdditive, value);
        }

        public bool CanBeStitched { get; set; } = true;

        public double Opacity
        {
            get => opacity;
            set => Set(ref opacity, value);
        }

        public double Gamma
        {
            get => gamma;
            set => Set(ref gamma, value);
        }

        public bool InvertIntensity
        {
            get => invertIntensity;
            set => Set(ref invertIntensity, value);
        }

        public bool SaturationWarningEnabled
        {
            get => saturationWarningEnabled;
            set => Set(ref saturationWarningEnabled, value);
        }

        public string LookupTableName
        {
            get => lookupTableName;
            set => Set(ref lookupTableName, value);
        }

        public ushort UserMinPixelIntensity
        {
            get => userMinPixelIntensity;
            set => Set(ref userMinPixelIntensity, value);
        }

        public ushort UserMaxPixelIntensity
        {
            get => userMaxPixelIntensity;
            set => Set(ref userMaxPixelIntensity, value);
        }

        public System.Windows.Media.Color IntensityColor
        {
            get => ColorMap.FromArgb(intensityArgb);
            set => Set(ref intensityArgb, ColorMap.ToArgb(value));
        }

        public ObservableCollection<ColorMap> ColorMaps { get; private set; } = new ObservableCollection<ColorMap>();

        public IReadOnlyDictionary<string, string> Metadata => metadata;

        public void SetMetadata(string key, string value)
        {
            metadata[key] = value;
        }

        /// <summary>Raises IsVisibleChanged and IntensityColorChanged for what changed since the last call.</summary>
        public void ApplyChanges()
        {
            if (appliedIsVisible != isVisible)
            {
                appliedIsVisible = isVisible;
                IsVisibleChanged?.Invoke(this, EventArgs.Empty);
            }
            if (appliedIntensityArgb != intensityArgb)
            {
                appliedIntensityArgb = intensityArgb;
                IntensityColorChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Gives a layer that holds an 8 bit image its channels: one grey channel, or one per colour component.</summary>
        internal static void AddComponentChannels(IMultiChannelVisibleLayer layer, bool grey)
        {
            string[] components = grey ? new[] { "Grey" } : new[] { "Red", "Green", "Blue" };
            uint[] colors = grey ? new[] { 0xFFFFFFFFu } : new[] { 0xFFFF0000u, 0xFF00FF00u, 0xFF0000FFu };
            for (int i = 0; i < components.Length; i++)
            {
                var channel = new ChannelDefinition { DisplayName = components[i], UserMaxPixelIntensity = 255, intensityArgb = colors[i], appliedIntensityArgb = colors[i] };
                channel.SetMetadata(ImageHistogramCalculator.ComponentKey, components[i]);
                layer.ChannelDefinitions.Add(channel);
            }
        }

        /// <summary>A new channel (new Guid) with the same settings, color maps and metadata.</summary>
        public ChannelDefinition Copy()
        {
            var copy = (ChannelDefinition)MemberwiseClone();
            copy.PropertyChanged = null;
            copy.IsVisibleChanged = null;
            copy.IntensityColorChanged = null;
            copy.Guid = Guid.NewGuid();
            copy.ColorMaps = new ObservableCollection<ColorMap>();
            foreach (ColorMap colorMap in ColorMaps)
            {
                copy.ColorMaps.Add(colorMap.Copy());
            }
            copy.metadata = new Dictionary<string, string>(metadata);
            return copy;
        }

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
