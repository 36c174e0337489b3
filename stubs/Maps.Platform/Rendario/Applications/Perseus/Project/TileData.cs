// Stand-in for the application core's tile of a tile set: its place, state and image file names per channel, plane and time frame.
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Rendario.Applications.Perseus.Project
{
    public class TileData : INotifyPropertyChanged, Maps.Plugins.Interfaces.ITile
    {
        private readonly Dictionary<(int Channel, int Plane, int Frame), string> imageFilenames = new Dictionary<(int, int, int), string>();
        private bool acquired;
        private bool queued;
        private bool isSelected;
        private TileRegistrationDetails registrationDetails = new TileRegistrationDetails();

        public TileData(TileLayer tileLayer, int column, int row)
        {
            TileLayer = tileLayer;
            Column = column;
            Row = row;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public TileLayer TileLayer { get; }

        public System.Guid TileLayerGuid => TileLayer.Guid;

        public int Column { get; internal set; }

        public int Row { get; internal set; }

        public bool Acquired
        {
            get => acquired;
            set => Set(ref acquired, value);
        }

        public bool Queued
        {
            get => queued;
            set => Set(ref queued, value);
        }

        /// <summary>Changed through the tile layer's selection methods.</summary>
        public bool IsSelected
        {
            get => isSelected;
            internal set => Set(ref isSelected, value);
        }

        public TileRegistrationDetails RegistrationDetails
        {
            get => registrationDetails;
            set => Set(ref registrationDetails, value);
        }

        /// <summary>The image file name, relative to the layer's tile folder; null if there is none.</summary>
        public string GetImageFilename(int channel, int plane, int timeFrame)
        {
            return imageFilenames.TryGetValue((channel, plane, timeFrame), out string filename) ? filename : null;
        }

        /// <summary>Records an image file (null removes it); a tile with an image counts as acquired.</summary>
        public void SetImageFilename(int channel, int plane, int timeFrame, string filename)
        {
            string oldFilename = GetImageFilename(channel, plane, timeFrame);
            if (oldFilename == filename)
            {
                return;
            }
            if (filename == null)
            {
                imageFilenames.Remove((channel, plane, timeFrame));
                Acquired = imageFilenames.Count > 0;
            }
            else
            {
                imageFilenames[(channel, plane, timeFrame)] = filename;
                Acquired = true;
            }
            TileLayer?.OnTileImageChanged(this, channel, plane, oldFilename, filename);
        }

        /// <summary>Forgets all image files; the tile is no longer acquired.</summary>
        public void ClearImageFilenames()
        {
            imageFilenames.Clear();
            Acquired = false;
        }

        internal IEnumerable<KeyValuePair<(int Channel, int Plane, int Frame), string>> ImageFilenames => imageFilenames;

        internal TileData CopyFor(TileLayer tileLayer)
        {
            // Registration details are replaced whole, never changed in place, so the copy shares them.
            var copy = new TileData(tileLayer, Column, Row) { acquired = acquired, queued = queued, registrationDetails = registrationDetails };
            foreach (var pair in imageFilenames)
            {
                copy.imageFilenames[pair.Key] = pair.Value;
            }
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
