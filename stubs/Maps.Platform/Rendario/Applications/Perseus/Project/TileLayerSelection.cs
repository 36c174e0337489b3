// Stand-in for the application core's selected part of a tile set: fractions of its outline and the rows and columns they cover.
namespace Rendario.Applications.Perseus.Project
{
    public class TileLayerSelection
    {
        /// <summary>Left edge as a fraction of the layer width (0 = left edge of the layer).</summary>
        public float Left { get; set; }

        public float Right { get; set; }

        /// <summary>Top edge as a fraction of the layer height (0 = top edge of the layer).</summary>
        public float Top { get; set; }

        public float Bottom { get; set; }

        public int MinColumn { get; set; }

        public int MaxColumn { get; set; }

        public int MinRow { get; set; }

        public int MaxRow { get; set; }

        /// <summary>Whether the selection covers no tile.</summary>
        public bool IsEmpty => MaxColumn < MinColumn || MaxRow < MinRow;
    }
}
