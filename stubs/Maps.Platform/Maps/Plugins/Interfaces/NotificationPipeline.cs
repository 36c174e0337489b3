// Stand-in for the plug-in framework's source of notifications: a named source with its own identity.
using System;

namespace Maps.Plugins.Interfaces
{
    public class NotificationPipeline : INotificationPipeline
    {
        public NotificationPipeline(string name)
        {
            Name = name;
        }

        public Guid Guid { get; } = Guid.NewGuid();

        public string Name { get; }
    }
}
