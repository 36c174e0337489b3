// Stand-in for the plug-in framework's content a plug-in adds to a tab of the z-stack browser.
using System.Windows;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IZStackBrowserTabContent
    {
        string TargetHeader { get; }

        UIElement Control { get; }
    }
}
