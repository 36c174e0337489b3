/*
 * Carries no data; the type itself asks for the application to close.
 */
namespace Maps.UI.ViewModels.Messages
{
    public class RequestCloseApp
    {
    }
}
