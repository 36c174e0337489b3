/*
 * Holds the stitching preferences shown on a settings page and copies them to and from the stored
 * IStitchingSettings. Each property setter changes its field only when the value differs, then
 * raises change notification and marks the model dirty. ImportSettings loads every field from
 * storage and notifies all properties at once. Apply writes everything back through WriteSettings
 * and clears the dirty flag. The project and file output options are kept so that at least one of
 * them stays on.
 */
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Stitching.Types;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.ViewModels.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Maps.UI.ViewModels
{
    public class StitchingSettingsViewModel : ViewModelBase, ISettings
    {

        #region members
        /// <summary>
        /// Resolved once in the constructor and reused by import and write.
        /// </summary>
        private IConfigurationService configService;

        private bool isDirty;

        private bool autoalign;
        private bool cropStitchedImage;
        private bool blendStitchedTiles;
        private bool normalizeBrightness;
        private bool useCalculatedPositions;
        private bool useTargetImagePixelWidth;
        private int targetImagePixelWidth;
        private bool addScaleBar;
        private bool stitchToProject;
        private bool stitchToFile;

        private StitchingProfile currentProfile;
        #endregion



        #region Constructor
        public StitchingSettingsViewModel()
        {
            configService = MapsServices.GetService<IConfigurationService>();
            var settings = configService.GetSettings<IStitchingSettings>();
            this.StitchingProfiles = settings.StitchingProfiles;
            // This goes through the property setter, so a preset that differs from the field's
            // default already sets IsDirty during construction. The other fields stay at their
            // defaults until ImportSettings runs.
            this.CurrentProfile = settings.StitchingPreset;
        }

        #endregion
        #region ISettings

        /// <summary>
        /// Reports success unconditionally after writing.
        /// </summary>
        public ApplySettingsResult Apply()
        {
            WriteSettings();
            return ApplySettingsResult.Success;
        }

        public void ImportSettings()
        {
            var settings = configService.GetSettings<IStitchingSettings>();
            // Fields are assigned directly, bypassing the setters. Loading therefore changes
            // neither IsDirty nor the rule that keeps one output on, and it raises no per-field
            // events.
            currentProfile = settings.StitchingPreset;
            autoalign = settings.Autoalign;
            cropStitchedImage = settings.CropStitchedImage;
            blendStitchedTiles = settings.BlendStitchedTiles;
            normalizeBrightness = settings.NormalizeBrightess;
            // A null stored width means the limit is off, and the editor then shows 1024. A stored
            // 2048 turns the limit on with 2048.
            useTargetImagePixelWidth = settings.TargetImagePixelWidth != null;
            targetImagePixelWidth = useTargetImagePixelWidth ? settings.TargetImagePixelWidth.Value : 1024;
            addScaleBar = settings.AddScaleBar;
            stitchToProject = settings.StitchToProject;
            stitchToFile = settings.StitchToFile;
            useCalculatedPositions = settings.UseCalculatedPositions;

            // Notifications follow all assignments, so bound controls never see a half-loaded mix
            // of old and new values.
            OnPropertyChanged(nameof(CurrentProfile));
            OnPropertyChanged(nameof(Autoalign));
            OnPropertyChanged(nameof(CropStitchedImage));
            OnPropertyChanged(nameof(BlendStitchedTiles));
            OnPropertyChanged(nameof(NormalizeBrightness));
            OnPropertyChanged(nameof(UseTargetImagePixelWidth));
            OnPropertyChanged(nameof(TargetImagePixelWidth));
            OnPropertyChanged(nameof(AddScaleBar));
            OnPropertyChanged(nameof(StitchToProject));
            OnPropertyChanged(nameof(StitchToFile));
            OnPropertyChanged(nameof(UseCalculatedPositions));
        }

        /// <summary>
        /// Copies every field into the stored settings and clears the dirty state.
        /// </summary>
        private void WriteSettings()
        {
            var settings = configService.GetSettings<IStitchingSettings>();
            settings.StitchingPreset = currentProfile;
            settings.Autoalign = autoalign;
            settings.CropStitchedImage = cropStitchedImage;
            settings.BlendStitchedTiles = blendStitchedTiles;
            settings.NormalizeBrightess = normalizeBrightness;
            // The reverse of the import mapping: with the limit off, null is stored and the typed
            // width is lost. A later import then shows 1024 again.
            settings.TargetImagePixelWidth = useTargetImagePixelWidth ? targetImagePixelWidth : (int?)null;
            settings.AddScaleBar = addScaleBar;
            settings.StitchToProject = stitchToProject;
            settings.StitchToFile = stitchToFile;
            settings.UseCalculatedPositions = UseCalculatedPositions;
            // Clearing the flag raises AreSettingsChanged, so listeners learn the settings are
            // saved.
            this.IsDirty = false;
        }

        public void RefreshSettings()
        {
            //nothing to do
        }

        #endregion


        #region ISettingsViewModel
        public event EventHandler AreSettingsChanged;

        /// <summary>
        /// The IsDirty state is true when one or more Settings Values of the SettingsModel
        /// have been changed but are not yet saved.
        /// This state can be used to indicate that the Apply operation can be called.
        /// Setting this state from true to false is done inside the SettingsViewModel.
        /// </summary>
        public bool IsDirty
        {
            get => isDirty;
            // Raises AreSettingsChanged on every assignment, even when the value is unchanged, so
            // WriteSettings's reset also notifies listeners.
            private set
            {
                isDirty = value;
                AreSettingsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Reports valid unconditionally; no field is checked.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return true;
            }
        }
        #endregion
        public bool Autoalign
        {
            get => autoalign;
            set
            {
                if (autoalign != value)
                {
                    autoalign = value;
                    OnPropertyChanged(nameof(Autoalign));
                    IsDirty = true;
                }
            }
        }

        public bool CropStitchedImage
        {
            get => cropStitchedImage;
            set
            {
                if (cropStitchedImage != value)
                {
                    cropStitchedImage = value;
                    OnPropertyChanged(nameof(CropStitchedImage));
                    IsDirty = true;
                }
            }
        }

        public bool BlendStitchedTiles
        {
            get => blendStitchedTiles;
            set
            {
                if (blendStitchedTiles != value)
                {
                    blendStitchedTiles = value;
                    OnPropertyChanged(nameof(BlendStitchedTiles));
                    IsDirty = true;
                }
            }
        }

        public bool NormalizeBrightness
        {
            get => normalizeBrightness;
            set
            {
                if (normalizeBrightness != value)
                {
                    normalizeBrightness = value;
                    OnPropertyChanged(nameof(NormalizeBrightness));
                    IsDirty = true;
                }
            }
        }

        public bool UseCalculatedPositions
        {
            get => useCalculatedPositions;
            set
            {
                if (useCalculatedPositions != value)
                {
                    useCalculatedPositions = value;
                    OnPropertyChanged(nameof(UseCalculatedPositions));
                    IsDirty = true;
                }
            }
        }

        /// <summary>
        /// Fixed tooltip text for the UseCalculatedPositions option.
        /// </summary>
        public string UseCalculatedPositionsTooltip
        {
            get
            {
                return "Will always use the calculated tile position, even if it was marked red.";
            }
        }

        public bool UseTargetImagePixelWidth
        {
            get => useTargetImagePixelWidth;
            set
            {
                if (useTargetImagePixelWidth != value)
                {
                    useTargetImagePixelWidth = value;
                    OnPropertyChanged(nameof(UseTargetImagePixelWidth));
                    IsDirty = true;
                }
            }
        }

        /// <summary>
        /// No range check; any int, including zero or a negative value, is accepted and stored.
        /// </summary>
        public int TargetImagePixelWidth
        {
            get => targetImagePixelWidth;
            set
            {
                if (targetImagePixelWidth != value)
                {
                    targetImagePixelWidth = value;
                    OnPropertyChanged(nameof(TargetImagePixelWidth));
                    IsDirty = true;
                }
            }
        }

        public bool AddScaleBar
        {
            get => addScaleBar;
            set
            {
                if (addScaleBar != value)
                {
                    addScaleBar = value;
                    OnPropertyChanged(nameof(AddScaleBar));
                    IsDirty = true;
                }
            }
        }

        public bool StitchToProject
        {
            get => stitchToProject;
            set
            {
                if (stitchToProject != value)
                {
                    stitchToProject = value;
                    OnPropertyChanged(nameof(StitchToProject));
                    IsDirty = true;
                    // If switching this off would leave both outputs off, the file output is
                    // switched on through its own setter. For example, with file off, clearing
                    // project sets StitchToFile to true; that setter then sees project off but
                    // file on and stops, so there is no recursion.
                    if (!stitchToProject && !stitchToFile)
                        StitchToFile = true;
                }
            }
        }

        public bool StitchToFile
        {
            get => stitchToFile;
            set
            {
                if (stitchToFile != value)
                {
                    stitchToFile = value;
                    OnPropertyChanged(nameof(StitchToFile));
                    IsDirty = true;
                    // Mirror of the rule in StitchToProject: turning file output off while project
                    // output is also off switches project output back on.
                    if (!stitchToProject && !stitchToFile)
                        StitchToProject = true;
                }
            }
        }

        public StitchingProfile CurrentProfile
        {
            get => currentProfile;
            set
            {
                if (currentProfile != value)
                {
                    currentProfile = value;
                    // Unlike the other setters, this one marks the model dirty before raising the
                    // property notification.
                    IsDirty = true;
                    OnPropertyChanged(nameof(CurrentProfile));
                }
            }
        }
        /// <summary>
        /// Holds the list taken from the stored settings at construction; it is not reloaded by
        /// ImportSettings.
        /// </summary>
        public List<StitchingProfile> StitchingProfiles { get; }
    }
}
