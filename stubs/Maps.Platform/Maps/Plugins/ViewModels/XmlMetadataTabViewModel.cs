// Stand-in for the plug-in framework's XML metadata tab: shows the XML indented (as given when it does not parse).
using System.Xml;
using System.Xml.Linq;

namespace Maps.Plugins.ViewModels
{
    public class XmlMetadataTabViewModel : ViewModelBase, IMetadataTabViewModel
    {
        public XmlMetadataTabViewModel(string header, string xml)
        {
            Header = header;
            try
            {
                Content = XDocument.Parse(xml).ToString();
            }
            catch (XmlException)
            {
                Content = xml;
            }
        }

        public string Header { get; }

        public string Content { get; }

        public void CopyToClipboard()
        {
            System.Windows.Forms.Clipboard.SetText(Content);
        }
    }
}
