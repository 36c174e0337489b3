// Stand-in for the application core's preprocessing parameters of all channels of a layer, kept in a file in the
// layer's pyramid folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// Writes each channel as the attributes of one Channel element, with numbers in the invariant
    /// culture, and ReadFromFile reads them back in the same order. A missing or malformed
    /// attribute makes ReadFromFile throw.
    /// </summary>
    public class MultiChannelPreprocessParameters
    {
        public const string FileName = "PreprocessParameters.xml";

        public MultiChannelPreprocessParameters(int channelCount)
        {
            for (int i = 0; i < channelCount; i++)
            {
                Channels.Add(new ChannelParameters());
            }
        }

        public List<ChannelParameters> Channels { get; } = new List<ChannelParameters>();

        /// <summary>Reads the parameters from the file in the folder; no channels when there is no file.</summary>
        public static MultiChannelPreprocessParameters ReadFromFile(string folder)
        {
            var parameters = new MultiChannelPreprocessParameters(0);
            string path = Path.Combine(folder, FileName);
            if (File.Exists(path))
            {
                foreach (XElement channel in XDocument.Load(path).Root.Elements("Channel"))
                {
                    parameters.Channels.Add(new ChannelParameters
                    {
                        Guid = Guid.Parse((string)channel.Attribute("Guid")),
                        IsVisible = (bool)channel.Attribute("IsVisible"),
                        CameraScale = (double)channel.Attribute("CameraScale"),
                        PixelMin = (double)channel.Attribute("PixelMin"),
                        PixelMax = (double)channel.Attribute("PixelMax")
                    });
                }
            }
            return parameters;
        }

        public void WriteToFile(string folder)
        {
            Directory.CreateDirectory(folder);
            var root = new XElement("PreprocessParameters", Channels.Select(channel => new XElement("Channel",
                new XAttribute("Guid", channel.Guid),
                new XAttribute("IsVisible", channel.IsVisible),
                new XAttribute("CameraScale", channel.CameraScale.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("PixelMin", channel.PixelMin.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("PixelMax", channel.PixelMax.ToString(CultureInfo.InvariantCulture)))));
            new XDocument(root).Save(Path.Combine(folder, FileName));
        }
    }
}
