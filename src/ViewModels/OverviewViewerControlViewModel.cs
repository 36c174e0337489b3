/*
 * This is a mini-map viewer model that shows every layer group of the current project and keeps
 * its own field of view, independent of the main viewer. Its commands move the view onto the
 * current visible layer, onto all data, or onto the full stage. A double click recenters the
 * shared viewer service on the clicked stage point. SetFov only records the requested field of
 * view, and changes to the viewer service's field of view are ignored, so the main view never
 * moves this one. OnPropertyChanged re-evaluates the center command whenever CurrentLayer changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.ViewModels;
using PointD = Rendario.Types.PointD;

namespace Maps.UI.ViewModels
{
    public class OverviewViewerControlViewModel : ViewerControlViewModelBase
    {
        public OverviewViewerControlViewModel(IPerseusApplication application, MainWindowViewModel mainViewModel) : base(application, mainViewModel)
        {
            // CenterViewCommand is enabled only while CanCenterView is true.
            this.CenterViewCommand = new MapsCommand(_ => CenterView(), () => CanCenterView, "CenterViewCommand");
            this.ResetViewCommand = new MapsCommand(_ => ResetView(), "ResetViewCommand");
        }

        public IMapsCommand CenterViewCommand { get; }
        public IMapsCommand ResetViewCommand { get; }

        public bool CanCenterView
        {
            // Only a layer that implements IVisibleLayer can be centered on; a null current layer
            // gives false.
            get { return this.CurrentLayer is IVisibleLayer; }
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            // The center command's enabled state depends on CurrentLayer, so any change to that
            // property must trigger a re-query.
            if ("CurrentLayer".Equals(propertyName))
            {
                this.CenterViewCommand.RaiseCanExecuteChanged();
            }
            base.OnPropertyChanged(propertyName);
        }

        void CenterView()
        {
            // Checked again so the cast below only ever sees a visible layer.
            if (this.CanCenterView)
            {
                this.CenterOn((IVisibleLayer)this.CurrentLayer);
            }
        }

        void ResetView()
        {
            // With more than one visible layer (for example 2), the view frames all data; with
            // zero or one layer, or with no project, it shows the whole stage.
            if (this.ProjectService.CurrentProject != null && this.ProjectService.CurrentProject.AllLayers<IVisibleLayer>().Count() > 1)
            {
                this.CenterOnAllData();
            }
            else
            {
                this.ShowFullStage();
            }
        }

        public override void DoubleClick(PointD stagePosition)
        {
            // Only X and Y are set, and the point goes to the shared viewer service rather than to
            // this model's own SetFov.
            FovRectangle newFov = new FovRectangle
            {
                X = new LengthValue(stagePosition.X),
                Y = new LengthValue(stagePosition.Y)
            };
            this.ViewerService.CenterOn(newFov);
        }

        protected override void SetFov(FovRectangle fov, bool animate = false)
        {
            //Basically do nothing. That is because this viewer is a MiniMap and shouldn't change the Fov.
            CurrentFieldOfView = fov;
        }

        protected override void ViewerServiceCurrentFovChanged(EventArgs<FovRectangle> args)
        {
            //Basically do nothing. That is because this viewer is a MiniMap and should never change.
        }

        protected override void UpdateData()
        {
            IList<ILayer> layers = new List<ILayer>();
            // With no project open, Data becomes an empty list and DataProject becomes null.
            if (this.ProjectService.CurrentProject != null)
            {
                foreach (var layerGroup in this.ProjectService.CurrentProject.LayerGroups)
                {
                    layers.Add(layerGroup);
                }
            }
            this.DataProject = this.ProjectService.CurrentProject;
            this.Data = layers;
        }
    }
}
