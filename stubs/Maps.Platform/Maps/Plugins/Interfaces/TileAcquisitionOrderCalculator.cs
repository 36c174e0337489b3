// Stand-in for the plug-in framework's tile order: lists the (column, row) cells of a grid in acquisition order.
using System.Collections.Generic;
using System.Drawing;

namespace Maps.Plugins.Interfaces
{
    public static class TileAcquisitionOrderCalculator
    {
        public static List<Point> OrderTiles(int columns, int rows, TileAcquisitionOrder order)
        {
            var cells = new List<Point>(columns * rows);
            bool byColumn = order == TileAcquisitionOrder.ColumnByColumn || order == TileAcquisitionOrder.ColumnSerpentine;
            bool serpentine = order == TileAcquisitionOrder.Serpentine || order == TileAcquisitionOrder.ColumnSerpentine;
            int lines = byColumn ? columns : rows;
            int length = byColumn ? rows : columns;
            for (int line = 0; line < lines; line++)
            {
                for (int step = 0; step < length; step++)
                {
                    int position = serpentine && line % 2 == 1 ? length - 1 - step : step;
                    cells.Add(byColumn ? new Point(line, position) : new Point(position, line));
                }
            }
            return cells;
        }
    }
}
