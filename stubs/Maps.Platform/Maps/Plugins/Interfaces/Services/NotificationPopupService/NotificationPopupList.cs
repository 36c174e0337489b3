// Stand-in for the plug-in framework's pop-up notices: reports each notice, with its link action, to whatever
// displays them.
using System;

namespace Maps.Plugins.Interfaces.Services.NotificationPopupService
{
    public class NotificationPopupList : INotificationPopupService
    {
        public event EventHandler<Notice> Shown;

        public void Show(string title, string message, string linkCaption, Action linkAction)
        {
            Shown?.Invoke(this, new Notice(title, message, linkCaption, linkAction));
        }

        public class Notice
        {
            public Notice(string title, string message, string linkCaption, Action linkAction)
            {
                Title = title;
                Message = message;
                LinkCaption = linkCaption;
                LinkAction = linkAction;
            }

            public string Title { get; }

            public string Message { get; }

            public string LinkCaption { get; }

            public Action LinkAction { get; }
        }
    }
}
