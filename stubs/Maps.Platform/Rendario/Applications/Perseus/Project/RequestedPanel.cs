// Stand-in for the application core's panels of the main window that a workflow can show or hide.
namespace Rendario.Applications.Perseus.Project
{
    public enum RequestedPanel
    {
        LeftPanel,
        RightPanel
    }
}
