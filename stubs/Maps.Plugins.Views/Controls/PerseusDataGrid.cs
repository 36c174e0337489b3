// Stand-in for the plug-in framework's data grid: a data grid.
using System.Windows.Controls;

namespace Maps.Plugins.Views.Controls
{
    public class PerseusDataGrid : DataGrid
    {
    }
}
