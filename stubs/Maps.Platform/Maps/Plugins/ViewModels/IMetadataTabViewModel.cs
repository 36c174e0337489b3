// Stand-in for the plug-in framework's metadata viewer tab: a named metadata text.
namespace Maps.Plugins.ViewModels
{
    public interface IMetadataTabViewModel
    {
        string Header { get; }

        string Content { get; }

        void CopyToClipboard();
    }
}
