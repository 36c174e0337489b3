/*
 * Animates the viewer from one point and scale to another in two phases, a pan and a zoom, driven
 * by a 20 ms System.Timers timer. Start resets state, picks the phase order, sizes both phases and
 * starts the timer. Each tick advances one step under the shared lock and computes the view
 * offsets and scale; it then raises ValuesChanged, and Finished at the end, outside the lock. When
 * the start scale is above the end scale it zooms first and then pans; otherwise it pans first and
 * then zooms.
 */
using System;
using System.Windows;
using Maps.UI.Views.ViewerControlComponents;
using System.Windows.Media;
using Rendario.Applications.Common;
using Rendario.Types;
using PointD = Rendario.Types.PointD;

namespace Maps.UI.Views.Utilities
{
    internal class FlyoverAnimation : AnimationBase
    {
        /// <summary>
        /// The step counts and sizing constants are static; Start recomputes ScaleSteps and
        /// PanSteps for each run.
        /// </summary>
        private static int Period = 20;
        private static int ScaleSteps = 25;
        private static int PanSteps = 25;
        private static double scaleFactorStepsMultiplier = 0.5;
        private static int minSteps = 10;
        private static int maxSteps = 40;
        private static double jogSpeedFactor = 300.0;

        private int hashCode;
        private readonly PanAndZoomLayer panAndZoomLayer;

        private PointLength startPoint;
        private PointLength endPoint;
        private double startScale;
        private double endScale;
        private object context;
        private PointD currentPoint;
        private double currentScale;
        private System.Timers.Timer timer;
        private int currentStep;
        private bool zoomMode;
        private bool panMode;
        private bool zoomFirst;
        private double panStepSizeX;
        private double panStepSizeY;

        #region CTors

        public FlyoverAnimation(PanAndZoomLayer panAndZoomLayer)
        {
            this.panAndZoomLayer = panAndZoomLayer;
            hashCode = this.GetHashCode();
        }

        #endregion CTors

        #region Timer

        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            bool animationFinished = false;
            object currentContext;
            int currentSequenceId;
            bool changed = false;
            double[] newValues = null;
            // The context and sequence id are copied under the lock because Stop clears the
            // context when the last step is reached.
            lock (objectLock)
            {
                currentContext = this.context;
                currentSequenceId = this.sequenceId;
                // Ticks from a timer that has been stopped, or replaced by a newer Start, are
                // ignored.
                if (
                    (timer != null) &&
                    (sender == timer) &&
                    timer.Enabled
                   )
                {
                    this.currentStep++;
                    Animate(this.currentStep, out changed, out animationFinished, out newValues);
                    if (animationFinished)
                    {
                        Stop(false);
                    }
                }
            }
            if (changed)
            {
                OnValuesChanged(currentContext, currentSequenceId, newValues);
            }
            if (animationFinished)
            {
                OnFinished(currentContext, currentSequenceId);
            }
        }

        /// <summary>
        /// Computes one frame. In the zoom phase the scale follows ParabolicInterpolateScale, in
        /// the pan phase the point moves linearly, and the other value stays where its phase left
        /// it. The output is {x, y, scale}, where x and y translate the stage so that the current
        /// point sits at the centre of the display control.
        /// </summary>
        private void Animate(int step, out bool changed, out bool finished, out double[] newValues)
        {
            finished = false;
            if (zoomMode)
            {
                currentScale = ParabolicInterpolateScale(currentStep);
            }

            double rotationInDegrees = MatrixUtilities.GetAngle(panAndZoomLayer.ZoomLayerTransform).GetValue(AngleUnit.Degrees);
            Matrix m = default(Matrix);
            m.Scale(currentScale, currentScale);
            m.Rotate(rotationInDegrees);
            ViewportTransform mx = new ViewportTransform(m, this.panAndZoomLayer);

            if (panMode)
            {
                // Counts back from the end point: with start X 0, end X 100 and PanSteps 10, the
                // step size is 10, so step 3 gives 100 - 10 * 7 = 30 and step 10 lands exactly on
                // 100.
                currentPoint.X = endPoint.X.RawValue - panStepSizeX * (PanSteps - currentStep);
                currentPoint.Y = endPoint.Y.RawValue - panStepSizeY * (PanSteps - currentStep);
            }
            Point center1 = mx.StageToView(currentPoint.X, currentPoint.Y);
            Point center2 = mx.StageToView(new Point(0, 0));
            double x = this.panAndZoomLayer.displayClientControl.Width / 2 - (center1.X - center2.X);
            double y = this.panAndZoomLayer.displayClientControl.Height / 2 - (center1.Y - center2.Y);
            newValues = new double[] { x, y, currentScale };
            changed = true;

            // When a phase completes, either the next phase begins at step 0 and takes its first
            // step on the next tick, or the animation finishes.
            if (this.zoomMode && this.currentStep >= ScaleSteps)
            {
                if (this.zoomFirst)
                {
                    this.zoomMode = false;
                    this.panMode = true;
                    this.currentStep = 0;
                }
                else
                {
                    finished = true;
                }
                return;
            }
            if (this.panMode && this.currentStep >= PanSteps)
            {
                if (this.zoomFirst)
                {
                    finished = true;
                }
                else
                {
                    this.panMode = false;
                    this.zoomMode = true;
                    this.currentStep = 0;
                }
            }
        }

        /// <summary>
        /// Moves the scale from startScale at step 0 to endScale at step ScaleSteps. A growing
        /// scale starts slowly: with start 1, end 5, ScaleSteps 10 and step 5, the factor is 1 -
        /// 0.25 = 0.75 and the scale is 5 - 0.75 * 4 = 2. A shrinking scale starts fast: with start
        /// 4, end 1 and step 5, the factor is 0.25 and the scale is 1 + 0.25 * 3 = 1.75.
        /// </summary>
        private double ParabolicInterpolateScale(int step)
        {
            double delta = endScale - startScale;
            double interpolatedValue = 0;
            if (startScale < endScale)
            {
                interpolatedValue = 1 - Math.Pow((double)step / (double)ScaleSteps, 2);
            }
            else
            {
                interpolatedValue = Math.Pow((double)(ScaleSteps - step) / (double)ScaleSteps, 2);
            }
            return endScale - interpolatedValue * delta;
        }

        #endregion Timer

        /// <summary>
        /// When applyLock is false, the caller must already hold objectLock, as Start and
        /// Timer_Elapsed do.
        /// </summary>
        private void Stop(bool applyLock)
        {
            if (applyLock)
            {
                lock (objectLock)
                {
                    Stop(false);
                }
            }
            else
            {
                if (timer != null)
                {
                    if (timer.Enabled)
                    {
                        timer.Stop();
                    }
                    timer.Dispose();
                    timer = null;
                }
                context = null;
            }
        }

        public override void Stop()
        {
            Stop(true);
        }

        /// <summary>
        /// Returns the sequence id that this run's events carry; it is assigned before the lock is
        /// released, so the first tick already sees it.
        /// </summary>
        internal int Start(PointLength startPoint, PointLength endPoint, double startScale, double endScale, object context = null)
        {
            lock (objectLock)
            {
                Stop(false);
                this.startPoint = startPoint;
                this.endPoint = endPoint;
                this.startScale = startScale;
                this.endScale = endScale;
                this.context = context;
                currentPoint = new PointD(startPoint.X.RawValue, startPoint.Y.RawValue);
                currentScale = startScale;
                currentStep = 0;
                zoomFirst = false;
                zoomMode = false;
                panMode = false;
                if (startScale > endScale)
                {
                    zoomFirst = true;
                    zoomMode = true;
                }
                else
                {
                    panMode = true;
                }

                // DeterminePanSteps reads zoomFirst, so it must run after the phase choice above.
                DeterminePanSteps(startPoint, endPoint, startScale, endScale);
                DetermineScaleSteps(startScale, endScale);

                timer = new System.Timers.Timer(Period);
                timer.Elapsed += new System.Timers.ElapsedEventHandler(Timer_Elapsed);
                timer.Start();

                return NewSequenceId();
            }
        }

        /// <summary>
        /// Takes the ratio of the larger scale to the smaller times 0.5, clamped to 10..40 steps:
        /// scales 1 and 40 give 20 steps, and 1 and 100 give 40.
        /// </summary>
        private static void DetermineScaleSteps(double startScale, double endScale)
        {
            double fastSlowRatio = (endScale > startScale) ? (endScale / startScale) : (startScale / endScale);
            double animationSteps = Math.Min(maxSteps, fastSlowRatio * scaleFactorStepsMultiplier);
            if (animationSteps < minSteps)
            {
                animationSteps = minSteps;
            }
            ScaleSteps = Convert.ToInt32(animationSteps);
        }

        private void DeterminePanSteps(PointLength startPoint, PointLength endPoint, double startScale, double endScale)
        {
            double distance = Math.Sqrt(
                (Math.Pow(endPoint.X.RawValue - startPoint.X.RawValue, 2)) +
                (Math.Pow(endPoint.Y.RawValue - startPoint.Y.RawValue, 2))
               );

            // Uses the scale in effect while panning: the end scale when zooming first, otherwise
            // the start scale. At scale 1 the step length is 300 / 1 * 0.33 = 99, so a distance of
            // 1980 gives 20 steps, clamped to 10..40.
            double speedFactor = zoomFirst ? endScale : startScale;
            double jogSpeed = (jogSpeedFactor / speedFactor) * 0.33;

            double panSteps = Math.Min(maxSteps, distance / jogSpeed);
            if (panSteps < minSteps)
            {
                panSteps = minSteps;
            }
            PanSteps = Convert.ToInt32(panSteps);
            panStepSizeX = (endPoint.X - startPoint.X).RawValue / (double)PanSteps;
            panStepSizeY = (endPoint.Y - startPoint.Y).RawValue / (double)PanSteps;
        }
    }
}
