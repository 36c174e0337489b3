using System;

namespace Maps.UI.Views.Utilities
{
    /// <summary>
    /// Timer-driven spring: every value moves from its start towards its target like a critically
    /// damped spring, so quick repeated starts (mouse wheel ticks) blend smoothly.
    /// </summary>
    internal class SpringAnimation : AnimationBase
    {
        private const int Period = 20;
        private const double Stiffness = 150.0;
        private const double Tolerance = 1e-4;

        private double[] values;
        private double[] velocities;
        private double[] targets;
        private object context;
        private System.Timers.Timer timer;

        /// <summary>
        /// Runs on a thread-pool thread; the sender check ignores ticks from a timer that Stop
        /// already replaced.
        /// </summary>
        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            bool finished = false;
            double[] newValues;
            object currentContext;
            int currentSequenceId;
            lock (objectLock)
            {
                if (timer == null || sender != timer || !timer.Enabled)
                {
                    return;
                }
                currentContext = this.context;
                currentSequenceId = this.sequenceId;
                double dt = Period / 1000.0;
                double damping = 2 * Math.Sqrt(Stiffness);
                finished = true;
                for (int i = 0; i < values.Length; i++)
                {
                    double acceleration = Stiffness * (targets[i] - values[i]) - damping * velocities[i];
                    velocities[i] += acceleration * dt;
                    values[i] += velocities[i] * dt;
                    double scale = Math.Max(1.0, Math.Abs(targets[i]));
                    if (Math.Abs(targets[i] - values[i]) > Tolerance * scale || Math.Abs(velocities[i]) > Tolerance * scale)
                    {
                        finished = false;
                    }
                }
                if (finished)
                {
                    Array.Copy(targets, values, values.Length);
                    Stop(false);
                }
                newValues = (double[])values.Clone();
            }
            // Events are raised outside the lock so that handlers cannot deadlock against Start or
            // Stop.
            OnValuesChanged(currentContext, currentSequenceId, newValues);
            if (finished)
            {
                OnFinished(currentContext, currentSequenceId);
            }
        }

        private void Stop(bool applyLock)
        {
            if (applyLock)
            {
                lock (objectLock)
                {
                    Stop(false);
                }
            }
            else if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
                timer = null;
            }
        }

        public override void Stop()
        {
            Stop(true);
        }

        internal int Start(double[] startValues, double[] targetValues, object context)
        {
            lock (objectLock)
            {
                Stop(false);
                this.values = (double[])startValues.Clone();
                this.targets = (double[])targetValues.Clone();
                this.velocities = new double[startValues.Length];
                this.context = context;

                timer = new System.Timers.Timer(Period);
                timer.Elapsed += Timer_Elapsed;
                timer.Start();

                return NewSequenceId();
            }
        }
    }
}
