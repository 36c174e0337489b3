// Stand-in for the plug-in framework's notifications: keeps the entries added, and the pipelines they came from,
// and reports changes to either.
using System;
using System.Collections.Generic;

namespace Maps.Plugins.Interfaces.Services.NotificationsService
{
    public class NotificationList : INotificationsService
    {
        private readonly List<INotificationPipeline> pipelines = new List<INotificationPipeline>();
        private readonly List<INotificationEntry> entries = new List<INotificationEntry>();

        public bool ShowNotificationEntries { get; set; } = true;

        public IList<INotificationPipeline> Pipelines
        {
            get
            {
                lock (entries)
                {
                    return pipelines.ToArray();
                }
            }
        }

        public IList<INotificationEntry> Entries
        {
            get
            {
                lock (entries)
                {
                    return entries.ToArray();
                }
            }
        }

        public event EventHandler PipelinesChanged;

        public event EventHandler EntriesChanged;

        public void Add(INotificationEntry entry)
        {
            bool newPipeline;
            lock (entries)
            {
                entries.Add(entry);
                newPipeline = !pipelines.Exists(p => p.Guid == entry.Pipeline.Guid);
                if (newPipeline)
                {
                    pipelines.Add(entry.Pipeline);
                }
            }
            if (newPipeline)
            {
                PipelinesChanged?.Invoke(this, EventArgs.Empty);
            }
            EntriesChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Clear()
        {
            lock (entries)
            {
                entries.Clear();
                pipelines.Clear();
            }
            PipelinesChanged?.Invoke(this, EventArgs.Empty);
            EntriesChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
