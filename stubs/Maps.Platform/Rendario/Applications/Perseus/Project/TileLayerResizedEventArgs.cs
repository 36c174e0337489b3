// Stand-in for the application core's notice that a tile set got other numbers of columns and rows.
using System;

namespace Rendario.Applications.Perseus.Project
{
    public class TileLayerResizedEventArgs : EventArgs
    {
        public TileLayerResizedEventArgs(uint columns, uint rows)
        {
            Columns = columns;
            Rows = rows;
        }

        public uint Columns { get; }

        public uint Rows { get; }
    }
}
