namespace Maps.UI.Views.ViewerControlComponents
{
    /// <summary>
    /// Determines how a given point is intersected.
    /// </summary>
    public enum Intersection
    {
        /// <summary>
        /// The point is not intersected.
        /// </summary>
        None,

        /// <summary>
        /// The point is an area that is tangent. (Not capable of transient points yet.)
        /// </summary>
        Tangent,

        /// <summary>
        /// The point is an area that is intersected.
        /// </summary>
        Intersection,

        /// <summary>
        /// The point is an area that is fully contained within the boundries.
        /// </summary>
        Containment
    }
}
