// Stand-in for the plug-in framework's kinds of notification entries.
namespace Maps.Plugins.Interfaces
{
    public enum NotificationEntryType
    {
        Message,
        Warning,
        Error
    }
}
