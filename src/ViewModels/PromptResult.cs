/*
 * Outcome of a prompt: the user cancelled or chose Ok.
 */
namespace Maps.UI.ViewModels
{
    public enum PromptResult
    {
        Cancel,
        Ok,
    }
}
