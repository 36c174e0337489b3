/*
 * Presents and edits the language, translation-editing and hot-key settings. Each setter pushes
 * its new value to the TranslationViewModel and writes it straight into the configuration's
 * language settings, so Apply has nothing left to do and IsDirty is always false. ImportSettings
 * loads the stored values into the backing fields, skipping the setters, so loading neither writes
 * the configuration back nor changes the translator.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Rendario.Applications.Perseus.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.ViewModels.Interfaces;
using WpfTranslationLibrary;


namespace Maps.UI.ViewModels
{
    public class LanguageSettingsViewModel : ISettings, INotifyPropertyChanged
    {
        private readonly IConfigurationService configService;


        private List<string> cultureOptions;

        private string currentLanguage;

        private bool editTranslationsEnabled;

        private bool hotKeysEnabled;

        /// <summary>
        /// The setters pass language, translation-editing and hot-key changes to this instance, and
        /// ImportSettings reads the culture list from it.
        /// </summary>
        private TranslationViewModel tvm = new TranslationViewModel();

        public LanguageSettingsViewModel(IConfigurationService configService)
        {
            this.configService = configService;
        }

        public bool IsValid { get { return true; } }
        public bool IsDirty { get { return false; } }

        public event EventHandler AreSettingsChanged;

        protected void OnAreSettingsChanged()
        {
            AreSettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        public ApplySettingsResult Apply()
        {
            return ApplySettingsResult.NoChange;
        }

        /// <summary>
        /// Must run before the pages are shown, since the culture list stays null until then.
        /// </summary>
        public void ImportSettings()
        {
            var languageSettings = configService.GetSettings<ILanguageSettings>();
            currentLanguage = languageSettings.Language;
            OnPropertyChanged(nameof(CurrentLanguage));
            OnPropertyChanged(nameof(LargeNumberExample));
            OnPropertyChanged(nameof(DateTimeExample));
            editTranslationsEnabled = languageSettings.EditTranslationsEnabled;
            OnPropertyChanged(nameof(EditTranslationsEnabled));
            hotKeysEnabled = languageSettings.HotKeysEnabled;
            OnPropertyChanged(nameof(HotKeysEnabled));

            CultureOptions = tvm.GetCultureOptions();
        }

        public void RefreshSettings()
        {
        }

        /// <summary>
        /// Returns the current time on every read, so raising its PropertyChanged re-renders the
        /// example in the newly chosen culture.
        /// </summary>
        public DateTime DateTimeExample => DateTime.Now;

        /// <summary>
        /// A fixed sample value that is re-read with CurrentLanguage to show the chosen culture's
        /// number format.
        /// </summary>
        public double LargeNumberExample => 100100.001001;

        public List<string> CultureOptions
        {
            get
            {
                return cultureOptions;
            }
            set
            {
                // Only a different list instance is stored and announced; reassigning the same
                // instance is ignored.
                if (!ReferenceEquals(cultureOptions, value))
                {
                    cultureOptions = value;
                    OnPropertyChanged(nameof(CultureOptions));
                }
            }
        }

        public string CurrentLanguage
        {
            get
            {
                return currentLanguage;
            }
            set
            {
                if (currentLanguage != value)
                {
                    currentLanguage = value;
                    // The translator is switched before the configuration is written and before
                    // listeners are notified, so the refreshed examples are formatted in the new
                    // culture.
                    tvm.SetLanguage(currentLanguage);
                    configService.GetSettings<ILanguageSettings>().Language = currentLanguage;
                    OnPropertyChanged(nameof(CurrentLanguage));
                    OnPropertyChanged(nameof(LargeNumberExample));
                    OnPropertyChanged(nameof(DateTimeExample));
                }
            }
        }

        public bool EditTranslationsEnabled
        {
            get
            {
                return editTranslationsEnabled;
            }
            set
            {
                if (editTranslationsEnabled != value)
                {
                    editTranslationsEnabled = value;
                    tvm.EditTranslationsEnabled = value;
                    configService.GetSettings<ILanguageSettings>().EditTranslationsEnabled = editTranslationsEnabled;
                    OnPropertyChanged(nameof(EditTranslationsEnabled));
                }
            }
        }

        public bool HotKeysEnabled
        {
            get
            {
                return hotKeysEnabled;
            }
            set
            {
                if (hotKeysEnabled != value)
                {
                    hotKeysEnabled = value;
                    tvm.HotKeysEnabled = value;
                    configService.GetSettings<ILanguageSettings>().HotKeysEnabled = hotKeysEnabled;
                    OnPropertyChanged(nameof(HotKeysEnabled));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
    }
}
