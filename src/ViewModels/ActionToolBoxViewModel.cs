using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Maps.UI.ViewModels
{
    /// <summary>
    /// State of the action toolbox: whether the viewers animate, and the layer the actions apply to.
    /// </summary>
    public class ActionToolBoxViewModel : ViewModelBase
    {
        private readonly IPerseusApplication application;
        private readonly MainWindowViewModel mainWindowViewModel;
        private bool animationEnabled;
        private ILayer currentLayer;

        public ActionToolBoxViewModel(IPerseusApplication application, MainWindowViewModel mainWindowViewModel)
        {
            this.application = application;
            this.mainWindowViewModel = mainWindowViewModel;
        }

        public ViewerControlViewModel ViewerControlViewModel { get; set; }

        public bool AnimationEnabled
        {
            get { return animationEnabled; }
            set
            {
                if (animationEnabled != value)
                {
                    animationEnabled = value;
                    OnPropertyChanged(nameof(AnimationEnabled));
                }
            }
        }

        public ILayer CurrentLayer
        {
            get { return currentLayer; }
            set
            {
                if (currentLayer != value)
                {
                    currentLayer = value;
                    OnPropertyChanged(nameof(CurrentLayer));
                }
            }
        }
    }
}
