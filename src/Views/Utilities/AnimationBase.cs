/*
 * Base for timer-driven animations: subclasses report each frame through ValuesChanged and
 * completion through Finished, and both events carry the caller's context and a sequence id.
 * NewSequenceId gives each run a fresh id, so a listener can match an event to the run it started.
 */
using System;

namespace Maps.UI.Views.Utilities
{
    internal abstract class AnimationBase
    {
        public abstract void Stop();
        /// <summary>
        /// One lock object shared by every instance of every subclass.
        /// </summary>
        protected static readonly object objectLock = new object();
        protected int sequenceId;
        public class AnimationFinishedEventArgs : EventArgs
        {
            public object Context { get; set; }
            public int SequenceId { get; set; }
        }

        public event EventHandler<AnimationFinishedEventArgs> Finished;

        protected void OnFinished(object context, int sequenceId)
        {
            if (this.Finished != null)
            {
                this.Finished(this, new AnimationFinishedEventArgs { Context = context, SequenceId = sequenceId });
            }
        }

        public class AnimationValuesChangedEventArgs : EventArgs
        {
            public double[] NewValues { get; set; }
            public object Context { get; set; }
            public int SequenceId { get; set; }
        }

        public event EventHandler<AnimationValuesChangedEventArgs> ValuesChanged;

        protected void OnValuesChanged(object context, int sequenceId, double[] values)
        {
            if (this.ValuesChanged != null)
            {
                this.ValuesChanged(this, new AnimationValuesChangedEventArgs { Context = context, NewValues = values, SequenceId = sequenceId });
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Counts up, skips 0 and wraps from int.MaxValue to int.MinValue, so 0 (the field's
        /// default) is never returned; for example, -1 becomes 1.
        /// </summary>
        protected int NewSequenceId()
        {
            if (this.sequenceId < int.MaxValue)
            {
                ++this.sequenceId;
                if (this.sequenceId == 0)
                {
                    ++this.sequenceId;
                }
            }
            else
            {
                this.sequenceId = int.MinValue;
            }
            return this.sequenceId;
        }
    }
}
