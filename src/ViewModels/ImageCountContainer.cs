namespace Maps.UI.ViewModels
{
    /// <summary>
    /// Encapsulation of an ImageCount and TileCount
    /// </summary>
    public struct ImageCountContainer
    {
        /// <summary>
        /// Cummulated Images (exposures if possible) count
        /// </summary>
        public int ImageCount;

        /// <summary>
        /// Cummulated Tile (z-plane x color exposure) count
        /// </summary>
        public int TileCount;
    }
}
