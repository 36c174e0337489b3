// Stand-in for the plug-in framework's notification entry: a kind and a text from a pipeline.
namespace Maps.Plugins.Interfaces
{
    public class NotificationEntry : INotificationEntry
    {
        public NotificationEntry(NotificationEntryType entryType, string message, INotificationPipeline pipeline)
        {
            EntryType = entryType;
            Message = message;
            Pipeline = pipeline;
        }

        public NotificationEntryType EntryType { get; }

        public string Message { get; }

        public INotificationPipeline Pipeline { get; }
    }
}
