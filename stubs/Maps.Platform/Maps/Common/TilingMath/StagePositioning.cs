// Stand-in for the plug-in framework's tile grid geometry: where each tile of a tile set lies on the stage, how many tiles cover a length, and rotation of offsets for the scan rotation.
using System;
using Rendario.Applications.SAL;
using Rendario.Types;

namespace Maps.Common.TilingMath
{
    public class StagePositioning
    {
        private readonly PointLength origin;
        private readonly uint columns;
        private readonly uint rows;
        private readonly Length tileWidth;
        private readonly Length tileHeight;
        private readonly double overlapHorizontal;
        private readonly double overlapVertical;

        /// <summary>origin is the centre of the grid; overlaps are in percent of a tile.</summary>
        public StagePositioning(PointLength origin, uint columns, uint rows, Length tileWidth, Length tileHeight, Percentage overlapHorizontal, Percentage overlapVertical)
        {
            this.origin = origin;
            this.columns = columns;
            this.rows = rows;
            this.tileWidth = tileWidth;
            this.tileHeight = tileHeight;
            this.overlapHorizontal = overlapHorizontal.RawValue / 100;
            this.overlapVertical = overlapVertical.RawValue / 100;
        }

        /// <summary>The tile's area, placed by its top-left corner (stage Y grows upward); column 0, row 0 is the top-left tile.</summary>
        public RectangleLength GetTileArea_IgnoreScanRotation(uint column, uint row)
        {
            double stepX = tileWidth.RawValue * (1 - overlapHorizontal);
            double stepY = tileHeight.RawValue * (1 - overlapVertical);
            double left = origin.X.RawValue - (tileWidth.RawValue + stepX * (columns - 1)) / 2;
            double top = origin.Y.RawValue + (tileHeight.RawValue + stepY * (rows - 1)) / 2;
            return new RectangleLength(new Length(left + column * stepX), new Length(top - row * stepY), tileWidth, tileHeight);
        }

        /// <summary>The fewest tiles of the given length, overlapping by overlap percent, that cover totalLength.</summary>
        public static uint GetTileCount(Length tileLength, Length totalLength, Percentage overlap)
        {
            double step = tileLength.RawValue * (1 - overlap.RawValue / 100);
            if (totalLength.RawValue <= 0 || step <= 0)
            {
                return 0;
            }
            return (uint)Math.Max(0, Math.Ceiling((totalLength.RawValue - tileLength.RawValue) / step - 1e-9) + 1);
        }

        /// <summary>Turns point about center by the scan rotation.</summary>
        public static PointLength RotateForScanRotation(PointLength center, Angle scanRotation, PointLength point)
        {
            return Rotate(center, scanRotation.RawValue, point);
        }

        /// <summary>Turns point about center against the scan rotation.</summary>
        public static PointLength RotateAgainstScanRotation(PointLength center, Angle scanRotation, PointLength point)
        {
            return Rotate(center, -scanRotation.RawValue, point);
        }

        private static PointLength Rotate(PointLength center, double radians, PointLength point)
        {
            double dx = point.X.RawValue - center.X.RawValue;
            double dy = point.Y.RawValue - center.Y.RawValue;
            double cos = Math.Cos(radians);
            double sin = Math.Sin(radians);
            return new PointLength(new Length(center.X.RawValue + dx * cos - dy * sin), new Length(center.Y.RawValue + dx * sin + dy * cos));
        }
    }
}
