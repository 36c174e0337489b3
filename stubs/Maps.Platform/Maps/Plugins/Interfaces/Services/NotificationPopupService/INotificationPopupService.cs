// Stand-in for the plug-in framework's pop-up notices with an optional link that runs an action.
using System;

namespace Maps.Plugins.Interfaces.Services.NotificationPopupService
{
    public interface INotificationPopupService
    {
        void Show(string title, string message, string linkCaption, Action linkAction);
    }
}
