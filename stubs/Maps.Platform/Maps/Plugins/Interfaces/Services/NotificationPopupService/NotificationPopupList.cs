// Stand-in for the plug-in framework's pop-up notices: keeps the notices shown, newest last, reports each one to
// whatever displays them, and runs a notice's link action when it is clicked.
using System;
using System.Collections.Generic;

namespace Maps.Plugins.Interfaces.Services.NotificationPopupService
{
    public class NotificationPopupList : INotificationPopupService
    {
        private readonly List<Notice> notices = new List<Notice>();

        public IReadOnlyList<Notice> Notices => notices.AsReadOnly();

        public event EventHandler<Notice> Shown;

        public void Show(string title, string message, string linkCaption, Action linkAction)
        {
            var notice = new Notice(title, message, linkCaption, linkAction);
            notices.Add(notice);
            Shown?.Invoke(this, notice);
        }

        public class Notice
        {
            private readonly Action linkAction;

            public Notice(string title, string message, string linkCaption, Action linkAction)
            {
                Title = title;
                Message = message;
                LinkCaption = linkCaption;
                this.linkAction = linkAction;
            }

            public string Title { get; }

            public string Message { get; }

            public string LinkCaption { get; }

            public void ClickLink() => linkAction?.Invoke();
        }
    }
}
