/*
 * Backs a panel that edits one layer at a time. Assigning CurrentLayer moves the change
 * subscription from the old layer to the new one, recomputes IsEditable and refreshes the
 * dependent properties. After that, the layer's own change notifications are forwarded under the
 * same names. Name, opacity and permission properties read through to the layer, with fallbacks
 * when none is set, and renames are checked against file-name rules and sibling names.
 */
using System.ComponentModel;
using Rendario.Applications.Common.Utils;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Logging;
using Maps.Plugins.ViewModels;

namespace Maps.UI.ViewModels
{
    public class BasicLayerEditControlViewModel : ViewModelBase, ILayerDependant
    {
        private ILayer currentLayer;
        private bool visible;
        private bool isEditable = false;
        /// <summary>
        /// Looked up from the service locator on every access.
        /// </summary>
        private IProjectService projectService => MapsServices.GetService<IProjectService>();

        public BasicLayerEditControlViewModel()
        {
        }

        /// <summary>
        /// Only the current layer needs detaching; earlier layers were detached when they were
        /// replaced.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing && currentLayer != null)
            {
                currentLayer.PropertyChanged -= currentLayer_PropertyChanged;
            }
            base.OnDispose(disposing);
        }

        public virtual ILayer CurrentLayer
        {
            get { return currentLayer; }
            set
            {
                if (value != currentLayer)
                {
                    if (currentLayer != null)
                    {
                        currentLayer.PropertyChanged -= currentLayer_PropertyChanged;
                    }
                    currentLayer = value;
                    // Tile, annotation, holder and holder fiducial layers are never editable here,
                    // and neither is a missing layer.
                    this.IsEditable = currentLayer != null &&
                                      !(currentLayer is TileLayer ||
                                      currentLayer is AnnotationLayer ||
                                      currentLayer is HolderLayer || 
                                      currentLayer is HolderFiducialLayer);
                    if (currentLayer != null)
                    {
                        currentLayer.PropertyChanged += currentLayer_PropertyChanged;
                    }
                    OnPropertyChanged(nameof(CurrentLayer));
                    OnPropertyChanged(nameof(IsReadOnly));
                    OnPropertyChanged(nameof(DisplayName));
                    OnPropertyChanged(nameof(Opacity));
                    OnPropertyChanged(nameof(CanRenameLayer));
                }
            }
        }

        /// <summary>
        /// Forwards every layer property name unchanged. A Permissions change also refreshes
        /// CanRenameLayer, whose value depends on it.
        /// </summary>
        private void currentLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(e.PropertyName);
            if (e.PropertyName.Equals("Permissions"))
            {
                OnPropertyChanged(nameof(CanRenameLayer));
            }
        }

		public string GetCurrentLayerName() {
		   return CurrentLayer?.DisplayName;
		}

        
        
        public bool Visible
        {
            get { return visible; }
            set
            {
                if (visible != value)
                {
                    visible = value;
                    OnPropertyChanged(nameof(Visible));
                }
            }
        }

        public virtual bool IsEditable
        {
            get => isEditable;

            private set
            {
                isEditable = value;
                OnPropertyChanged(nameof(IsEditable));
            }
        }

        public virtual string DisplayName
        {
            get
            {
                if (currentLayer != null)
                {
                    return currentLayer.DisplayName;
                }
                return string.Empty;
            }
            set
            {
                // Only trailing spaces are removed, so "Layer 1  " becomes "Layer 1". A trimmed
                // value equal to the current name is ignored. The value must be non-null.
                var trimmedValue = value.TrimEnd(' ');
                if (!trimmedValue.Equals(DisplayName))
                {
                    if (FileNameHelper.IsInvalid(trimmedValue, "Entered Name", out var memo))
                    {
                        throw new ValidationException(memo);
                    }
                    // Asks the project for a unique name under the layer's parent, excluding the
                    // layer itself. If the answer differs from the requested name, that name is
                    // taken and the edit is rejected.
                    var uniqueName = projectService.CurrentProject.GetUniqueLayerName(projectService.CurrentProject.FindParentLayer(currentLayer), trimmedValue, true, currentLayer);
                    if (!trimmedValue.Equals(uniqueName))
                    {

                        throw new ValidationException("Name must be unique");
                    }
                    CurrentLayer.DisplayName = trimmedValue;
                    OnPropertyChanged(nameof(DisplayName));
                }
            }
        }

        public virtual bool IsReadOnly
        {
            get
            {
                // The layer is read-only unless one is set and it grants Writable.
                return currentLayer == null || !currentLayer.Permissions.HasFlag(LayerPermission.Writable);
            }
        }

        public virtual bool CanRenameLayer
        {
            get
            {
                return currentLayer != null && currentLayer.Permissions.HasFlag(LayerPermission.Renameable);
            }
        }

        public virtual double Opacity
        {
            get
            {
                if (currentLayer != null)
                {
                    return currentLayer.Opacity;
                }
                // Reports full opacity when no layer is set. The setter writes straight to the
                // layer, so it needs one.
                return 1.0;
            }
            set
            {
                currentLayer.Opacity = value;
                OnPropertyChanged(nameof(Opacity));
            }
        }
    }

}
