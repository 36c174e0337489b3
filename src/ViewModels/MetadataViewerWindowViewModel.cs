/*
 * Builds a non-modal window listing one tab per readable metadata entry of a layer. The
 * constructor asks the metadata service for all entries under the layer's Guid and skips empty
 * values. It picks an XML or INI tab view model from the key's file extension and logs a warning
 * for any other extension. The first tab is selected, and the copy command copies the selected
 * tab's text. That command is enabled only while at least one tab exists.
 */
namespace Maps.UI.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Controls;
    using Maps.Plugins.Services;
    using Maps.Plugins.ViewModels;
    using Maps.Plugins.ViewModels.Controls;
    using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs;
    using Maps.Common.Services;
    using Maps.Common.Services.Metadata.Interfaces;
    using Rendario.Applications.Perseus.Project;

    public class MetadataViewerWindowViewModel : WindowViewModelBase
    {
        private List<IMetadataTabViewModel> metadataViewModelList;
        private IMetadataTabViewModel selectedMetadataViewModel;

        public IMapsCommand CopyToClipboardCommand { get; }

        /// <summary>
        /// This reads the backing list directly, so it reflects tabs added to that list after
        /// construction.
        /// </summary>
        public bool IsMetadataEmpty => this.metadataViewModelList.Count == 0;

        public Guid LayerGuid { get; }

        public List<IMetadataTabViewModel> MetadataViewModelList
        {
            get => metadataViewModelList;
            set
            {
                this.metadataViewModelList = value;
                this.OnPropertyChanged(nameof(this.MetadataViewModelList));
            }
        }

        public IMetadataTabViewModel SelectedMetadataViewModel 
        { 
            get => selectedMetadataViewModel;
            set
            {
                this.selectedMetadataViewModel = value;
                this.OnPropertyChanged(nameof(this.SelectedMetadataViewModel));
            }
        }

        /// <summary>
        /// The prefix is added on write, so setting "Layer 1" makes the getter return "Metadata
        /// Viewer - Layer 1". Because this property hides the base one with new rather than
        /// overriding it, writes made through a WindowViewModelBase reference skip the prefix.
        /// </summary>
        public new string Title
        {
            get
            {
                return base.Title;
            }

            set
            {
                base.Title = "Metadata Viewer - " + value;
            }
        }

        public event EventHandler IsFocusRequired;

        public sealed override bool IsModal { get; set; }

        public MetadataViewerWindowViewModel(ILayer layer)
        {
            this.LayerGuid = layer.Guid;
            this.Title = layer.DisplayName;
            this.IsModal = false;

            // The list must exist before the loop adds to it. Adding items through List.Add raises
            // no change notification, so only this assignment notifies bindings.
            this.MetadataViewModelList = new List<IMetadataTabViewModel>();
            var metadataList = MapsServices.GetService<IMetadataService>().GetAllLayerMetadata(this.LayerGuid);

            foreach (var metadata in metadataList)
            {
                if (string.IsNullOrEmpty(metadata.Value))
                {
                    continue;
                }

                // The extension match is exact and case-sensitive. A key ending in ".xml" gets an
                // XML tab, but one ending in ".XML" falls to the warning.
                var extension = Path.GetExtension(metadata.Key);
                switch (extension)
                {
                    case ".xml":
                        this.MetadataViewModelList.Add(new XmlMetadataTabViewModel(metadata.Key, metadata.Value));
                        break;
                    case ".ini":
                        this.MetadataViewModelList.Add(new IniMetadataTabViewModel(metadata.Key, metadata.Value));
                        break;
                    default:
                        Log.Warning("The metadata format is not handled by metadata viewer for " + layer.DisplayName + ".");
                        break;
                }
            }

            // FirstOrDefault leaves the selection null when no entry produced a tab.
            this.SelectedMetadataViewModel = this.MetadataViewModelList.FirstOrDefault();
            // The command is created after the list is filled, and its can-execute check blocks
            // copying while no tab exists.
            this.CopyToClipboardCommand = new MapsCommand(_ => this.SelectedMetadataViewModel.CopyToClipboard(), () => !this.IsMetadataEmpty, "CopyToClipboardCommand");
        }

        public void RaisedFocusRequired()
        {
            // The event is raised with a null sender, and the null-conditional call makes this a
            // no-op when there are no subscribers.
            this.IsFocusRequired?.Invoke(null, EventArgs.Empty);
        }
    }
}
