/*
 * Shows the grid squares layer in the layer control, with a delete command that asks the layer
 * control to remove the grid layer. Refresh copies the layer control's RemoveEnabled into
 * DeleteEnabled, which raises a change only when the value differs. The constructor calls Refresh
 * once, so the flag starts in step.
 */
using Rendario.Applications.Perseus.Project;
using Maps.Licensing.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.ViewModels;
using System.Windows.Input;

namespace Maps.UI.ViewModels.LayerControlViewModels
{
    public class GridSquaresLayerViewModel : VisibleLayerViewModel
    {
        private bool deleteEnabled;

        public GridSquaresLayer AnnotationLayer
        {
            get { return Layer as GridSquaresLayer; }
        }

        public ICommand DeleteCommand { get; }

        public GridSquaresLayerViewModel(LayerControlViewModel layerControlViewModel, GridSquaresLayer layer) : base(layerControlViewModel, layer)
        {
            DeleteCommand = new MapsCommand(_ => Delete(), "DeleteCommand");

            Refresh();
        }

        public void Delete()
        {
            LayerControlViewModel.RemoveGridLayer();
        }

        public bool DeleteEnabled
        {
            get { return deleteEnabled; }
            set
            {
                if (deleteEnabled != value)
                {
                    deleteEnabled = value;
                    OnPropertyChanged("DeleteEnabled");
                }
            }
        }

        public override sealed void Refresh()
        {
            base.Refresh();
            this.DeleteEnabled = LayerControlViewModel.RemoveEnabled;
        }

        /// <summary>
        /// Counts as licensed only when the ProMontageValidation option is activated.
        /// </summary>
        public override bool IsLicensed(ILicenseService licenseService)
        {
            return licenseService.GetLicense(LicenseOptionName.ProMontageValidation).IsActivated;
        }

        /// <summary>
        /// No alignment type applies to this layer.
        /// </summary>
        public override bool? CanAlign(AlignmentType alignmentType)
        {
            return false;
        }
    }
}
