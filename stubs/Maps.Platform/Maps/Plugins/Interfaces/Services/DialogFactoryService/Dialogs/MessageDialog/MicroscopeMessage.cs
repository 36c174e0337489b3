// Stand-in for the plug-in framework's microscope status message: a text with the icon of its severity.
namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog
{
    public class MicroscopeMessage
    {
        public MicroscopeMessage(string text, DialogIcon icon)
        {
            Text = text;
            Icon = icon;
        }

        public string Text { get; }

        public DialogIcon Icon { get; }

        public override string ToString() => Text;
    }
}
