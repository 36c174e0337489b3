// Stand-in for the plug-in framework's request to load one image file; the file name is its cache key.
namespace Maps.Plugins.Interfaces.Services
{
    public class ImageLoadRequest
    {
        public ImageLoadRequest(string filename)
        {
            Filename = filename;
        }

        public string Filename { get; }

        public virtual string Key => Filename;
    }
}
