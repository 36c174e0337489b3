/*
 * Tree node for a measurement layer that adds a delete command and a clear-alignment command to
 * the base node. It gates dragging and dropping on the MeasuringTool licence, accepts only pair
 * alignment, and takes DeleteEnabled from the owning view-model during Refresh.
 */
namespace Maps.UI.ViewModels.LayerControlViewModels
{
    using Rendario.Applications.Perseus.LayerManager;
    using Rendario.Applications.Perseus.Project;

    using Maps.Common.Resources;
    using Maps.Common.Services;
    using Maps.Licensing.Interfaces;
    using Maps.Plugins.DataTypes;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Licensing;
    using Maps.Plugins.Interfaces.Navigation;
    using Maps.Plugins.ViewModels;


    public class MeasurementLayerViewModel : VisibleLayerViewModel
    {
        /// <summary>
        /// Same object as the base Layer, kept with its concrete type for MeasurementType and
        /// TransformHistory.
        /// </summary>
        private readonly MeasurementLayer measurementLayer;
        private bool deleteEnabled;

        public MeasurementLayerViewModel(
            LayerControlViewModel layerControlViewModel,
            MeasurementLayer layer)
            : base(layerControlViewModel, layer)
        {
            // Executability is read from CanClearAlignment whenever the command is queried.
            this.ClearAlignmentCommand = new MapsCommand(
                x => this.ClearAlignment(),
                () => this.CanClearAlignment,
                nameof(this.ClearAlignmentCommand),
                false);

            this.DeleteCommand = new MapsCommand(
                x => this.Delete(),
                nameof(this.DeleteCommand),
                false);
            this.measurementLayer = layer;
            // Runs after measurementLayer is assigned, so the overridden Refresh and the command
            // predicates can use it.
            this.Refresh();
        }

        public IMapsCommand ClearAlignmentCommand { get; private set; }

        public IMapsCommand DeleteCommand { get; private set; }

        public void Delete()
        {
            // Removes whatever layers are selected in the owning view-model, not specifically this
            // node's layer.
            this.LayerControlViewModel.RemoveSelectedLayers();
        }

        public bool DeleteEnabled
        {
            get
            {
                return this.deleteEnabled;
            }

            set
            {
                if (this.deleteEnabled != value)
                {
                    this.deleteEnabled = value;
                    this.OnPropertyChanged("DeleteEnabled");
                }
            }
        }

        public MeasurementType MeasurementType => this.measurementLayer.MeasurementType;

        /// <summary>
        /// Sealed here; the base flags are computed first, then DeleteEnabled mirrors the owner's
        /// RemoveEnabled.
        /// </summary>
        public sealed override void Refresh()
        {
            base.Refresh();

            this.DeleteEnabled = this.LayerControlViewModel.RemoveEnabled;
        }

        public override bool IsLicensed(ILicenseService licenseService)
        {
            return licenseService.GetLicense(LicenseOptionName.MeasuringTool).IsActivated;
        }

        public override bool? CanAlign(AlignmentType alignmentType)
        {
            // Returns true only for Pair and false for every other type; it never returns null.
            return alignmentType == AlignmentType.Pair;
        }

        private bool CanClearAlignment
        {
            get
            {
                // All three must hold: alignment section enabled, Alignment permission on the
                // layer, and at least one TransformHistory entry, so an empty history always gives
                // false.
                return
                    this.LayerControlViewModel.AlignmentSectionEnabled &&
                    this.measurementLayer.Permissions.HasFlag(LayerPermission.Alignment) &&
                    this.measurementLayer.TransformHistory.Count > 0;
            }
        }

        private void ClearAlignment()
        {
            this.measurementLayer.TransformHistory.Clear();
        }
    }
}
