// Stand-in for the application core's color map of a channel: an intensity range painted in one color.
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Rendario.Applications.Perseus.Project
{
    public class ColorMap : INotifyPropertyChanged
    {
        // The color is kept as ARGB so that the class loads without the WPF assemblies.
        private uint argb = 0xFFFFFFFF;
        private bool isSolid;
        private ushort userMinPixelIntensity;
        private ushort userMaxPixelIntensity;

        public event PropertyChangedEventHandler PropertyChanged;

        public System.Windows.Media.Color Color
        {
            get => FromArgb(argb);
            set => Set(ref argb, ToArgb(value));
        }

        public bool IsSolid
        {
            get => isSolid;
            set => Set(ref isSolid, value);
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

        public ColorMap Copy()
        {
            return new ColorMap { argb = argb, isSolid = isSolid, userMinPixelIntensity = userMinPixelIntensity, userMaxPixelIntensity = userMaxPixelIntensity };
        }

        internal static System.Windows.Media.Color FromArgb(uint argb)
        {
            return System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        }

        internal static uint ToArgb(System.Windows.Media.Color color)
        {
            return ((uint)color.A << 24) | ((uint)color.R << 16) | ((uint)color.G << 8) | color.B;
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
