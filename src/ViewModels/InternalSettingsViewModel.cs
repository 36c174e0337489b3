/*
 * Edits the internal set of license options and also hosts the language settings page.
 * ImportSettings builds one OptionDescriptor per LicenseOptionName value, marking those the
 * provider reports as licensed, and sorts them by display name. It then selects the first license
 * type whose option set matches exactly, or the inserted "Custom" entry when none match. Changing
 * the selected license or any option marks the model dirty. Apply writes the enabled options
 * through the provider and reports that a restart is needed when anything changed. Options stays
 * null until ImportSettings has run, so selection and Apply depend on that call first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Rendario.Applications.Perseus.Interfaces;
using Maps.Licensing;
using Maps.Licensing.Interfaces;
using Maps.Licensing.Providers;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.ViewModels.Interfaces;


namespace Maps.UI.ViewModels
{
    public class InternalSettingsViewModel : ISettings, INotifyPropertyChanged
    {
        public class OptionDescriptor : IComparable
        {
            private bool isEnabled;

            public event EventHandler IsEnabledChanged;

            public OptionDescriptor(string name, bool enabled, LicenseOptionName option)
            {
                DisplayName = name;
                IsEnabled = enabled;
                LicenseOptionName = option;
            }

            public string DisplayName { get; internal set; }
            public LicenseOptionName LicenseOptionName { get; internal set; }

            public bool IsEnabled
            {
                get { return isEnabled; }
                set
                {
                    if (value != isEnabled)
                    {
                        isEnabled = value;
                        IsEnabledChanged?.Invoke(this, EventArgs.Empty);
                    }
                }
            }

            /// <summary>
            /// Used by Options.Sort; any other kind of object compares as equal.
            /// </summary>
            public int CompareTo(object obj)
            {
                return obj is OptionDescriptor
                           ? DisplayName.CompareTo(((OptionDescriptor)obj).DisplayName)
                           : 0;
            }
        }

        private CommercialLicense selectedLicenseType;
        private bool optionsPanelIsEnabled;
        private bool isDirty;
        private InternalLicenseOptionProvider provider;

        public LanguageSettingsViewModel LanguageSettingsViewModel { get; private set; }

        public List<OptionDescriptor> Options { get; set; }
        public IEnumerable<CommercialLicense> LicenseTypes { get; private set; }


        /// <summary>
        /// The setter raises PropertyChanged and marks the model dirty even when the same license
        /// is set again. A license with a non-null EnabledOptions overwrites every option's
        /// checkbox from its flags and disables the options panel; one with null EnabledOptions
        /// leaves the options as they are and enables the panel.
        /// </summary>
        public CommercialLicense SelectedLicenseType
        {
            get
            {
                return selectedLicenseType;
            }

            set
            {
                if (!ReferenceEquals(selectedLicenseType, value))
                {
                    selectedLicenseType = value;
                    if (IsCustom())
                    {
                        UpdateOptionsFromFlags(selectedLicenseType.EnabledOptions);
                    }

                    OptionsPanelIsEnabled = !IsCustom();
                }

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedLicenseType)));
                IsDirty = true;
            }
        }

        private bool IsCustom()
        {
            return selectedLicenseType.EnabledOptions != null;
        }

        /// <summary>
        /// Each option is enabled exactly when the license lists an option with the same name; each
        /// change fires IsEnabledChanged, which sets IsDirty.
        /// </summary>
        private void UpdateOptionsFromFlags(IEnumerable<ILicenseOption> licOptions)
        {
            foreach (var option in Options)
            {
                option.IsEnabled = licOptions.FirstOrDefault(o => o.LicenseName == option.LicenseOptionName) != null;
            }
        }

        public bool OptionsPanelIsEnabled
        {
            get
            {
                return optionsPanelIsEnabled;
            }
            set
            {
                if (optionsPanelIsEnabled != value)
                {
                    optionsPanelIsEnabled = value;
                }

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OptionsPanelIsEnabled)));
            }
        }

        public bool IsValid { get; set; }

        /// <summary>
        /// AreSettingsChanged fires on every assignment, even when the value does not change.
        /// </summary>
        public bool IsDirty
        {
            get
            {
                return isDirty;
            }

            set
            {
                if (isDirty != value)
                {
                    isDirty = value;
                }
                AreSettingsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public InternalSettingsViewModel(string appDataPath, IConfigurationService configService)
        {
            LanguageSettingsViewModel = new LanguageSettingsViewModel(configService);
            provider = new InternalLicenseOptionProvider(appDataPath);

            // A "Custom" entry is placed first, so it is also the fallback that
            // MatchLicenseToFlags picks when no license matches.
            var licenseTypes = new List<CommercialLicense>(CommercialLicenses.AllLicenses);
            licenseTypes.Insert(0, new CommercialLicense() { DisplayName = "Custom", ShortName = "Custom" });
            LicenseTypes = licenseTypes;
        }

        private void OptionDesc_IsEnabledChanged(object sender, EventArgs e)
        {
            IsDirty = true;
        }

        #region ISettings methods

        public event EventHandler AreSettingsChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        public ApplySettingsResult Apply()
        {
            // The result is decided before writing, yet the option list is always written. For
            // example, if nothing was changed since import, the same options are written again and
            // NoChange is returned.
            ApplySettingsResult result = IsDirty ? ApplySettingsResult.ChangeNeedsRestart : ApplySettingsResult.NoChange;

            var enabledOptions = new List<LicenseOptionName>();
            foreach (var o in Options)
            {
                if (o.IsEnabled)
                {
                    enabledOptions.Add(o.LicenseOptionName);
                }
            }
            provider.Write(enabledOptions);

            LanguageSettingsViewModel.Apply();
            IsDirty = false;

            return result;
        }

        public void ImportSettings()
        {
            LanguageSettingsViewModel.ImportSettings();

            Options = new List<OptionDescriptor>();
            var licensedOptions = provider.Read();

            Type optionType = typeof(LicenseOptionName);

            foreach (LicenseOptionName option in Enum.GetValues(typeof(LicenseOptionName)))
            {
                // Each enum member must carry a DescriptionAttribute, or the index [0] throws; its
                // text becomes the display name.
                string name = ((System.ComponentModel.DescriptionAttribute)optionType.GetMember(option.ToString())[0].GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false)[0]).Description;
                bool enabled = licensedOptions.Any((ILicenseOption l) => { return l.LicenseName == option; });
                var optionDesc = new OptionDescriptor(name, enabled, option);
                optionDesc.IsEnabledChanged += OptionDesc_IsEnabledChanged;
                Options.Add(optionDesc);
            }

            Options.Sort();
            // Selecting the license sets IsDirty through the setter, so IsDirty is reset to false
            // right after.
            MatchLicenseToFlags();
            IsValid = true;
            IsDirty = false;

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Options)));
        }

        private void MatchLicenseToFlags()
        {
            bool match = true;
            foreach (var l in LicenseTypes)
            {
                match = true;
                foreach (var option in Options)
                {
                    // A license with null EnabledOptions has no options, so it matches only when
                    // no option is enabled.
                    bool hasOption = l.EnabledOptions?.FirstOrDefault((ILicenseOption o) => { return o.LicenseName == option.LicenseOptionName; }) != null;

                    if ((option.IsEnabled && !hasOption) || (!option.IsEnabled && hasOption))
                    {
                        match = false;
                        break;
                    }
                }

                if (match)
                {
                    SelectedLicenseType = l;
                    break;
                }
            }

            if (!match)
            {
                SelectedLicenseType = LicenseTypes.First();
            }
        }

        public void RefreshSettings()
        {
            LanguageSettingsViewModel.RefreshSettings();
        }

        #endregion
    }
}
