// Stand-in for the plug-in framework's layouts: the known layouts, the one shown, and moving between them.
using System.ComponentModel;

namespace Maps.Plugins.Interfaces.Services
{
    public interface ILayoutService : INotifyPropertyChanged
    {
        ILayout DefaultLayout { get; }

        ILayout LiveImagingLayout { get; }

        ILayout ManualStitchAlignmentLayout { get; }

        ILayout ZStackViewerLayout { get; }

        ILayout HolderAlignmentLayout { get; }

        ILayout VolumeScopeLayout { get; }

        ILayout ActualLayout { get; }

        /// <summary>Whether the layout shown lets the user open or create another project.</summary>
        bool CanChangeProject { get; }

        void ProceedToLayout(ILayout layout);

        void ReturnFromLayout(ILayout layout);
    }
}
