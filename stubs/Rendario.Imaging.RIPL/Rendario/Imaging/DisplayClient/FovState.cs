// Stand-in for the display client's state of the microscope field of view drawn in the viewer.
namespace Rendario.Imaging.DisplayClient
{
    public enum FovState
    {
        Enabled,
        Disabled,
        PositionIsOutsideStageLimitsForFov
    }
}
