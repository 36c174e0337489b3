// Stand-in for the plug-in framework's INI metadata tab: shows the INI text with its lines trimmed.
using System;
using System.Linq;

namespace Maps.Plugins.ViewModels
{
    public class IniMetadataTabViewModel : ViewModelBase, IMetadataTabViewModel
    {
        public IniMetadataTabViewModel(string header, string ini)
        {
            Header = header;
            Content = string.Join(Environment.NewLine, ini.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).Select(line => line.Trim()));
        }

        public string Header { get; }

        public string Content { get; }

        public void CopyToClipboard()
        {
            System.Windows.Forms.Clipboard.SetText(Content);
        }
    }
}
