/*
 * Converts positions, sizes and rectangles between stage space, where y grows upward, and view
 * pixels, where y grows downward, using WPF Matrix transforms. Y is negated on the way into every
 * matrix and negated back on the way out. ImageTransform is the base stage-to-view matrix: either
 * a fixed one built by CreateFromStageArea or a zoom matrix that UpdateImageMediaTransform can
 * replace. The layer methods work on values multiplied by ScaleUpFactor. They build a per-layer
 * matrix from the layer rotation, its aggregated transform history and the stage rotation, then
 * place it in front of ImageTransform. Scale and viewer rotation come from the optional
 * PanAndZoomLayer when one is set, otherwise from the matrix.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Media;
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.Base.Interfaces.Extensions;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Views.Interfaces;
using Rendario.Applications.SAL;
using Rendario.Types;
using Maps.Common.Extensions;
using Maps.Common.Various;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using Length = Rendario.Types.Length;
using Angle = Rendario.Types.Angle;

namespace Maps.UI.Views.ViewerControlComponents
{
    public class ViewportTransform : IViewportTransform
    {
        public static readonly LinearUnit ScaledUnit = LinearUnit.Micrometers;
        public static readonly float ScaleUpFactor = 1e6f;

        /// <summary>
        /// The zoom matrix, set by the two-argument constructor and UpdateImageMediaTransform. It
        /// is read only while imageTransform is identity.
        /// </summary>
        private Matrix imageMediaTransform;
        /// <summary>
        /// Set only by the one-argument constructor. Elsewhere it keeps the default Matrix, which
        /// is identity, so ImageTransform falls back to imageMediaTransform.
        /// </summary>
        private readonly Matrix imageTransform;

        /// <summary>
        /// Live-viewer constructor. StageR starts at zero, and the optional pan-and-zoom layer
        /// supplies the current scale and viewer rotation.
        /// </summary>
        public ViewportTransform(Matrix zoomMatrix, PanAndZoomLayer panZoomLayer = null)
        {
            StageR = Angle.Empty;
            PanAndZoomLayer = panZoomLayer;
            imageMediaTransform = zoomMatrix;
        }

        /// <summary>
        /// ImageTransform reads the field on every call, so later conversions use the new matrix.
        /// This has no effect when a non-identity imageTransform is set.
        /// </summary>
        public void UpdateImageMediaTransform(Matrix matrix)
        {
            imageMediaTransform = matrix;
        }

        /// <summary>
        /// Fixed-transform constructor. PanAndZoomLayer stays null, so the scale is derived from
        /// this matrix and the viewer rotation is zero.
        /// </summary>
        public ViewportTransform(Matrix imageTransform)
        {
            this.imageTransform = imageTransform;
            StageR = Angle.Empty;
        }       

        /// <summary>
        /// Builds a matrix that takes stage meters to pixels of targetSize. Example with zero
        /// rotation: center (0,0), size 2 by 1 mm, target 200 by 100. The source rect is x -1000, y
        /// -500, 2000 by 1000 scaled units. The stage corner (-0.001, 0.0005) is negated to
        /// (-0.001, -0.0005), scaled to (-1000, -500), and lands on pixel (0,0).
        /// </summary>
        public static ViewportTransform CreateFromStageArea(
            PointD areaCenter, SizeLength areaSize,
            Angle areaRotation, Angle stageRotation, Size targetSize)
        {
            // Top is center plus half the height because stage y grows upward.
            var left = areaCenter.X - areaSize.Width.GetValue(LinearUnit.Meters) / 2.0;
            var right = areaCenter.X + areaSize.Width.GetValue(LinearUnit.Meters) / 2.0;
            var top = areaCenter.Y + areaSize.Height.GetValue(LinearUnit.Meters) / 2.0;
            var bottom = areaCenter.Y - areaSize.Height.GetValue(LinearUnit.Meters) / 2.0;

            var point0 = new System.Windows.Point(left, top);
            var point1 = new System.Windows.Point(right, top);
            var point2 = new System.Windows.Point(right, bottom);
            var point3 = new System.Windows.Point(left, bottom);

            var points = new[] { point0, point1, point2, point3 };

            var matrix = Matrix.Identity;
            // Only points[0], the rotated top-left corner, is used below. The width and height
            // still come from the unrotated extents.
            matrix.RotateAt(areaRotation.GetValue(AngleUnit.Degrees), areaCenter.X, areaCenter.Y);
            matrix.Transform(points);

            // The y of the corner is negated to enter the y-down space. All values are multiplied
            // by ScaleUpFactor.
            var rect = new RectangleF((float)(ScaleUpFactor * points[0].X), -(float)(ScaleUpFactor * points[0].Y),
                (float)(ScaleUpFactor * Math.Abs(right - left)), (float)(ScaleUpFactor * Math.Abs(bottom - top)));
            // Target top-left, top-right and bottom-left. The System.Drawing Matrix(rect,
            // PointF[]) constructor maps the rect's matching three corners onto these.
            var destPoints = new[] { new PointF(0, 0), new PointF(targetSize.Width, 0), new PointF(0, targetSize.Height) };

            var imageTransform = new System.Drawing.Drawing2D.Matrix(rect, destPoints).ToMediaMatrix();
            // Rotate is appended, so this rotation applies after the mapping and turns about the
            // view origin.
            imageTransform.Rotate(areaRotation.GetValue(AngleUnit.Degrees));
            // Prepending the scale makes the matrix accept meters: input is multiplied by 1e6
            // before the rect mapping runs.
            imageTransform.ScalePrepend(ScaleUpFactor, ScaleUpFactor);

            return new ViewportTransform(imageTransform) { StageR = stageRotation };
        }

        public Matrix ImageTransform
        {
            get
            {
                // An identity imageTransform means no fixed transform was given, so the zoom
                // matrix is used.
                return imageTransform.IsIdentity ? imageMediaTransform : imageTransform;
            }
        }

        private PanAndZoomLayer PanAndZoomLayer { get; set; }

        public Angle StageR { get; set; }

        public Point GetStageCenterInView()
        {
            return GetStageCenterInView(ImageTransform);
        }

        /// <summary>
        /// Maps the stage origin (0,0) and rounds it to whole pixels. Math.Round uses
        /// round-half-to-even, so 2.5 becomes 2.
        /// </summary>
        public Point GetStageCenterInView(Matrix transform)
        {
            var points = new[]
            {
                new System.Windows.Point(0.0, 0.0)
            };
            transform.Transform(points);

            return new Point((int)Math.Round(points[0].X), (int)Math.Round(points[0].Y));
        }

        /// <summary>
        /// Corners in order top-left, top-right, bottom-right, bottom-left. The bottom is Top minus
        /// Height because stage y grows upward, and each y is negated before the transform.
        /// </summary>
        public System.Windows.Point[] StageToView(RectangleLength rectangle)
        {
            var topLeft = new System.Windows.Point(rectangle.Left.RawValue, -rectangle.Top.RawValue);
            var topRight = new System.Windows.Point(rectangle.Left.RawValue + rectangle.Width.RawValue, -rectangle.Top.RawValue);
            var bottomRight = new System.Windows.Point(rectangle.Left.RawValue + rectangle.Width.RawValue, -(rectangle.Top.RawValue - rectangle.Height.RawValue));
            var bottomLeft = new System.Windows.Point(rectangle.Left.RawValue, -(rectangle.Top.RawValue - rectangle.Height.RawValue));

            var points = new[] { topLeft, topRight, bottomRight, bottomLeft };
            ImageTransform.Transform(points);
            return points;
        }

        /// <summary>
        /// Transforms the caller's array in place and returns that same array. No y negation
        /// happens here, so callers must pass y-down values.
        /// </summary>
        public System.Windows.Point[] StageToView(System.Windows.Point[] points)
        {
            ImageTransform.Transform(points);
            return points;
        }

        public System.Windows.Point StageToView(PointLength point)
        {
            return StageToView(point.X.RawValue, point.Y.RawValue);
        }

        public System.Windows.Point StageToView(System.Windows.Point point)
        {
            return StageToView(point.X, point.Y);
        }

        /// <summary>
        /// Scales width and height by the current scale alone. Rotation is ignored, so the result
        /// is an axis-aligned size.
        /// </summary>
        public SizeF StageToView(SizeLength lengthSize)
        {
            var zoom = GetCurrentScale();
            return new SizeF((float)(lengthSize.Width.RawValue * zoom), (float)(lengthSize.Height.RawValue * zoom));
        }

        public float StageToView(Length length)
        {
            var zoom = GetCurrentScale();
            return (float)(length.RawValue * zoom);
        }

        /// <summary>
        /// First rotates the position about the stage origin. The angle is the position's own R
        /// minus StageR, or just -StageR when R is absent. Example: R 30 degrees with StageR 10
        /// degrees rotates by 20 degrees.
        /// </summary>
        public System.Windows.Point StageToView(Rendario.Applications.SAL.Position stagePosition)
        {
            var stagePoints = new[]
            {
                new System.Windows.Point(stagePosition.X.Value, stagePosition.Y.Value)
            };

            var rotation = stagePosition.HasR ? stagePosition.R.GetValue(Rendario.Common.Quantities.AngleUnit.Degrees) - StageR.GetValue(AngleUnit.Degrees) : -StageR.GetValue(AngleUnit.Degrees);
            var rotationMatrix = new Matrix();
            rotationMatrix.Rotate(rotation);
            rotationMatrix.Transform(stagePoints);

            return StageToView(stagePoints[0]);
        }

        public PointD ViewToStage(Point viewPoint)
        {
            return ViewToStage(viewPoint, ImageTransform);
        }

        /// <summary>
        /// Inverts a clone, so ImageTransform is not changed. WPF Matrix.Invert throws
        /// InvalidOperationException on a singular matrix.
        /// </summary>
        public System.Windows.Point ViewToStage(System.Windows.Point point)
        {
            var copy = ImageTransform.Clone();
            copy.Invert();

            var stage = copy.Transform(point);

            // Negates y back into stage space, where y grows upward.
            return new System.Windows.Point(stage.X, -stage.Y);
        }

        public PointD ViewToStage(Point viewPoint, Matrix transform)
        {
            var copy = transform.Clone();
            copy.Invert();

            var stage = new[] { new System.Windows.Point(viewPoint.X, viewPoint.Y) };
            copy.Transform(stage);

            return new PointD(stage[0].X, -stage[0].Y);
        }

        /// <summary>
        /// Divides pixels by the current scale. With a scale of 1e5, 50 pixels gives 0.0005 m.
        /// </summary>
        public Length ViewToStage(float pixels)
        {
            var scale = GetCurrentScale();

            return new Length(pixels / scale, LinearUnit.Meters);
        }

        /// <summary>
        /// ImageTransform returns a struct copy, so inverting it here leaves the stored matrix
        /// alone.
        /// </summary>
        public PointD ViewToStageWithRotation(Point viewPoint)
        {
            var transform = ImageTransform;
            transform.Invert();

            var originalStagePoint = new[] { new System.Windows.Point(viewPoint.X, viewPoint.Y) };
            // Rotate is appended after the inverse, so the -StageR turn acts on the stage-side
            // point about the stage origin.
            transform.Rotate(-StageR.GetValue(AngleUnit.Degrees));
            transform.Transform(originalStagePoint);

            return new PointD(originalStagePoint[0].X, -originalStagePoint[0].Y);
        }

        /// <summary>
        /// Negates y on the way in. Only Y is rounded on the way out; X keeps its fraction.
        /// </summary>
        public System.Windows.Point StageToView(double x, double y)
        {
            var newPoint = new[] { new System.Windows.Point(x, -y) };
            ImageTransform.Transform(newPoint);

            return new System.Windows.Point(newPoint[0].X, Math.Round(newPoint[0].Y));
        }

        public SizeLength ViewToStage(Size viewSize)
        {
            return ViewToStage(viewSize, ImageTransform);
        }

        /// <summary>
        /// Treats the zoom as uniform and ignores rotation, so both axes are divided by the same
        /// factor.
        /// </summary>
        public SizeLength ViewToStage(Size viewSize, Matrix transform)
        {
            var zoom = ViewportTransform.GetScale(transform);

            return new SizeLength
            {
                Width = new Length(viewSize.Width / zoom, LinearUnit.Meters),
                Height = new Length(viewSize.Height / zoom, LinearUnit.Meters)
            };
        }

        public System.Windows.Point[] LayerToView(IVisibleLayer visibleLayer, PointLength[] pointLengths)
        {
            var transform = TransformForLayer(visibleLayer);

            var points = new System.Windows.Point[pointLengths.Length];
            for (var i = 0; i < pointLengths.Length; i++)
            {
                points[i] = new System.Windows.Point(ToDouble(pointLengths[i].X), ToDouble(-pointLengths[i].Y));
            }
            transform.Transform(points);

            return points;
        }

        public System.Windows.Point LayerToView(IVisibleLayer visibleLayer, PointLength pointLength)
        {
            var transform = TransformForLayer(visibleLayer);

            var points = new[] { new System.Windows.Point(ToDouble(pointLength.X), ToDouble(-pointLength.Y)) };
            transform.Transform(points);

            return points[0];
        }

        /// <summary>
        /// Corners in order top-left, top-right, bottom-right, bottom-left, with each y negated.
        /// </summary>
        public System.Windows.Point[] LayerToView(IVisibleLayer visibleLayer, FovRectangle rect)
        {
            var transform = TransformForLayer(visibleLayer);

            var points = new[]
            {
                new System.Windows.Point(ToDouble(rect.Left.ToBaseType()), ToDouble(-rect.Top.ToBaseType())),
                new System.Windows.Point(ToDouble(rect.Right.ToBaseType()), ToDouble(-rect.Top.ToBaseType())),
                new System.Windows.Point(ToDouble(rect.Right.ToBaseType()), ToDouble(-rect.Bottom.ToBaseType())),
                new System.Windows.Point(ToDouble(rect.Left.ToBaseType()), ToDouble(-rect.Bottom.ToBaseType())),
            };
            transform.Transform(points);

            return points;
        }

        /// <summary>
        /// Rotates the rectangle's corners about the origin by the rectangle angle minus StageR. It
        /// then divides by ScaleUpFactor and negates y. No image transform is applied, so the
        /// result stays in stage units.
        /// </summary>
        public System.Windows.Point[] RotateToCurrentStage(FovRectangle rect)
        {
            var points = new[]
                 {
                    new System.Windows.Point(ToDouble(rect.Left.ToBaseType()), ToDouble(rect.Top.ToBaseType()) ),
                    new System.Windows.Point(ToDouble(rect.Right.ToBaseType()), ToDouble(rect.Top.ToBaseType()) ),
                    new System.Windows.Point(ToDouble(rect.Right.ToBaseType()), ToDouble(rect.Bottom.ToBaseType()) ),
                    new System.Windows.Point(ToDouble(rect.Left.ToBaseType()), ToDouble(rect.Bottom.ToBaseType()) ),

                };
            var matrix = new Matrix();

            var angleToRotate = rect.Angle.ToRendarioType() - StageR;

            matrix.RotateAt(angleToRotate.GetValue(AngleUnit.Degrees), 0, 0);
            matrix.Transform(points);

            for (int i = 0; i < points.Length; i++)
            {
                points[i].X = points[i].X / ScaleUpFactor;
                points[i].Y = points[i].Y / -ScaleUpFactor;
            }

            return points;
        }

        /// <summary>
        /// WPF RotateAt and Rotate append, so the corners turn first by RotationAngle about the
        /// scaled rectangle center, then by Angle about the origin, then by -StageR. After that
        /// they are scaled down, y-flipped and passed through ImageTransform.
        /// </summary>
        public System.Windows.Point[] StageToView(FovRectangle rect)
        {
            var points = new[] 
                 { 
                    new System.Windows.Point(ToDouble(rect.Left.ToBaseType()), ToDouble(rect.Top.ToBaseType()) ),
                    new System.Windows.Point(ToDouble(rect.Right.ToBaseType()), ToDouble(rect.Top.ToBaseType()) ),
                    new System.Windows.Point(ToDouble(rect.Right.ToBaseType()), ToDouble(rect.Bottom.ToBaseType()) ),
                    new System.Windows.Point(ToDouble(rect.Left.ToBaseType()), ToDouble(rect.Bottom.ToBaseType()) ),

                };
            var matrix = new Matrix();
            var rectPoint = new System.Windows.Point(rect.X.Meters * ScaleUpFactor, rect.Y.Meters * ScaleUpFactor);
            matrix.RotateAt(rect.RotationAngle.ToBaseType().Degrees, rectPoint.X, rectPoint.Y);
            matrix.RotateAt(rect.Angle.ToBaseType().Degrees, 0, 0);

            if (StageR != null)
            {
                matrix.Rotate(-StageR.GetValue(AngleUnit.Degrees));
            }
            matrix.Transform(points);

            for (int i = 0; i < points.Length; i++)
            {
                points[i].X = points[i].X / ScaleUpFactor;
                points[i].Y = points[i].Y / -ScaleUpFactor;
            }
            return StageToView(points);
        }

        /// <summary>
        /// Converts a corner-based rectangle to a center-based one. The center x is Left plus half
        /// the Width, and the center y is Top minus half the Height, because y grows upward.
        /// </summary>
        public RectangleF LayerToViewNoRotation(IVisibleLayer visibleLayer, RectangleLength rect)
        {
            return LayerToViewNoRotation(visibleLayer, new FovRectangle(
                (rect.Left + rect.Width / 2.0).ToBaseType(),
                (rect.Top - rect.Height / 2.0).ToBaseType(),
                rect.Width.ToBaseType(),
                rect.Height.ToBaseType()));
        }

        /// <summary>
        /// Uses only two opposite corners and a transform without stage or viewer rotation. The
        /// absolute differences then give an axis-aligned size.
        /// </summary>
        public RectangleF LayerToViewNoRotation(IVisibleLayer visibleLayer, FovRectangle rect)
        {
            var transform = TransformForLayer(visibleLayer, false);

            var points = new[]
            {
                new System.Windows.Point(ToDouble(rect.Left.ToBaseType()), -ToDouble(rect.Top.ToBaseType())),
                new System.Windows.Point(ToDouble(rect.Right.ToBaseType()), -ToDouble(rect.Bottom.ToBaseType()))
            };
            transform.Transform(points);

            var size = new SizeF(Math.Abs((float)(points[1].X - points[0].X)), Math.Abs((float)(points[1].Y - points[0].Y)));

            return new RectangleF(points[0].ToPointF(), size);
        }

        /// <summary>
        /// Inverts a clone of the no-rotation layer transform. The result is in ScaledUnit with y
        /// negated back to upward.
        /// </summary>
        public PointLength ViewToLayerNoRotation(IVisibleLayer visibleLayer, PointF point)
        {
            var transform = TransformForLayer(visibleLayer, false).Clone();
            transform.Invert();

            var points = new[] { new System.Windows.Point(point.X, point.Y) };
            transform.Transform(points);

            return new PointLength(points[0].X, -points[0].Y, ScaledUnit);
        }

        /// <summary>
        /// Maps the view rectangle's top-left and bottom-right corners back to layer space. It
        /// always returns a square FovRectangle centered on their midpoint.
        /// </summary>
        public FovRectangle ViewToLayerNoRotation(IVisibleLayer visibleLayer, RectangleF rect)
        {
            var transform = TransformForLayer(visibleLayer, false).Clone();
            transform.Invert();

            var points = new[]
            {
                new System.Windows.Point(rect.Left, rect.Top),
                new System.Windows.Point(rect.Right, rect.Bottom)
            };
            transform.Transform(points);

            var width = points[1].X - points[0].X;
            var height = points[1].Y - points[0].Y;
            // The diagonal divided by sqrt(2) is the side of a square with the same diagonal,
            // which equals the input side only when the input is square; a 200 by 200 box gives 200.
            var diagonalLength = (float)(Math.Sqrt(width * width + height * height) / Math.Sqrt(2));

            // The midpoint of the two mapped corners, with y negated back to upward.
            var center = new PointLength((points[0].X + points[1].X) / 2, -(points[0].Y + points[1].Y) / 2, ScaledUnit);
            var size = new SizeLength(diagonalLength, diagonalLength, ScaledUnit);

            return FovRectangleFactory.Create(center, size);
        }

        /// <summary>
        /// Same as ViewToLayerNoRotation, but the inverted transform includes the stage rotation.
        /// </summary>
        public PointLength ViewToLayer(IVisibleLayer visibleLayer, PointF point)
        {
            var transform = TransformForLayer(visibleLayer).Clone();
            transform.Invert();

            var points = new[] { new System.Windows.Point(point.X, point.Y) };
            transform.Transform(points);

            return new PointLength(points[0].X, -points[0].Y, ScaledUnit);
        }

        /// <summary>
        /// The bottom y is -Top plus Height, which is the y-down form of Top minus Height.
        /// </summary>
        public System.Windows.Point[] LayerToView(IVisibleLayer visibleLayer, RectangleLength rect)
        {
            var transform = TransformForLayer(visibleLayer);

            var points = new[]
            {
                new System.Windows.Point(ToDouble(rect.Left), ToDouble(-rect.Top)),
                new System.Windows.Point(ToDouble(rect.Right), ToDouble(-rect.Top)),
                new System.Windows.Point(ToDouble(rect.Right), ToDouble(-rect.Top+rect.Height)),
                new System.Windows.Point(ToDouble(rect.Left), ToDouble(-rect.Top+rect.Height)),
            };
            transform.Transform(points);

            return points;
        }

        /// <summary>
        /// Gives the same number as the other overload: meters times 1e6 equals the length in
        /// micrometers.
        /// </summary>
        public static double ToDouble(Rendario.Applications.Perseus.Base.Types.Length l)
        {
            return l.Meters * ScaleUpFactor;
        }

        public static double ToDouble(Rendario.Types.Length l)
        {
            return l.GetValue(ScaledUnit);
        }

        /// <summary>
        /// Top-left, top-right and bottom-left in scaled, y-down units. This is the same corner
        /// order as the destination points in CreateFromStageArea.
        /// </summary>
        public System.Windows.Point[] GetDestPoints(FovRectangle fovRect)
        {
            var point1 = new System.Windows.Point(fovRect.Left.Meters * ScaleUpFactor, -(fovRect.Top.Meters * ScaleUpFactor));
            var point2 = new System.Windows.Point(fovRect.Right.Meters * ScaleUpFactor, -(fovRect.Top.Meters * ScaleUpFactor));
            var point3 = new System.Windows.Point(fovRect.Left.Meters * ScaleUpFactor, -(fovRect.Bottom.Meters * ScaleUpFactor));

            return new[] { point1, point2, point3 };
        }
        /// <summary>
        /// The top-left corner and size are in scaled units, with only the top y negated.
        /// </summary>
        public RectangleF GetDestRect(FovRectangle fovRect)
        {
            return new RectangleF(
                new PointF((float)(fovRect.Left.Meters * ScaleUpFactor), -(float)(fovRect.Top.Meters * ScaleUpFactor)),
                new SizeF((float)(fovRect.Width.Meters * ScaleUpFactor), (float)(fovRect.Height.Meters * ScaleUpFactor)));
        }

        public Matrix TransformForLayerNoRotation(IVisibleLayer visibleLayer)
        {
            return TransformForLayer(visibleLayer, false);
        }

        public Matrix TransformForLayer(IVisibleLayer visibleLayer)
        {
            return TransformForLayer(visibleLayer, true);
        }

        /// <summary>
        /// WPF Scale, RotateAt, Append and Rotate all append, so input passes through them in the
        /// order written. First the scaled input is divided by 1e6. Next it is turned by
        /// -LayerRotation about the layer's stage position (y negated). Then the layer's own
        /// transform is applied, then the optional stage-rotation difference. The whole matrix is
        /// finally prepended to a copy of ImageTransform.
        /// </summary>
        public Matrix TransformForLayer(IVisibleLayer visibleLayer, bool withRotation)
        {
            var matrix = new Matrix();
            matrix.Scale(1 / ScaleUpFactor, 1 / ScaleUpFactor);

            if (visibleLayer.LayerRotation != null)
            {
                matrix.RotateAt(-visibleLayer.LayerRotation.GetValue(AngleUnit.Degrees), visibleLayer.StagePosition.ToBaseType().X.Value.Meters, -visibleLayer.StagePosition.ToBaseType().Y.Value.Meters);
            }

            var transform = visibleLayer.TransformHistory.Aggregate();
            // Negating M12, M21 and OffsetY conjugates the layer transform by a y-flip. That lets
            // the y-up transform act on these y-down points.
            var correctedLayerTransform = new Matrix(transform.M11, -transform.M12, -transform.M21, transform.M22, transform.OffsetX, -transform.OffsetY);
            matrix.Append(correctedLayerTransform);

            if (withRotation)
            {
                // Turns about the origin by StageR minus the stage rotation recorded for the
                // layer.
                matrix.Rotate((StageR - visibleLayer.StagePosition.GetRotation()).GetValue(AngleUnit.Degrees));
            }

            var imageInverted = ImageTransform.Clone();
            if (!withRotation)
            {
                // Without rotation, the viewer rotation is undone before the image transform, so
                // the layer appears unrotated on screen.
                imageInverted.RotatePrepend(-GetViewerRotation().GetValue(AngleUnit.Degrees));
            }
            imageInverted.Prepend(matrix);
            return imageInverted;
        }

        /// <summary>
        /// Rounds the rotated point with Math.Round, so halves go to the even integer.
        /// </summary>
        public Point RotatePointToLayer(IVisibleLayer layer, Point point)
        {
            var rotatedPoint = RotatePointToLayer(layer, new System.Windows.Point(point.X, point.Y));

            return new Point((int)Math.Round(rotatedPoint.X), (int)Math.Round(rotatedPoint.Y));
        }
        /// <summary>
        /// Rotates a view point about the stage center in view by the negated sum of two angles.
        /// The first is StageR minus the layer's stage rotation; the second is the viewer rotation.
        /// </summary>
        public System.Windows.Point RotatePointToLayer(IVisibleLayer layer, System.Windows.Point point)
        {
            var matrix = new Matrix();
            var stageCenter = GetStageCenterInView();
            var rotation = StageR - layer.StagePosition.GetRotation();
            rotation = rotation + GetViewerRotation();
            matrix.RotateAt(-rotation.GetValue(AngleUnit.Degrees), stageCenter.X, stageCenter.Y);

            var points = new[] { point };
            matrix.Transform(points);

            return points[0];
        }

        /// <summary>
        /// Like RotatePointToLayer, but the viewer rotation is left out of the angle.
        /// </summary>
        public Point RotatePointToLayerNoViewerRotation(IVisibleLayer layer, Point point)
        {
            var matrix = new Matrix();
            var stageCenter = GetStageCenterInView();
            var rotation = StageR - layer.StagePosition.GetRotation();
            matrix.RotateAt(-rotation.GetValue(AngleUnit.Degrees), stageCenter.X, stageCenter.Y);

            var points = new[]
            {
                new System.Windows.Point(point.X, point.Y)
            };
            matrix.Transform(points);

            return new Point((int)Math.Round(points[0].X), (int)Math.Round(points[0].Y));
        }

        /// <summary>
        /// Zero degrees when no pan-and-zoom layer was given.
        /// </summary>
        public Angle GetViewerRotation()
        {
            return PanAndZoomLayer != null ? PanAndZoomLayer.RotationAngle : new Angle(0, AngleUnit.Degrees);
        }

        /// <summary>
        /// Prefers the pan-and-zoom layer's scale. Otherwise the scale is read from ImageTransform.
        /// </summary>
        public double GetCurrentScale()
        {
            if (PanAndZoomLayer != null)
            {
                return PanAndZoomLayer.GetScale();
            }

            return ViewportTransform.GetScale(ImageTransform);
        }

        public static double GetScale(Matrix matrix)
        {
            return MatrixUtilities.GetScale(matrix);
        }

        /// <summary>
        /// Corners in ScaledUnit in order top-left, top-right, bottom-right, bottom-left, with y
        /// negated. No matrix is applied.
        /// </summary>
        public System.Windows.Point[] ToWindowsPoints(RectangleLength rectLength)
        {
            var points = new[] { 
                new System.Windows.Point(rectLength.X.GetValue(ScaledUnit), -rectLength.Y.GetValue(ScaledUnit)),
                new System.Windows.Point(rectLength.X.GetValue(ScaledUnit) + rectLength.Width.GetValue(ScaledUnit), -rectLength.Y.GetValue(ScaledUnit)),
                new System.Windows.Point(rectLength.X.GetValue(ScaledUnit) + rectLength.Width.GetValue(ScaledUnit), -rectLength.Y.GetValue(ScaledUnit) + rectLength.Height.GetValue(ScaledUnit)),
                new System.Windows.Point(rectLength.X.GetValue(ScaledUnit), -rectLength.Y.GetValue(ScaledUnit) + rectLength.Height.GetValue(ScaledUnit))
            };

            return points;
        }

        private System.Drawing.PointF GetPointFFromPoint(System.Windows.Point point)
        {
            return new PointF((float)point.X, (float)point.Y);
        }
    }
}
