/*
 * Backs a font settings editor: it builds a sorted list of installed font families and the sizes 8
 * through 32, then holds the chosen family, size, bold flag and italic flag. Each setter notifies
 * bindings only when the value really changes, and then raises IsDirtyEvent so listeners know the
 * settings were edited. FontString is a string view of the selected family, and setting it checks
 * the name against the installed fonts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Maps.Plugins.Interfaces.Services;

namespace Maps.UI.ViewModels
{
    /// <summary>
    /// View model for Free Text settings.
    /// </summary>
    public class FontSettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public FontSettingsViewModel()
        {
            // boldText already starts false, so this assignment raises neither change nor dirty
            // notifications.
            SettingFontList();

            InitSizeList();

            BoldText = false;
        }

        /// <summary>
        /// Setting font list.
        /// </summary>
        private void SettingFontList()
        {
            FontFamilyList = new List<System.Windows.Media.FontFamily>();

            // Families come from System.Drawing and are rebuilt by name as WPF FontFamily objects
            // so the WPF view can bind to them.
            foreach (System.Drawing.FontFamily fontFamily in System.Drawing.FontFamily.Families)
            {
                System.Windows.Media.FontFamily wpfFontFamily = new System.Windows.Media.FontFamily(fontFamily.Name);

                FontFamilyList.Add(wpfFontFamily);
            }

            // Source holds the name passed to the constructor, so the list comes out in
            // alphabetical order by family name.
            FontFamilyList = FontFamilyList.OrderBy(f => f.Source).ToList();
        }

        /// <summary>
        /// Initialize Size list.
        /// </summary>
        private void InitSizeList()
        {
            SizeList = new List<int>();

            // Produces 25 entries, from 8 to 32 inclusive.
            for (int i = 8; i <= 32; ++i)
            {
                SizeList.Add(i);
            }
        }

        private int selectedSize;
        /// <summary>
        /// Gets or sets Selected Size.
        /// </summary>
        public int SelectedSize
        {
            get { return selectedSize; }
            set
            {
                if (value != selectedSize)
                {
                    selectedSize = value;
                    OnPropertyChanged("SelectedSize");
                    // PatternText depends on the size, so its binding is refreshed as well.
                    OnPropertyChanged("PatternText");

                    OnIsDirtyEvent(true);
                }
            }
        }

        /// <summary>
        /// Gets the size list.
        /// </summary>
        public List<int> SizeList { get; private set; }

        /// <summary>
        /// Gets or sets the font string
        /// </summary>
        public string FontString
        {
            get { return SelectedFontFamily?.Source; }
            set
            {
                // With no selection yet, any value is processed; otherwise an unchanged name is
                // ignored.
                if (SelectedFontFamily == null || value != SelectedFontFamily.Source)
                {
                    // A name counts as installed if it exactly matches an entry in either WPF's
                    // system font list or the System.Drawing family list.
                    bool isSystemFont = System.Windows.Media.Fonts.SystemFontFamilies.Any(f => f.Source == value) ||
                                        System.Drawing.FontFamily.Families.Any(f => f.Name == value);
                    if (isSystemFont)
                    {
                        SelectedFontFamily = new System.Windows.Media.FontFamily(value);
                    }
                    else
                    {
                        // Null or unknown names fall back to Times New Roman, which still goes
                        // through SelectedFontFamily and so marks the settings dirty.
                        SelectedFontFamily = new System.Windows.Media.FontFamily("Times New Roman");
                    }
                }
            }
        }

        public string PatternText
        {
            get
            {
                string patternText = "AaBbZz123";

                // At size 30 and above the sample drops one character, so size 32 shows AaBbZz13
                // instead of AaBbZz123.
                if (SelectedSize >= 30)
                {
                    patternText = "AaBbZz13";
                }

                return patternText;
            }
        }

        /// <summary>
        /// Gets the font  list.
        /// </summary>
        public List<System.Windows.Media.FontFamily> FontFamilyList { get; private set; }

        private System.Windows.Media.FontFamily selectedFontFamily;
        /// <summary>
        /// Gets or sets the selected font family.
        /// </summary>
        public System.Windows.Media.FontFamily SelectedFontFamily
        {
            get { return selectedFontFamily; }
            set
            {
                if (value != selectedFontFamily)
                {
                    selectedFontFamily = value;
                    OnPropertyChanged("SelectedFontFamily");
                    // FontString is derived from the selected family, so its binding is notified
                    // too.
                    OnPropertyChanged("FontString");

                    OnIsDirtyEvent(true);
                }
            }
        }

        private bool boldText;
        /// <summary>
        /// Gets or sets whether the bold text is enable.
        /// </summary>
        public bool BoldText
        {
            get { return boldText; }
            set
            {
                if (value != boldText)
                {
                    boldText = value;
                    OnPropertyChanged("BoldText");

                    OnIsDirtyEvent(true);
                }
            }
        }

        private bool italicText;
        /// <summary>
        /// Gets or sets whether the italic text is enable.
        /// </summary>
        public bool ItalicText
        {
            get { return italicText; }
            set
            {
                if (value != italicText)
                {
                    italicText = value;
                    OnPropertyChanged("ItalicText");

                    OnIsDirtyEvent(true);
                }
            }
        }

        /// <summary>
        /// Notify the Free Text Settings is changed.
        /// </summary>
        public event System.EventHandler<Rendario.EventArgs<bool>> IsDirtyEvent;
        /// <summary>
        /// Every setter in this class calls this after a real change and passes true.
        /// </summary>
        protected virtual void OnIsDirtyEvent(bool isDirty)
        {
            IsDirtyEvent?.Invoke(this, new Rendario.EventArgs<bool>(isDirty));
        }
    }
}
