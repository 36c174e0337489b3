// Stand-in for the application core's base of image layers (single images, pyramids, large images): their size on the stage.
using Length = Rendario.Types.Length;

namespace Rendario.Applications.Perseus.Project
{
    public abstract class ImageLayerBase : MultiChannelVisibleLayer, ICloneableLayer
    {
        private bool isAligned;
        private Length horizontalFieldWidth;
        private Length verticalFieldWidth;

        public bool IsAligned
        {
            get => isAligned;
            set => Set(ref isAligned, value);
        }

        public Length HorizontalFieldWidth
        {
            get => horizontalFieldWidth;
            set => Set(ref horizontalFieldWidth, value);
        }

        public virtual Length VerticalFieldWidth
        {
            get => verticalFieldWidth;
            set => Set(ref verticalFieldWidth, value);
        }

        public override Length TotalHfw => HorizontalFieldWidth ?? Length.Zero;

        public override Length TotalVfw => VerticalFieldWidth ?? Length.Zero;

        protected void CopyImageTo(ImageLayerBase copy)
        {
            CopyChannelsTo(copy);
            copy.IsAligned = IsAligned;
            copy.HorizontalFieldWidth = HorizontalFieldWidth;
            copy.verticalFieldWidth = verticalFieldWidth;
        }
    }
}
