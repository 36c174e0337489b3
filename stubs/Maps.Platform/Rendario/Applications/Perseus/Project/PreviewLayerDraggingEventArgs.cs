// Stand-in for the application core's preview of a layer drag step, which handlers may change before it is applied.
using System;
using Maps.Plugins.DataTypes;

namespace Rendario.Applications.Perseus.Project
{
    public class PreviewLayerDraggingEventArgs : EventArgs
    {
        private LengthValue xDelta;
        private LengthValue yDelta;
        private AngleValue rDelta;
        private LengthValue wDelta;
        private LengthValue hDelta;

        public PreviewLayerDraggingEventArgs(LengthValue xDelta, LengthValue yDelta, AngleValue rDelta, LengthValue wDelta, LengthValue hDelta)
        {
            this.xDelta = xDelta;
            this.yDelta = yDelta;
            this.rDelta = rDelta;
            this.wDelta = wDelta;
            this.hDelta = hDelta;
        }

        /// <summary>Set when a handler changed a delta; the dragging code clears it.</summary>
        public bool Changed { get; set; }

        public LengthValue XDelta
        {
            get => xDelta;
            set => Change(ref xDelta, value);
        }

        public LengthValue YDelta
        {
            get => yDelta;
            set => Change(ref yDelta, value);
        }

        public AngleValue RDelta
        {
            get => rDelta;
            set => Change(ref rDelta, value);
        }

        public LengthValue WDelta
        {
            get => wDelta;
            set => Change(ref wDelta, value);
        }

        public LengthValue HDelta
        {
            get => hDelta;
            set => Change(ref hDelta, value);
        }

        private void Change<T>(ref T field, T value)
        {
            field = value;
            Changed = true;
        }
    }
}
