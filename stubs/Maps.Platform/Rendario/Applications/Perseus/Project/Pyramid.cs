// Stand-in for the application core's pyramid helpers, reached as Pyramid.Utilities.
using System.Linq;
using System.Windows;

namespace Rendario.Applications.Perseus.Project
{
    public static class Pyramid
    {
        public static class Utilities
        {
            /// <summary>True when every corner of polygon A lies inside polygon B and no edges of the two cross.</summary>
            public static bool IsPolygonAFullyContainedInPolygonB(Point[] polygonA, Point[] polygonB)
            {
                if (polygonA.Length == 0 || polygonB.Length < 3 || !polygonA.All(point => Contains(polygonB, point)))
                {
                    return false;
                }
                for (int i = 0; i < polygonA.Length; i++)
                {
                    for (int j = 0; j < polygonB.Length; j++)
                    {
                        if (Cross(polygonA[i], polygonA[(i + 1) % polygonA.Length], polygonB[j], polygonB[(j + 1) % polygonB.Length]))
                        {
                            return false;
                        }
                    }
                }
                return true;
            }

            /// <summary>True when the polygons overlap: an edge of one crosses the other, or one holds a corner of the other.</summary>
            public static bool ArePolygonsIntersecting(Point[] polygonA, Point[] polygonB)
            {
                if (polygonA.Length == 0 || polygonB.Length == 0)
                {
                    return false;
                }
                for (int i = 0; i < polygonA.Length; i++)
                {
                    for (int j = 0; j < polygonB.Length; j++)
                    {
                        if (Cross(polygonA[i], polygonA[(i + 1) % polygonA.Length], polygonB[j], polygonB[(j + 1) % polygonB.Length]))
                        {
                            return true;
                        }
                    }
                }
                return (polygonB.Length > 2 && Contains(polygonB, polygonA[0])) || (polygonA.Length > 2 && Contains(polygonA, polygonB[0]));
            }

            private static bool Contains(Point[] polygon, Point point)
            {
                bool inside = false;
                for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
                {
                    if ((polygon[i].Y > point.Y) != (polygon[j].Y > point.Y)
                        && point.X < (polygon[j].X - polygon[i].X) * (point.Y - polygon[i].Y) / (polygon[j].Y - polygon[i].Y) + polygon[i].X)
                    {
                        inside = !inside;
                    }
                }
                return inside;
            }

            /// <summary>True when segments ab and cd cross at a point inside both.</summary>
            private static bool Cross(Point a, Point b, Point c, Point d)
            {
                double d1 = Side(c, d, a);
                double d2 = Side(c, d, b);
                double d3 = Side(a, b, c);
                double d4 = Side(a, b, d);
                return d1 * d2 < 0 && d3 * d4 < 0;
            }

            private static double Side(Point from, Point to, Point point)
            {
                return (to.X - from.X) * (point.Y - from.Y) - (to.Y - from.Y) * (point.X - from.X);
            }
        }
    }
}
