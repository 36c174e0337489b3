// Stand-in for the application core's group of preview layers (quick images shown before a tile set is acquired).
using System.IO;
using System.Linq;

namespace Rendario.Applications.Perseus.Project
{
    public class PreviewLayer : LayerGroup
    {
        /// <summary>Removes the preview layers and deletes their folders in the project folder.</summary>
        public void Clear(string projectFolder)
        {
            foreach (ILayer layer in Layers.ToList())
            {
                string folder = Path.Combine(projectFolder, layer.ProjectFileSystemPath);
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
                Layers.Remove(layer);
            }
        }
    }
}
