// Stand-in for the plug-in framework's shorthands for writing TIFF tags with LibTiff.
using BitMiracle.LibTiff.Classic;

namespace Maps.Common.Utils
{
    public static class TiffExtensions
    {
        public static void SetWidth(this Tiff tiff, int width)
        {
            tiff.SetField(TiffTag.IMAGEWIDTH, width);
        }

        public static void SetHeight(this Tiff tiff, int height)
        {
            tiff.SetField(TiffTag.IMAGELENGTH, height);
        }

        public static void SetHorizontalResolution(this Tiff tiff, int dotsPerInch)
        {
            tiff.SetField(TiffTag.XRESOLUTION, (float)dotsPerInch);
            tiff.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
        }

        public static void SetVerticalResolution(this Tiff tiff, int dotsPerInch)
        {
            tiff.SetField(TiffTag.YRESOLUTION, (float)dotsPerInch);
            tiff.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
        }

        public static void SetTileWidth(this Tiff tiff, int width)
        {
            tiff.SetField(TiffTag.TILEWIDTH, width);
        }

        public static void SetTileHeight(this Tiff tiff, int height)
        {
            tiff.SetField(TiffTag.TILELENGTH, height);
        }

        public static void SetCompression(this Tiff tiff, Compression compression)
        {
            tiff.SetField(TiffTag.COMPRESSION, compression);
        }

        /// <summary>Writes the sample tags of a WPF pixel format: grey (8 or 16 bit) or RGB (8 bit samples, with alpha for 32 bit formats).</summary>
        public static void SetPixelFormat(this Tiff tiff, System.Windows.Media.PixelFormat pixelFormat)
        {
            bool grey = pixelFormat == System.Windows.Media.PixelFormats.Gray8 || pixelFormat == System.Windows.Media.PixelFormats.Gray16;
            int samples = grey ? 1 : pixelFormat.BitsPerPixel == 32 ? 4 : 3;
            tiff.SetField(TiffTag.SAMPLESPERPIXEL, samples);
            tiff.SetField(TiffTag.BITSPERSAMPLE, pixelFormat.BitsPerPixel / samples);
            tiff.SetField(TiffTag.PHOTOMETRIC, grey ? Photometric.MINISBLACK : Photometric.RGB);
            if (samples == 4)
            {
                tiff.SetField(TiffTag.EXTRASAMPLES, 1, new short[] { (short)ExtraSample.UNASSALPHA });
            }
        }
    }
}
