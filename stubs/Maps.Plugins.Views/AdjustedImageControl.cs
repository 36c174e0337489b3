// Stand-in for the plug-in framework's image control: an image.
using System.Windows.Controls;

namespace Maps.Plugins.Views
{
    public class AdjustedImageControl : Image
    {
    }
}
