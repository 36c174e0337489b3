// Stand-in for the application core's layer of an image pyramid: its size, planes and time frames.
using System.Collections.Generic;
using Rendario.Imaging.DisplayClient;
using Length = Rendario.Types.Length;

namespace Rendario.Applications.Perseus.Project
{
    public class ImagePyramidLayer : ImageLayerBase
    {
        private int numPlanes = 1;
        private int numTimeFrames = 1;
        private int currentPlane;
        private int currentTimeFrame;

        public int NumPlanes
        {
            get => numPlanes;
            set => Set(ref numPlanes, value);
        }

        public int NumTimeFrames
        {
            get => numTimeFrames;
            set => Set(ref numTimeFrames, value);
        }

        /// <summary>The shown plane, 0-based.</summary>
        public int CurrentPlane
        {
            get => currentPlane;
            set => Set(ref currentPlane, value);
        }

        /// <summary>The shown time frame, 0-based.</summary>
        public int CurrentTimeFrame
        {
            get => currentTimeFrame;
            set => Set(ref currentTimeFrame, value);
        }

        public Length FirstPlaneDistance { get; set; }

        public Length PlaneSpacing { get; set; }

        /// <summary>Recorded plane descriptions by plane index.</summary>
        public IDictionary<int, PlaneInfo> PlaneInfos { get; } = new Dictionary<int, PlaneInfo>();

        /// <summary>The recorded description of a plane, null if none.</summary>
        public PlaneInfo GetPlaneInfo(int planeIndex)
        {
            return PlaneInfos.TryGetValue(planeIndex, out PlaneInfo info) ? info : null;
        }

        public override IDragLayer Copy()
        {
            var copy = new ImagePyramidLayer
            {
                NumPlanes = NumPlanes,
                NumTimeFrames = NumTimeFrames,
                CurrentPlane = CurrentPlane,
                CurrentTimeFrame = CurrentTimeFrame,
                FirstPlaneDistance = FirstPlaneDistance,
                PlaneSpacing = PlaneSpacing
            };
            CopyImageTo(copy);
            foreach (var pair in PlaneInfos)
            {
                copy.PlaneInfos[pair.Key] = pair.Value;
            }
            return copy;
        }
    }
}
