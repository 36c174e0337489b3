// Stand-in for the application core's time of one queued job: its duration once run, and whether it runs next.
using System;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Common.PerseusBase
{
    public class JobTime : IJobTime
    {
        private bool canBeRunNext;
        private TimeSpan? displayTime;

        public event EventHandler TimeChanged;

        internal event EventHandler CanBeRunNextChanged;

        public bool CanBeRunNext
        {
            get => canBeRunNext;
            set
            {
                if (canBeRunNext != value)
                {
                    canBeRunNext = value;
                    CanBeRunNextChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>The job's estimate, or its measured duration once it has run; null when unknown.</summary>
        public TimeSpan? DisplayTime
        {
            get => displayTime;
            set
            {
                if (displayTime != value)
                {
                    displayTime = value;
                    TimeChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}
