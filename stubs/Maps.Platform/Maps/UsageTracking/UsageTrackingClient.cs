// Stand-in for the usage tracking client: nothing is recorded or sent anywhere; it accepts events until the user
// opts out, and has a client id of its own.
using System;

namespace Maps.UsageTracking
{
    public class UsageTrackingClient
    {
        private readonly string clientId = Guid.NewGuid().ToString("D");
        private bool optedOut;

        public string GetClientID() => clientId;

        public void OptOut()
        {
            optedOut = true;
        }

        /// <summary>Accepts the event; false once the user has opted out.</summary>
        public bool TrackEvent(string category, string action, string label)
        {
            return !optedOut;
        }
    }
}
