/*
 * Edits a FontFormat for the UI. Each setter writes straight into the wrapped format, raises its
 * change notifications and raises IsDirtyEvent with true. The constructor prepares the font and
 * size choices without raising anything. Font names are resolved against the installed WPF and GDI
 * font families, with a fixed fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Rendario;
using Maps.Common.Types;
using Maps.Common.Various;
using Maps.Plugins.ViewModels;

namespace Maps.UI.ViewModels
{
    public class FontFormatViewModel : ViewModelBase
    {
        /// <summary>
        /// Held by reference from the caller, so edits made here change that same format object.
        /// </summary>
        private readonly FontFormat fontFormat;
        private FontFamily selectedFontFamily;

        public List<int> SizeList { get; private set; }

        public List<FontFamily> FontFamilyList { get; private set; }

        public string FontString
        {
            get
            {
                return SelectedFontFamily.Source;
            }
            set
            {
                // Unknown names resolve to the fallback family in GetFontFamilyFrom rather than
                // being stored as typed.
                if (SelectedFontFamily == null || value != SelectedFontFamily.Source)
                {
                    SelectedFontFamily = GetFontFamilyFrom(value);
                }
            }
        }

        public int SelectedSize
        {
            get { return fontFormat.FontSize; }
            set
            {
                if (value != fontFormat.FontSize)
                {
                    fontFormat.FontSize = value;
                    OnPropertyChanged("SelectedSize");
                    // PatternText depends on the size, so its notification is raised along with
                    // the size's.
                    OnPropertyChanged("PatternText");
                    OnIsDirtyEvent(true);
                }
            }
        }

        public string PatternText
        {
            get
            {
                var pattern = "AaBbZz123";
                // Sizes of 30 or more use a sample one character shorter.
                if (SelectedSize >= 30)
                {
                    pattern = "AaBbZz13";
                }
                return pattern;
            }
        }

        public FontFamily SelectedFontFamily
        {
            get
            {
                return selectedFontFamily;
            }
            set
            {
                if (value != selectedFontFamily)
                {
                    selectedFontFamily = value;
                    // The value must not be null, since its Source is written into the format.
                    fontFormat.FontFamily = selectedFontFamily.Source;
                    OnPropertyChanged("SelectedFontFamily");
                    OnPropertyChanged("FontString");
                    OnIsDirtyEvent(true);
                }
            }
        }

        public bool BoldText
        {
            get
            {
                return fontFormat.BoldText;
            }
            set
            {
                if (value != fontFormat.BoldText)
                {
                    fontFormat.BoldText = value;
                    OnPropertyChanged("BoldText");
                    OnIsDirtyEvent(true);
                }
            }
        }

        public bool ItalicText
        {
            get
            {
                return fontFormat.ItalicText;
            }
            set
            {
                if (value != fontFormat.ItalicText)
                {
                    fontFormat.ItalicText = value;
                    OnPropertyChanged("ItalicText");
                    OnIsDirtyEvent(true);
                }
            }
        }

        public event EventHandler<EventArgs<bool>> IsDirtyEvent;

        public FontFormatViewModel(FontFormat fontFormat)
        {
            if (fontFormat == null)
            {
                throw new ArgumentNullException(string.Format("{0} parameter is not defined for {1}.", typeof(FontFormat), typeof(FontFormatViewModel)));
            }
            // The field is set directly, bypassing the setter, so construction raises no change or
            // dirty notifications.
            this.fontFormat = fontFormat;
            selectedFontFamily = GetFontFamilyFrom(fontFormat.FontFamily);
            SettingFontList();
            InitSizeList();
        }

        private static FontFamily GetFontFamilyFrom(string fontString)
        {
            // Accepts a name known either to the WPF system fonts, matched by Source, or to the
            // GDI families, matched by Name. Anything else, including null, falls back to Times
            // New Roman.
            if (Fonts.SystemFontFamilies.Any(f => f.Source == fontString) || System.Drawing.FontFamily.Families.Any(f => f.Name == fontString))
            {
                return new FontFamily(fontString);
            }
            return new FontFamily("Times New Roman");
        }

        /// <summary>
        /// Lists the GDI font families as WPF FontFamily objects sorted by Source, so this list can
        /// differ from the WPF system set checked in GetFontFamilyFrom.
        /// </summary>
        private void SettingFontList()
        {
            FontFamilyList = new List<FontFamily>();
            foreach (var font in System.Drawing.FontFamily.Families)
            {
                var fm = new FontFamily(font.Name);
                FontFamilyList.Add(fm);
            }
            FontFamilyList = FontFamilyList.OrderBy(f => f.Source).ToList();
        }

        /// <summary>
        /// Sizes 8 to 32 inclusive, 25 entries.
        /// </summary>
        private void InitSizeList()
        {
            SizeList = new List<int>();
            for (int i = 8; i <= 32; i++)
            {
                SizeList.Add(i);
            }
        }

        protected virtual void OnIsDirtyEvent(bool isDirty)
        {
            var handler = IsDirtyEvent;
            if (handler != null)
            {
                handler(this, new EventArgs<bool>(isDirty));
            }
        }
    }
}
