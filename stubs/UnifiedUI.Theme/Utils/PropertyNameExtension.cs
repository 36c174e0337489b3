// Stand-in for the unified UI binding markup extension {uutils:PropertyName Path, ...}: a binding whose path may name
// an element first ('#root.Value' binds Value of the element named root), and whose source may be a theme resource
// (Resource=key; a key the theme lacks is the source itself).
using System.Windows;
using System.Windows.Data;
using UnifiedUI.Theme;

namespace UnifiedUI.Utils
{
    public class PropertyNameExtension : Binding
    {
        public PropertyNameExtension()
        {
        }

        public PropertyNameExtension(string path)
        {
            if (path.StartsWith("#"))
            {
                int dot = path.IndexOf('.');
                ElementName = path.Substring(1, dot - 1);
                path = path.Substring(dot + 1);
            }
            Path = new PropertyPath(path);
        }

        public string Resource
        {
            get { return Source as string; }
            set { Source = UnifiedUIStyle.GetResource(value) ?? value; }
        }
    }
}
