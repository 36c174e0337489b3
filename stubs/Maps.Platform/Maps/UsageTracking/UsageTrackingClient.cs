// Stand-in for the usage tracking client: records events in memory (nothing is sent anywhere) until the user
// opts out; it has a client id of its own.
using System;
using System.Collections.Generic;

namespace Maps.UsageTracking
{
    public class UsageTrackingClient
    {
        private readonly string clientId = Guid.NewGuid().ToString("D");
        private readonly List<string> trackedEvents = new List<string>();
        private bool optedOut;

        /// <summary>The recorded events as "category/action/label".</summary>
        public IReadOnlyList<string> TrackedEvents
        {
            get
            {
                lock (trackedEvents)
                {
                    return trackedEvents.ToArray();
                }
            }
        }

        public string GetClientID() => clientId;

        public void OptOut()
        {
            optedOut = true;
        }

        /// <summary>Records the event; false once the user has opted out.</summary>
        public bool TrackEvent(string category, string action, string label)
        {
            if (optedOut)
            {
                return false;
            }
            lock (trackedEvents)
            {
                trackedEvents.Add(category + "/" + action + "/" + label);
            }
            return true;
        }
    }
}
