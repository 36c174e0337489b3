/*
 * Lets an item be told when its selection state changes.
 */
namespace Maps.UI.ViewModels.Interfaces
{
    internal interface IOnSelectedChanged
    {
        void OnSelectedChanged(bool isSelected);
    }
}
