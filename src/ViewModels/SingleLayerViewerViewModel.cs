/*
 * Feeds a viewer with at most one layer: the explicitly displayed layer, or the current layer when
 * none has been set. Setting either CurrentLayer or DisplayedLayer reruns UpdateData, which
 * rebuilds Data and refreshes DataProject from the project service's current project. The
 * constructor calls it once after the base constructor, so the viewer starts populated.
 */
using System.Collections.Generic;
using System.Windows.Markup;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Maps.UI.ViewModels
{
    public class SingleLayerViewerViewModel : ViewerControlViewModelBase
    {
        public static SingleLayerViewerViewModel Create(IPerseusApplication application, MainWindowViewModel mainViewModel)
        {
            return new SingleLayerViewerViewModel(application, mainViewModel);
        }

        #region 

        public SingleLayerViewerViewModel(IPerseusApplication application, MainWindowViewModel mainViewModel)
            : base(application, mainViewModel)
        {
            UpdateData();
        }
        #endregion

        #region Properties

        /// <summary>
        /// Data is always a new list with capacity one: it holds DisplayedLayer, or it is empty
        /// when neither a displayed nor a current layer exists.
        /// </summary>
        protected override void UpdateData()
        {
            var layers = new List<ILayer>(1);

            if (DisplayedLayer != null)
            {
                layers.Add(DisplayedLayer);
            }

            DataProject = ProjectService.CurrentProject;

            Data = layers;
        }

        public override ILayer CurrentLayer
        {
            get { return base.CurrentLayer; }
            set
            {
                base.CurrentLayer = value;
                UpdateData();
            }
        }

        private ILayer displayedLayer;
        public ILayer DisplayedLayer
        {
            // An explicit displayed layer overrides the current one; setting it back to null makes
            // the view follow CurrentLayer again.
            get { return displayedLayer ?? CurrentLayer; }
            set
            {
                displayedLayer = value;
                // UpdateData runs before the notification, so listeners reading Data see the new
                // layer.
                UpdateData();
                OnPropertyChanged("DisplayedLayer");
            }
        }

        /// <summary>
        /// Only the field of view is stored; the animate flag has no effect here.
        /// </summary>
        protected override void SetFov(FovRectangle fov, bool animate = false)
        {
            CurrentFieldOfView = fov;
        }
        #endregion

    }
}
