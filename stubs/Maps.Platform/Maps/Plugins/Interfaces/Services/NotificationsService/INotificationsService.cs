// Stand-in for the plug-in framework's notifications: entries grouped by the pipeline that sent them.
using System;
using System.Collections.Generic;

namespace Maps.Plugins.Interfaces.Services.NotificationsService
{
    public interface INotificationsService
    {
        bool ShowNotificationEntries { get; }

        IList<INotificationPipeline> Pipelines { get; }

        IList<INotificationEntry> Entries { get; }

        event EventHandler PipelinesChanged;

        event EventHandler EntriesChanged;

        void Clear();
    }
}
