// Stand-in for the plug-in framework's notification entry: its kind, text and source.
namespace Maps.Plugins.Interfaces
{
    public interface INotificationEntry
    {
        NotificationEntryType EntryType { get; }

        string Message { get; }

        INotificationPipeline Pipeline { get; }
    }
}
