// Stand-in for the application core's zoom layer: holds the image-to-client transformation of the display control it is added to.
using System.Drawing.Drawing2D;
using Rendario.Imaging.DisplayClient;

namespace Rendario.Applications.Perseus.Configuration.InputsProfiles
{
    public class ZoomLayer : Layer
    {
        private Matrix transformation = new Matrix();

        public Matrix Transformation
        {
            get { return transformation; }
            set
            {
                transformation = value;
                if (Owner is DisplayClientControl control)
                {
                    control.ImageTransform = value;
                }
            }
        }
    }
}
