// Stand-in for the application core's job time manager: one time entry a queued job, and their total.
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Common.PerseusBase
{
    public class JobTimeManager
    {
        private readonly Dictionary<Guid, JobTime> times = new Dictionary<Guid, JobTime>();

        public event EventHandler TotalTimeChanged;

        /// <summary>True when a job that runs next has no time.</summary>
        public bool MissingTimes
        {
            get
            {
                lock (times)
                {
                    return times.Values.Any(time => time.CanBeRunNext && time.DisplayTime == null);
                }
            }
        }

        public IJobTime GetJobTime(Guid jobGuid)
        {
            return Get(jobGuid);
        }

        /// <summary>The sum of the known times of the jobs that run next; null when none is known.</summary>
        public TimeSpan? GetTotalTime()
        {
            lock (times)
            {
                List<TimeSpan> known = times.Values.Where(time => time.CanBeRunNext && time.DisplayTime != null).Select(time => time.DisplayTime.Value).ToList();
                return known.Count == 0 ? (TimeSpan?)null : known.Aggregate(TimeSpan.Zero, (sum, time) => sum + time);
            }
        }

        internal void SetTime(Guid jobGuid, TimeSpan? time)
        {
            Get(jobGuid).DisplayTime = time;
            TotalTimeChanged?.Invoke(this, EventArgs.Empty);
        }

        internal void Remove(Guid jobGuid)
        {
            lock (times)
            {
                times.Remove(jobGuid);
            }
            TotalTimeChanged?.Invoke(this, EventArgs.Empty);
        }

        private JobTime Get(Guid jobGuid)
        {
            lock (times)
            {
                if (!times.TryGetValue(jobGuid, out JobTime time))
                {
                    time = new JobTime();
                    time.CanBeRunNextChanged += (sender, e) => TotalTimeChanged?.Invoke(this, EventArgs.Empty);
                    times.Add(jobGuid, time);
                }
                return time;
            }
        }
    }
}
