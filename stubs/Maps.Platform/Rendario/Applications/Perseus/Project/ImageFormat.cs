// Stand-in for the application core's image file formats of stitched and saved images.
namespace Rendario.Applications.Perseus.Project
{
    public enum ImageFormat
    {
        Tiff,
        TiledTiff,
        Raw,
        PerseusImagePyramid
    }
}
