// Stand-in for the plug-in framework's focus control of the microscope.
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces
{
    public interface IMicroscopeFocus
    {
        bool SupportsGlobalFocalReferencePlane { get; }

        Length GetCurrentFocus();

        void SetCurrentFocus(object sender, Length focus);

        bool CanSetFocusFromZStack(ITileLayer tileLayer);
    }
}
