// Stand-in for the plug-in framework's view base: a user control that can signal its host that it is done.
using System;
using System.Windows.Controls;

namespace Maps.Plugins.Views
{
    public class UserControlBase : UserControl
    {
        public event EventHandler Done;

        protected void SignalDone()
        {
            Done?.Invoke(this, EventArgs.Empty);
        }
    }
}
