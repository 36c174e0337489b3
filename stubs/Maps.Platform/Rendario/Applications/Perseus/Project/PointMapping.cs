// Stand-in for the application core's alignment point pair: a point on the layer being aligned and where it belongs.
using System.Collections.Generic;
using System.Windows;

namespace Rendario.Applications.Perseus.Project
{
    public class PointMapping
    {
        public PointMapping(Point referenceD, Point microscopeD)
        {
            ReferenceD = referenceD;
            MicroscopeD = microscopeD;
        }

        /// <summary>From a pair whose key is the layer point and whose value is its target.</summary>
        public PointMapping(KeyValuePair<Point, Point> pair)
            : this(pair.Key, pair.Value)
        {
        }

        /// <summary>The point on the layer being aligned, in meters.</summary>
        public Point ReferenceD { get; }

        /// <summary>The point it is moved to, in meters.</summary>
        public Point MicroscopeD { get; }
    }
}
