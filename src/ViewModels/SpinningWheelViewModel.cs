/*
 * Empty view model with only a parameterless constructor and no state.
 */
using Rendario.Applications.Perseus.Project;
using Rendario.Common;

namespace Maps.UI.ViewModels
{
    public class SpinningWheelViewModel
    {
        public SpinningWheelViewModel() {}
    }
}
