// Stand-in for the application core's store of a tile layer's stitching data: an XML file (stitching.xml) in the layer's tile folder with the tile set's image folder and its tiles.
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Rendario.Stitching.Types;

namespace Rendario.Applications.Perseus.Project
{
    public static class StitchingDataStoreManager
    {
        private const string FileName = "stitching.xml";

        /// <summary>The layer's saved data; data with no tile set when none was saved.</summary>
        public static StitchingDataStore LoadTileLayerStitchData(TileLayer tileLayer, string projectFolder)
        {
            StitchingDataStore data = new StitchingDataStore();
            string file = Path.Combine(tileLayer.GetTilesLocation(projectFolder), FileName);
            if (File.Exists(file))
            {
                XElement tileSet = XElement.Load(file).Element("TileSet");
                if (tileSet != null)
                {
                    data.TileSet = new TileSet((string)tileSet.Attribute("ImageFolder"));
                    foreach (XElement tile in tileSet.Elements("Tile"))
                    {
                        data.TileSet.Tiles[(int)tile.Attribute("Row"), (int)tile.Attribute("Column")].ImageFileName = (string)tile.Attribute("Image");
                    }
                }
            }
            return data;
        }

        public static void SaveTileLayerStitchData(TileLayer tileLayer, StitchingDataStore data, string projectFolder)
        {
            string folder = tileLayer.GetTilesLocation(projectFolder);
            XElement root = new XElement("StitchingData");
            lock (data.SyncObject)
            {
                if (data.TileSet != null)
                {
                    root.Add(new XElement("TileSet",
                        new XAttribute("ImageFolder", data.TileSet.TileImageFolder ?? string.Empty),
                        data.TileSet.Tiles.All.Select(tile => new XElement("Tile",
                            new XAttribute("Row", tile.Row),
                            new XAttribute("Column", tile.Column),
                            new XAttribute("Image", tile.ImageFileName ?? string.Empty)))));
                }
            }
            Directory.CreateDirectory(folder);
            root.Save(Path.Combine(folder, FileName));
        }
    }
}
