// Stand-in for the application core's store of a tile layer's stitching data: an XML file (stitching.xml) in the layer's tile folder with the tile set's image folder, its tiles and their places, and the tiles' registrations.
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Rendario.Stitching.Types;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// Saving builds the XML while holding the data's SyncObject lock. Tiles without a position are
    /// saved without X and Y, and loading leaves them unplaced. Registrations are keyed by row,
    /// column and adjacent position, and their enums are stored by name and parsed back.
    /// </summary>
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
                XElement root = XElement.Load(file);
                XElement tileSet = root.Element("TileSet");
                if (tileSet != null)
                {
                    data.TileSet = new TileSet((string)tileSet.Attribute("ImageFolder"));
                    foreach (XElement tile in tileSet.Elements("Tile"))
                    {
                        Tile stitchingTile = data.TileSet.Tiles[(int)tile.Attribute("Row"), (int)tile.Attribute("Column")];
                        stitchingTile.ImageFileName = (string)tile.Attribute("Image");
                        if (tile.Attribute("X") != null)
                        {
                            stitchingTile.Position = new PointF((float)tile.Attribute("X"), (float)tile.Attribute("Y"));
                        }
                    }
                }
                foreach (XElement registration in root.Elements("Registration"))
                {
                    data.Registrations.Add((int)registration.Attribute("Row"), (int)registration.Attribute("Column"), (AdjacentPosition)System.Enum.Parse(typeof(AdjacentPosition), (string)registration.Attribute("Position")),
                        new TileRegistration(new PointF((float)registration.Attribute("X"), (float)registration.Attribute("Y")), (double)registration.Attribute("Score"),
                            (TileRegistrationMethod)System.Enum.Parse(typeof(TileRegistrationMethod), (string)registration.Attribute("Method"))) { IsValid = (bool)registration.Attribute("IsValid") });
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
                            new XAttribute("Image", tile.ImageFileName ?? string.Empty),
                            tile.Position == null ? null : new[] { new XAttribute("X", tile.Position.Value.X), new XAttribute("Y", tile.Position.Value.Y) }))));
                }
                root.Add(data.Registrations.All.Select(pair => new XElement("Registration",
                    new XAttribute("Row", pair.Key.Row),
                    new XAttribute("Column", pair.Key.Column),
                    new XAttribute("Position", pair.Key.Position),
                    new XAttribute("X", pair.Value.RelativePosition.X),
                    new XAttribute("Y", pair.Value.RelativePosition.Y),
                    new XAttribute("Score", pair.Value.Score),
                    new XAttribute("Method", pair.Value.RegistrationMethod),
                    new XAttribute("IsValid", pair.Value.IsValid))));
            }
            Directory.CreateDirectory(folder);
            root.Save(Path.Combine(folder, FileName));
        }
    }
}
