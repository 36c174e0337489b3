// Stand-in for the application core's measurement: the points it was drawn through.
using System.Collections.Generic;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Project
{
    public class Measurement
    {
        public Measurement(IList<PointLength> pointList)
        {
            PointList = pointList;
        }

        /// <summary>The points on the stage: two for a line or ruler, three for an angle (the middle one is its vertex).</summary>
        public IList<PointLength> PointList { get; }
    }
}
