/*
 * Shows an annotation layer in the layer control. It wires three commands to the layer: clearing
 * its alignment history, deleting the selected layers, and publishing a save-image request that
 * describes the area's placement. Whether the commands can run comes from the parent
 * LayerControlViewModel and from the layer. Refresh copies the parent's RemoveEnabled into
 * DeleteEnabled. The constructor calls Refresh once, so the flag starts out in step with the
 * parent.
 */
using Maps.Plugins.ViewModels;
using System.Windows.Input;
using Rendario.Applications.Perseus.Project;
using Maps.Plugins.ViewModels.Messaging;
using Rendario.Types;
using Maps.Plugins.Interfaces;
using Maps.Licensing.Interfaces;

namespace Maps.UI.ViewModels.LayerControlViewModels
{
    /// <summary>
    /// Message published by SaveImage with the annotation area's transformed origin, size and
    /// rotation; the values are fixed at construction.
    /// </summary>
    public class SaveImageToFileMessage
    {
        public SaveImageToFileMessage(PointLength origin, SizeLength size, Angle angle)
        {
            Origin = origin;
            Size = size;
            Angle = angle;
        }

        public PointLength Origin { get; }
        public SizeLength Size { get; }
        public Angle Angle { get; }
    }

    public class AnnotationLayerViewModel : VisibleLayerViewModel
    {
        #region layer

        /// <summary>
        /// The base class's Layer, cast with "as"; it is null if that Layer is not an
        /// AnnotationLayer.
        /// </summary>
        public AnnotationLayer AnnotationLayer
        {
            get
            {
                return Layer as AnnotationLayer;
            }
        }

        #endregion

        #region ctor

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="layerControlViewModel"></param>
        /// <param name="layer"></param>
        public AnnotationLayerViewModel(LayerControlViewModel layerControlViewModel, AnnotationLayer layer) : base(layerControlViewModel, layer)
        {
            // Clear-alignment can run only while CanClearAlignment holds, so the command is
            // disabled when there is no transform history to clear.
            this.ClearAlignmentCommand = new MapsCommand(_ => this.ClearAlignment(),
                () => this.CanClearAlignment, nameof(this.ClearAlignmentCommand), isLayerManipulationCommand: false);

            // Delete has no can-execute predicate; whether deleting is allowed is exposed
            // separately through DeleteEnabled.
            this.DeleteCommand = new MapsCommand(_ => this.Delete(), nameof(this.DeleteCommand), isLayerManipulationCommand: false);
            this.SaveImageCommand = new MapsCommand(_ => this.SaveImage(), () => this.CanSaveImage, nameof(this.SaveImageCommand), isLayerManipulationCommand: false);

            // Runs last so that DeleteEnabled takes the parent's current RemoveEnabled value once
            // all commands exist.
            Refresh();
        }

        #endregion

        #region commands

        /// <summary>
        /// clear alignment
        /// </summary>
        public ICommand ClearAlignmentCommand { get; }

        /// <summary>
        /// delete command
        /// </summary>
        public ICommand DeleteCommand { get; }

        /// <summary>
        /// save image command
        /// </summary>
        public ICommand SaveImageCommand { get; }

        #endregion

        #region command properties

        /// <summary>
        /// use this property to decide whether this layer can clear alignment
        /// </summary>
        private bool CanClearAlignment
        {
            get
            {
                // Needs both the parent's alignment section to be enabled and at least one
                // recorded transform; an empty history disables the command.
                return this.LayerControlViewModel.AlignmentSectionEnabled && this.AnnotationLayer.TransformHistory.Count > 0;
            }
        }

        /// <summary>
        /// determines whether the layer is an area
        /// </summary>
        private bool CanSaveImage
        {
            // Only area annotations can be saved as an image; this one value drives
            // SaveImageCommand, SaveImageIsEnabled and SaveImageIsVisible.
            get { return this.AnnotationLayer.IsArea; }
        }

        #endregion

        #region commands execution

        private void ClearAlignment()
        {
            // Drops every recorded transform at once, so CanClearAlignment is false afterwards.
            this.AnnotationLayer.TransformHistory.Clear();
        }

        public void Delete()
        {
            // Goes through the parent, which removes all currently selected layers and not only
            // this one.
            this.LayerControlViewModel.RemoveSelectedLayers();
        }

        public void SaveImage()
        {
            var orig = this.AnnotationLayer.GetTransformedOrigin();
            // The transformed origin's X and Y are cast to Length one by one to build the
            // PointLength the message needs.
            PointLength origin = new PointLength((Length)orig.X, (Length)orig.Y);
            var size = this.AnnotationLayer.Size;
            var rotation = this.AnnotationLayer.LayerRotation;
            // Published on the current thread, so subscribers run before SaveImage returns.
            EventAggregator.PublishOnCurrentThread(new SaveImageToFileMessage(origin, size, rotation));
        }

        #endregion

        #region properties

        /// <summary>
        /// Both flags mirror IsArea; neither raises its own change notification here.
        /// </summary>
        public bool SaveImageIsEnabled { get { return this.CanSaveImage; } }

        public bool SaveImageIsVisible { get { return this.CanSaveImage; } }

        private bool deleteEnabled;
        public bool DeleteEnabled
        {
            get { return this.deleteEnabled; }
            set
            {
                // Raises DeleteEnabled only on a real change, so repeated Refresh calls with the
                // same parent state stay silent.
                if (this.deleteEnabled != value)
                {
                    this.deleteEnabled = value;
                    OnPropertyChanged("DeleteEnabled");
                }
            }
        }

        #endregion
        #region public methods

        /// <summary>
        /// updates the properties that are dependent on various variables
        /// </summary>
        public sealed override void Refresh()
        {
            base.Refresh();

            this.DeleteEnabled = this.LayerControlViewModel.RemoveEnabled;
        }

        #endregion

        public override bool IsLicensed(ILicenseService licenseService)
        {
            // Licensed only when the Annotation license option is activated in the given service.
            return licenseService.GetLicense(LicenseOptionName.Annotation).IsActivated;
        }

        public override bool? CanAlign(AlignmentType alignmentType)
        {
            // Returns true only for Annotation alignment and false for every other type; it never
            // returns null.
            return alignmentType == AlignmentType.Annotation;
        }
    }
}
