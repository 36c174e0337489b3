// Stand-in for the application core's layer of one image file in the project folder.
using System.Drawing;
using System.IO;
using Rendario.Imaging.DisplayClient;
using Length = Rendario.Types.Length;

namespace Rendario.Applications.Perseus.Project
{
    public class ImageLayer : ImageLayerBase
    {
        private readonly string projectFolder;
        private Image image;

        /// <param name="projectFolder">The project folder.</param>
        /// <param name="fileName">The image file, relative to the project folder.</param>
        public ImageLayer(string projectFolder, string fileName)
        {
            this.projectFolder = projectFolder;
            FileName = fileName;
        }

        public string FileName { get; internal set; }

        /// <summary>The image, read from its file on first use (null while the file is missing).</summary>
        public Image Image
        {
            get
            {
                string path = GetFullImagePath(projectFolder);
                if (image == null && File.Exists(path))
                {
                    using (var file = Image.FromFile(path))
                    {
                        image = new Bitmap(file);
                    }
                }
                return image;
            }
        }

        /// <summary>Without a set height, the height follows the image's aspect ratio.</summary>
        public override Length VerticalFieldWidth
        {
            get
            {
                if (base.VerticalFieldWidth != null || HorizontalFieldWidth == null || Image == null)
                {
                    return base.VerticalFieldWidth;
                }
                return HorizontalFieldWidth * Image.Height / Image.Width;
            }
            set => base.VerticalFieldWidth = value;
        }

        public string GetFullImagePath(string projectFolder)
        {
            return Path.Combine(projectFolder ?? string.Empty, FileName);
        }

        public override IDragLayer Copy()
        {
            var copy = new ImageLayer(projectFolder, FileName);
            CopyImageTo(copy);
            return copy;
        }
    }
}
