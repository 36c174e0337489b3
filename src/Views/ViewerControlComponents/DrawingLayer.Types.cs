using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Project.ViewTransform;
using Rendario.Imaging.DisplayClient;
using Maps.Common.Types;
using Maps.Common.Various;
using Maps.UI.ViewModels;
using Decimal = Maps.Common.Types.Decimal;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using WinPoint = System.Windows.Point;

namespace Maps.UI.Views.ViewerControlComponents
{
    public partial class DrawingLayer : InputOutputLayer, IDisposable
    {
        public partial class MeasurementDrawnEventArgs : EventArgs
        {
            public MeasurementDrawnEventArgs() { }
        }

        /// <summary>
        /// Enum for the mouse function state.
        /// </summary>
        public enum Functions
        {
            /// <summary>
            /// The mouse is currently doing nothing.
            /// </summary>
            None = 0,
            /// <summary>
            /// The mouse is currently dragging or resizing an annotation
            /// </summary>
            MoveResize = 1,
            /// <summary>
            /// The mouse is creating new tiles.
            /// </summary>
            CreateTiles = 2,
            /// <summary>
            /// The mouse is using a pen to paint new tiles.
            /// </summary>
            StampTiles = 3,
            /// <summary>
            /// The mouse is creating an oval for tile generation.
            /// </summary>
            CreateTileOval = 4,
            /// <summary>
            /// The mouse is making a ruler.
            /// </summary>
            DrawRuler = 5,
            /// <summary>
            /// The mouse is creating an annotation.
            /// </summary>
            CreateAnnotation = 6,
            /// <summary>
            /// The mouse is creating a region.
            /// </summary>
            SelectRegion = 7,
            /// <summary>
            /// The mouse is selecting, dragging, or editing a region.
            /// </summary>
            MoveResize_SelectRegion = 8,
            /// <summary>
            /// Freehand drawing 
            /// </summary>
            FreeHandAreaDraw = 9,
            /// <summary>
            /// FreeHand draw
            /// </summary>
            FreeHandDraw = 10,
            SelectPoint = 11,

            AngleMeasure = 12,

            DrawLine = 13,

            LineSelect = 14,
            DrawingCreateTiles = 15,
            DrawingCreateEllipseTiles = 16,
            // Area selection and moving an image are the region and move/resize functions.
            AreaSelect = SelectRegion,
            MoveImage = MoveResize
        }

        /// <summary>
        /// The functions the viewer binds to mouse buttons, by the tool they serve.
        /// </summary>
        public enum MouseFunctions
        {
            Ruler = Functions.DrawRuler,
            AngleMeasurement = Functions.AngleMeasure,
            AddTileSet = Functions.DrawingCreateTiles,
            AddStampTileSet = Functions.StampTiles,
            AddAOI = Functions.CreateAnnotation,
            LineSelect = Functions.LineSelect,
            Line = Functions.DrawLine,
            AreaSelect = Functions.AreaSelect,
            FreeHandSelect = Functions.FreeHandAreaDraw,
            FreeHandSelectPath = Functions.FreeHandDraw,
            AddCircularTileSet = Functions.DrawingCreateEllipseTiles,
            SelectPoint = Functions.SelectPoint
        }

        internal enum InvalidatedContent
        {
            None = 0,

            All = 1,

            HighlightFov = 2,
        }
        private delegate void VoidDelegate();
    }

    #region Maps.Common.Types.Geometry

    #region Line

    /// <summary>
    /// Represents a line in a plane.
    /// </summary>
    public struct Line
    {
        /// <summary>
        /// An empty line, that doesn't contain anything at all.
        /// </summary>
        public static Line Empty;

        /// <summary>
        /// Line.Empty is the default struct, with both points at (0,0).
        /// </summary>
        private PointF p1;
        private PointF p2;

        #region Constructors

        public Line(PointF p1, PointF p2)
        {
            this.p1 = p1;
            this.p2 = p2;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// The first point of the Line.
        /// </summary>
        public PointF P1
        {
            get { return p1; }
            set { p1 = value; }
        }
        /// <summary>
        /// The second point of the Line.
        /// </summary>
        public PointF P2
        {
            get { return p2; }
            set { p2 = value; }
        }

        public float X1
        {
            get { return p1.X; }
            // p1 is a field, so assigning p1.X changes the stored point in place.
            set { p1.X = value; }
        }

        public float X2
        {
            get { return p2.X; }
            set { p2.X = value; }
        }

        public float Y1
        {
            get { return p1.Y; }
            set { p1.Y = value; }
        }

        public float Y2
        {
            get { return p2.Y; }
            set { p2.Y = value; }

        }
        #endregion Properties
    }

    #endregion Line

    #region Polygon

    /// <summary>
    /// A Polygon of points. Unlike a <see cref="System.Windows.Media.GeometryGroup"/>,
    /// the sides of the polygon are absolutely straight, and each point is always a corner.
    /// </summary>
    public struct Polygon : IEnumerable<PointF>
    {
        private PointF[] points;

        #region Constructors

        public Polygon(PointF[] points)
        {
            this.points = points;
        }

        #endregion Constructors

        #region Properties

        public PointF[] Points
        {
            get { return points; }
            set { points = value; }
        }

        public int Length
        {
            // Throws on a default Polygon, whose array is null.
            get { return points.Length; }
        }

        #endregion Properties

        #region Implicit Operators

        public PointF this[int index]
        {
            get { return points[index]; }
            set { points[index] = value; }
        }

        /// <summary>
        /// Both conversions share the same array, so writes through one are seen by the other.
        /// </summary>
        public static implicit operator PointF[](Polygon polygon)
        {
            return polygon.points;
        }

        public static implicit operator Polygon(PointF[] points)
        {
            return new Polygon(points);
        }

        #endregion Implicit Operators

        #region IEnumerable<PointF> Members

        IEnumerator<PointF> IEnumerable<PointF>.GetEnumerator()
        {
            return ((IEnumerable<PointF>)points).GetEnumerator();
        }

        #endregion IEnumerable<PointF> Members

        #region IEnumerable Members

        public System.Collections.IEnumerator GetEnumerator()
        {
            return points.GetEnumerator();
        }

        #endregion IEnumerable Members

        // Extra Methods

        public static Polygon FromRectangle(Rectangle rect)
        {
            // Corners go top-left, top-right, bottom-right, bottom-left. Right and Bottom equal X
            // + Width and Y + Height.
            return new Polygon(new PointF[] {
                new PointF(rect.Left, rect.Top),
                new PointF(rect.Right, rect.Top),
                new PointF(rect.Right, rect.Bottom),
                new PointF(rect.Left, rect.Bottom),
            });
        }
    }

    #endregion Polygon

    #region Geometry

    /// <summary>
    /// Class containing geometry calculations.
    /// </summary>
    public static class Geometry
    {
        /// <summary>
        /// Get the intersection points (between 0 and 2) of the given sement and the rectangle.
        /// </summary>
        /// <param name="start">Segment start point.</param>
        /// <param name="end">Segment end point.</param>
        /// <param name="rectangle">Rectangle.</param>
        /// <returns>The intersection points.</returns>
        public static WinPoint[] IntersectionPointsOf(WinPoint start, WinPoint end, Rectangle rectangle)
        {
            // Collects at most two points. Endpoints inside the rectangle come first, then sides
            // in the order top, right, bottom, left, stopping once two points are found. Adjacent
            // sides share corners, so a segment through a corner can add the same point twice.
            List<WinPoint> intersectionPoints = new List<WinPoint>();

            // One point might be inside the rectangle
            if (rectangle.Contains(new Point((int)Math.Round(start.X), (int)Math.Round(start.Y))))
                intersectionPoints.Add(new WinPoint(start.X, start.Y));
            // Endpoints are rounded to whole pixels before testing. Rectangle.Contains excludes
            // the Right and Bottom edges, so an endpoint lying on those edges is not added here.
            if (rectangle.Contains(new Point((int)Math.Round(end.X), (int)Math.Round(end.Y))))
                intersectionPoints.Add(new WinPoint(end.X, end.Y));

            // Top side
            if (intersectionPoints.Count < 2)
            {
                WinPoint? point = IntersectionPointsOf(start, end, new WinPoint(rectangle.Left, rectangle.Top), new WinPoint(rectangle.Right, rectangle.Top));
                if (point != null) intersectionPoints.Add(new WinPoint(point.Value.X, point.Value.Y));
            }
            // Right side
            if (intersectionPoints.Count < 2)
            {
                WinPoint? point = IntersectionPointsOf(start, end, new WinPoint(rectangle.Right, rectangle.Top), new WinPoint(rectangle.Right, rectangle.Bottom));
                if (point != null) intersectionPoints.Add(new WinPoint(point.Value.X, point.Value.Y));
            }
            // Bottom side
            if (intersectionPoints.Count < 2)
            {
                WinPoint? point = IntersectionPointsOf(start, end, new WinPoint(rectangle.Right, rectangle.Bottom), new WinPoint(rectangle.Left, rectangle.Bottom));
                if (point != null) intersectionPoints.Add(new WinPoint(point.Value.X, point.Value.Y));
            }
            // Left side
            if (intersectionPoints.Count < 2)
            {
                WinPoint? point = IntersectionPointsOf(start, end, new WinPoint(rectangle.Left, rectangle.Bottom), new WinPoint(rectangle.Left, rectangle.Top));
                if (point != null) intersectionPoints.Add(new WinPoint(point.Value.X, point.Value.Y));
            }

            return intersectionPoints.ToArray();

        }

        public static WinPoint? IntersectionPointsOf(WinPoint l1point1, WinPoint l1point2, WinPoint l2point1, WinPoint l2point2)
        {
            // Each segment is written as A x + B y = C. Example: (0,0)-(2,2) and (0,2)-(2,0) give
            // A1=2, B1=-2, C1=0, A2=-2, B2=-2, C2=-4 and denominator -8, so the result is (1,1).
            double A1 = l1point2.Y - l1point1.Y;
            double B1 = l1point1.X - l1point2.X;
            double C1 = A1 * l1point1.X + B1 * l1point1.Y;

            double A2 = l2point2.Y - l2point1.Y;
            double B2 = l2point1.X - l2point2.X;
            double C2 = A2 * l2point1.X + B2 * l2point1.Y;

            double denominator = A1 * B2 - A2 * B1;

            // A denominator near zero means parallel or collinear segments. These return null even
            // when they overlap.
            if (Decimal.DoubleEqualsWithDelta(denominator, 0))
            {
                return null;
            }
            else
            {
                double intersectX = (B2 * C1 - B1 * C2) / denominator;
                double intersectY = (A1 * C2 - A2 * C1) / denominator;

                // Compare with some delta because of precision issues
                double delta = 0.01;

                // Compare if intersectX and intersectY are outside line1 and line2
                double lineMinX = Math.Min(l1point1.X, l1point2.X) - delta;
                double lineMaxX = Math.Max(l1point1.X, l1point2.X) + delta;
                double lineMinY = Math.Min(l1point1.Y, l1point2.Y) - delta;
                double lineMaxY = Math.Max(l1point1.Y, l1point2.Y) + delta;

                // The infinite lines meet at this point, but it counts only if it lies within both
                // segments' bounding boxes, widened by delta.
                if (lineMinX > intersectX || lineMaxX < intersectX || lineMinY > intersectY || lineMaxY < intersectY)
                    return null;

                lineMinX = Math.Min(l2point1.X, l2point2.X) - delta;
                lineMaxX = Math.Max(l2point1.X, l2point2.X) + delta;
                lineMinY = Math.Min(l2point1.Y, l2point2.Y) - delta;
                lineMaxY = Math.Max(l2point1.Y, l2point2.Y) + delta;

                if (lineMinX > intersectX || lineMaxX < intersectX || lineMinY > intersectY || lineMaxY < intersectY)
                    return null;

                return new WinPoint(intersectX, intersectY);
            }
        }
        /// <summary>
        /// Finds whether a Line intersets a Polygon. The method works for any 
        /// Polygon, not just those with 4 points.
        /// </summary>
        /// <param name="line">The Line to test for.</param>
        /// <param name="polygon">The Polygon to test against.</param>
        /// <returns>Zero if the Line does not intersect the Polygon at all,
        /// or 1 if it has atleast 1 point of intersection.</returns>
        public static Intersection IntersectionOf(Line line, Polygon polygon)
        {
            // No points gives None. A single point reduces to a point-on-line test.
            if (polygon.Length == 0)
                return Intersection.None;
            if (polygon.Length == 1)
                return IntersectionOf(polygon[0], line);

            bool onEdge = false;
            for (int i = 0; i < polygon.Length; i++)
            {
                // j wraps to 0, so the closing edge from the last point to the first is tested as
                // well.
                int j = (i + 1) % polygon.Length;
                Intersection currentResult = IntersectionOf(line, new Line(polygon[i], polygon[j]));
                if (currentResult == Intersection.Intersection)
                    return currentResult;
                else if (currentResult == Intersection.Tangent)
                    onEdge = true;
            }
            // No edge was crossed, so the line lies either wholly inside or wholly outside.
            // Testing P1 for containment tells the two apart.
            return onEdge ? Intersection.Tangent : IntersectionOf(line.P1, polygon);
        }

        /// <summary>
        /// Finds whether a Line intersets a Polygon. The method works for any 
        /// Polygon, not just those with 4 points.
        /// </summary>
        /// <param name="point">The Point to test for.</param>
        /// <param name="polygon">The Polygon to test against.</param>
        /// <returns>Zero if the Point does not intersect the Polygon at all,
        /// or 1 if it has atleast 1 point of intersection.</returns>
        public static Intersection IntersectionOf(PointF point, Polygon polygon)
        {
            switch (polygon.Length)
            {
                case 0:
                    return Intersection.None;
                case 1:
                    // A one-point polygon only touches the point. It never contains it.
                    if (Decimal.FloatEqualsWithPrecision(polygon[0].X, point.X, 4) &&
                        Decimal.FloatEqualsWithPrecision(polygon[0].Y, point.Y, 4))
                        return Intersection.Tangent;
                    else
                        return Intersection.None;
                case 2:
                    // Two points are treated as a segment, so the result can only be Tangent or
                    // None.
                    return IntersectionOf(point, new Line(polygon[0], polygon[1]));
                default:
                    PointF p1 = polygon[0];

                    if (point == p1)
                        return Intersection.Tangent;

                    int pointCount = polygon.Length;

                    int hitCount = 0;

                    // Ray cast from the point toward +X. The loop runs to pointCount so that i %
                    // pointCount gives the closing edge back to polygon[0].
                    for (int i = 1; i <= pointCount; i++)
                    {
                        PointF p2 = polygon[i % pointCount];
                        if (point == p2)
                            return Intersection.Tangent;
                        else
                        {
                            // The Y range is open below and closed above. A vertex shared by two
                            // edges is therefore counted once, so a ray through a vertex does not
                            // flip the parity twice.
                            if (point.Y > Math.Min(p1.Y, p2.Y))
                            {
                                if (point.Y <= Math.Max(p1.Y, p2.Y))
                                {
                                    if (point.X <= Math.Max(p1.X, p2.X))
                                    {
                                        // Horizontal edges are skipped. A ray along them would
                                        // cross no edge or lie on it.
                                        if (!Decimal.FloatEqualsWithDelta(p1.Y, p2.Y))
                                        {
                                            double xinters = (point.Y - p1.Y) * (p2.X - p1.X) / (p2.Y - p1.Y) + p1.X;
                                            // A vertical edge counts whenever the point is at or
                                            // left of it, without using xinters.
                                            if (Decimal.FloatEqualsWithDelta(p1.X, p2.X) || point.X <= xinters)
                                                hitCount++;
                                        }
                                    }
                                }
                            }
                        }
                        p1 = p2;
                    }
                    // An odd number of crossings means inside. Only a point exactly equal to a
                    // vertex gives Tangent.
                    if (hitCount % 2 != 1)
                    {
                        return Intersection.None;
                    }
                    return Intersection.Containment;
            }
        }

        /// <summary>
        /// Finds whether a Point lies on a Line.
        /// </summary>
        /// <param name="point">The Point to test for.</param>
        /// <param name="line">The Line to test against.</param>
        /// <returns>Zero if the Point does not lie on the Line at all,
        /// or 1 if it has atleast 1 point of intersection.</returns>
        public static Intersection IntersectionOf(PointF point, Line line)
        {
            float minY = Math.Min(line.Y1, line.Y2);
            float maxY = Math.Max(line.Y1, line.Y2);
            bool yIntersection = point.Y >= minY && point.Y <= maxY;

            // A vertical line is handled separately to avoid dividing by zero when computing the
            // slope.
            if (Decimal.FloatEqualsWithDelta(line.X1, line.X2))
                return (Decimal.FloatEqualsWithDelta(point.X, line.X1) &&
                    yIntersection) ? Intersection.Tangent : Intersection.None;

            // Example: line (0,0)-(4,2) and point (2,1) give div 0.5, and both 0 - 1 and 0.5 * (0
            // - 2) equal -1, so the result is Tangent.
            float div = (line.Y2 - line.Y1) / (line.X2 - line.X1);
            return (Decimal.FloatEqualsWithDelta(line.Y1 - point.Y, div * (line.X1 - point.X)) &&
                yIntersection && point.X >= Math.Min(line.X1, line.X2) &&
                point.X <= Math.Max(line.X1, line.X2)) ? Intersection.Tangent : Intersection.None;
        }

        /// <summary>
        /// Finds whether two Line's intersect eachother.
        /// </summary>
        /// <returns>Zero if the Line does not intersect the Line at all,
        /// or 1 if it has atleast 1 point of intersection.</returns>
        public static Intersection IntersectionOf(Line line1, Line line2)
        {
            // A zero-length line on either side gives None before any endpoint test, so a line
            // that is a single point never intersects.
            if ((Decimal.FloatEqualsWithDelta(line1.X1, line1.X2) &&
                Decimal.FloatEqualsWithDelta(line1.Y1, line1.Y2)) ||
                (Decimal.FloatEqualsWithDelta(line2.X1, line2.X2) &&
                Decimal.FloatEqualsWithDelta(line2.Y1, line2.Y2)))
                return Intersection.None;
            // One of the lines is a point, the other might be a single point;

            if (Decimal.FloatEqualsWithDelta(line1.X1, line2.X1) &&
                Decimal.FloatEqualsWithDelta(line1.Y1, line2.Y1) ||
                Decimal.FloatEqualsWithDelta(line1.X2, line2.X1) &&
                Decimal.FloatEqualsWithDelta(line1.Y2, line2.Y1))
                return Intersection.Intersection;
            if (Decimal.FloatEqualsWithDelta(line1.X1, line2.X2) &&
                Decimal.FloatEqualsWithDelta(line1.Y1, line2.Y2) ||
                Decimal.FloatEqualsWithDelta(line1.X2, line2.X2) &&
                Decimal.FloatEqualsWithDelta(line1.Y2, line2.Y2))
                return Intersection.Intersection;

            // Line is a struct passed by value, so these shifts change only local copies and never
            // the caller's lines. Order matters: line1.X1 and line1.Y1 are never shifted, so every
            // later subtraction uses the original first point and line1.P1 ends up as the origin.
            line1.X2 -= line1.X1;
            line1.Y2 -= line1.Y1;
            line2.X1 -= line1.X1;
            line2.Y1 -= line1.Y1;
            line2.X2 -= line1.X1;
            line2.Y2 -= line1.Y1;

            float len = (float)Math.Sqrt(line1.X2 * line1.X2 + line1.Y2 * line1.Y2);
            float cos = line1.X2 / len;
            float sin = line1.Y2 / len;

            // Rotates line2 by minus line1's angle so that line1 lies on the positive X axis from
            // 0 to len. d holds the new X because the old X1 is still needed to compute the new
            // Y1.
            float d = line2.X1 * cos + line2.Y1 * sin;

            line2.Y1 = line2.Y1 * cos - line2.X1 * sin;
            line2.X1 = d;

            d = line2.X2 * cos + line2.Y2 * sin;
            line2.Y2 = line2.Y2 * cos - line2.X2 * sin;
            line2.X2 = d;

            // Both ends on the same side of line1's axis means no crossing. Y equal to 0 counts
            // with the positive side, so touching line1 with one end while the other end lies
            // above returns None.
            if (line2.Y1 < 0 && line2.Y2 < 0 || line2.Y1 >= 0 && line2.Y2 >= 0)
                return Intersection.None;

            // X where line2 crosses Y = 0. Example: line1 (0,0)-(4,0) and line2 (2,-1)-(2,1) give
            // len 4 and m = 2 + 0 * 1 / 2 = 2, which lies in [0, 4], so the result is
            // Intersection.
            double m = line2.X2 + (line2.X1 - line2.X2) * line2.Y2 / (line2.Y2 - line2.Y1);

            if (m < 0 || m > len)
                return Intersection.None;

            return Intersection.Intersection;
        }

        /// <summary>
        /// Finds whether two Polygons intersect eachother.
        /// </summary>
        /// <returns>Zero if the Polygons do not intersect each other at all,
        /// or 1 if they have atleast 1 point of intersection.</returns>
        public static Intersection IntersectionOf(Polygon poly1, Polygon poly2)
        {
            Intersection result = Intersection.None;
            // Edges run from each point to the next, and the last point joins back to the first.
            // The loop ends at the first Intersection. Tangent results are ignored, but a
            // Containment result is kept.
            for (int i = 0; i < poly1.Length && result != Intersection.Intersection; ++i)
            {
                Intersection currentResult = IntersectionOf(new Line(poly1[i], poly1[(i + 1) % poly1.Length]), poly2);
                if (currentResult != Intersection.None && currentResult != Intersection.Tangent)
                    result = currentResult;
            }

            return result;
        }
    }

    #endregion Geometry

    #endregion Maps.Common.Types.GeometryRO

    /// <summary>
    /// A layer that determines which visible layers lie under the cursor.
    /// </summary>
    public class HitTestLayer : InputLayer
    {
        private readonly ViewportTransform viewportTransform;

        public IList<ILayer> AllLayers { get; set; }
        public event HitsChanged HitsChangedEvent;

        public List<IVisibleLayer> HitLayers { get; set; }
        public ILayer HitTopLayer
        {
            get
            {
                if (HitLayers.Count > 0)
                {
                    return HitLayers[0];
                }
                return null;
            }
        }

        public HitTestLayer(ViewportTransform viewportTransform)
        {
            this.viewportTransform = viewportTransform;
        }

        /// <summary>
        /// Sets the cursor for the layer.
        /// </summary>
        public override Cursor OnSetCursor(ILayerMgrInternal mgr, Rectangle client, Point point, int index)
        {
            // Hit testing runs on each cursor query. The cursor returned is the base one.
            TestLayers(point);
            return base.OnSetCursor(mgr, client, point, index);
        }

        /// <summary>
        /// Layer notification that the cursor has left the Layer bounds.
        /// </summary>
        public override void OnMouseLeave()
        {
            base.OnMouseLeave();
            // Clears the hits without raising HitsChangedEvent. The next test compares against
            // this empty list.
            HitLayers = new List<IVisibleLayer>();
        }

        private void TestLayers(Point point)
        {
            List<IVisibleLayer> hitLayers = new List<IVisibleLayer>();
            TestLayers(AllLayers, point, hitLayers);
            // HitsChangedEvent is raised only when the set or order of hits differs, not on every
            // mouse move.
            if (ChangeNeeded(hitLayers))
            {
                HitLayers = hitLayers;
                HitsChangedEvent?.Invoke();
            }
        }

        /// <summary>
        /// Compares the sequence of <c>GUIDs</c> of <paramref name="hitLayers"/> to those of the
        /// member <c>HitLayers</c> to determine whether the sequence has changed.
        /// </summary>
        /// <param name="hitLayers"></param>
        /// <returns></returns>
        private bool ChangeNeeded(List<IVisibleLayer> hitLayers)
        {
            // A null HitLayers always counts as changed, so the first test always raises
            // HitsChangedEvent.
            if (HitLayers == null || hitLayers.Count != HitLayers.Count)
            {
                return true;
            }

            for (int i = 0; i < hitLayers.Count; i++)
            {
                // Order matters: the same layers in a different order count as a change.
                if (((ILayer)HitLayers[i]).Guid != ((ILayer)hitLayers[i]).Guid)
                {
                    return true;
                }
            }

            return false;
        }

        private void TestLayers(IList<ILayer> layers, Point point, List<IVisibleLayer> hitLayers)
        {
            // Walks from the highest index down, so HitLayers[0] is the layer with the highest
            // index.
            for (int i = layers.Count - 1; 0 <= i; --i)
            {
                ILayer l = layers[i];
                // A visible group's children are tested and added before the group itself.
                // Children of a hidden group are skipped, but the group is still tested if it is
                // an IVisibleLayer.
                if (l is ILayerGroup && l.Visible)
                {
                    TestLayers(((ILayerGroup)l).Layers, point, hitLayers);
                }
                if (l is IVisibleLayer && !(l is GridSquaresLayer))
                {
                    if (TestLayer((IVisibleLayer)l, point, viewportTransform).InsideLayer)
                    { // TestLayer eventually determines whether point is in layer.
                        hitLayers.Add((IVisibleLayer)l);
                    }
                }
            }
        }

        /// <summary>
        /// Handles determining whether a click point is <c>InsideLayer</c>, and sets
        /// other information about the relative position of the point with respect to the
        /// layer being clicked.
        /// </summary>
        /// <param name="layer"></param>
        /// <param name="clickPoint"></param>
        /// <param name="viewportTransform"></param>
        /// <returns>A <c>HitTestResults</c> object that contains the results of hit testing.</returns>
        public static HitTestResults TestLayer(IVisibleLayer layer, Point clickPoint, ViewportTransform viewportTransform)
        {
            // Only InsideLayer is computed. Edge is always None.
            HitTestResults htr = new HitTestResults
            {
                Edge = EdgeMode.None
            };
            // The layer bounds are converted to view coordinates so that they match the cursor
            // position.
            FovRectangle layerBounds = layer.GetVisibleBounds();
            Polygon layerPoly = new Polygon(viewportTransform.LayerToView(layer, layerBounds).ToPointFArray());
            float maxX = -10000f;
            float minX = 10000f;
            float maxY = -10000f;
            float minY = 10000f;
            foreach (PointF point in layerPoly.Points)
            {
                if (point.X > maxX) { maxX = point.X; }
                if (point.Y > maxY) { maxY = point.Y; }
                if (point.X < minX) { minX = point.X; }
                if (point.Y < minY) { minY = point.Y; }
            }
            float width = Math.Abs(maxX - minX);
            float height = Math.Abs(maxY - minY);
            // Both width and height are under 5 view pixels. The test is reversed here: the
            // layer's centre must lie inside a 10 x 10 box around the cursor. Example: a centre at
            // (100,50) and the cursor at (104,53) give a box from (99,48) to (109,58), so the
            // layer is hit.
            if (width < 5 && height < 5)
            {
                // If the layer is really tiny, it isn't really counted as "contained", so we're manually adding in a generous tolerance for mouseover
                Polygon mousePointPoly = Polygon.FromRectangle(new Rectangle(clickPoint.X - 5, clickPoint.Y - 5, 10, 10));
                htr.InsideLayer = (Geometry.IntersectionOf(new PointF(minX + (width / 2), minY + (height / 2)), mousePointPoly) == Intersection.Containment);
            }
            else
            {
                htr.InsideLayer = (Geometry.IntersectionOf(new PointF(clickPoint.X, clickPoint.Y), layerPoly) == Intersection.Containment);
            }

            return htr;
        }
    }

    public static class InputOutputLayerExtensions
    {
        /// <summary>
        /// Cursors are created once on first request and then shared by every layer through these
        /// static fields.
        /// </summary>
        private static Cursor rotateCursor;
        private static Cursor dragCursor;
        private static Cursor createTileCursor;
        private static Cursor createAoiCursor;
        private static Cursor createZoomCursor;
        private static Cursor createImageCursor;

        private static Cursor stampTilesCursor;

        /// <summary>
        /// Gets an embedded resource version of the Rotate cursor.
        /// </summary>
        public static Cursor GetRotateCursor(this InputOutputLayer a)
        {
			if (null == rotateCursor)
			{
				rotateCursor = UnifiedUI.Forms.Assets.UUICursors.ActionRotateClockwise;
			}

			return rotateCursor;
		}

        /// <summary>
        /// Gets an embedded resource version of the drag cursor.
        /// </summary>
        public static Cursor GetDragCursor(this InputOutputLayer a)
        {
			if (null == dragCursor)
			{
				dragCursor = UnifiedUI.Forms.Assets.UUICursors.HandPan;
			}

			return dragCursor;
		}
        /// <summary>
        /// Shares dragCursor with the InputOutputLayer overload, so both return the same instance.
        /// </summary>
        public static Cursor GetDragCursor(this InputLayer a)
        {
			if (null == dragCursor)
			{
				dragCursor = UnifiedUI.Forms.Assets.UUICursors.HandPan;
			}

			return dragCursor;
		}

        /// <summary>
        /// Gets an embedded resource version of the "create tile" cursor.
        /// </summary>
        public static Cursor GetCreateTileCursor(this InputOutputLayer a)
        {
			if (null == createTileCursor)
			{
				createTileCursor = UnifiedUI.Forms.Assets.UUICursors.SelectGrid;
            }

			return createTileCursor;
		}
        public static Cursor GetStampTilesCursor(this InputOutputLayer a)
        {
			if (null == stampTilesCursor)
			{
				stampTilesCursor = InstantiateCursor("/Maps.UI;component/Views/Cursors/stamp.grid.cur");
			}

			return stampTilesCursor;
		}
        public static Cursor GetCreateAoiCursor(this InputOutputLayer a)
        {
			if (null == createAoiCursor)
			{
				createAoiCursor = UnifiedUI.Forms.Assets.UUICursors.SelectRectangle;
			}

			return createAoiCursor;
		}
        public static Cursor GetZoomCursor(this InputOutputLayer a)
        {
			if (null == createZoomCursor)
			{
				createZoomCursor = UnifiedUI.Forms.Assets.UUICursors.ToolMagnify;
			}

			return createZoomCursor;
		}
        public static Cursor GetImageCursor(this InputOutputLayer a)
        {
			if (null == createImageCursor)
			{
				createImageCursor = UnifiedUI.Forms.Assets.UUICursors.SelectImage;
			}

			return createImageCursor;
		}

        /// <summary>
        /// Returns a Cursor instance loaded from the application resource
        /// at the given relative URI.
        /// </summary>
        /// <param name="uriString">Path pointer to embedded resource cursor (*.cur file)</param>
        private static Cursor InstantiateCursor(string uriString)
        {
            // A relative pack URI resolved through the WPF application's resources. The .cur file
            // must be built into Maps.UI as a resource.
            Uri uri = new Uri(uriString, UriKind.Relative);
            return new Cursor(System.Windows.Application.GetResourceStream(uri).Stream);
        }
    }
}
