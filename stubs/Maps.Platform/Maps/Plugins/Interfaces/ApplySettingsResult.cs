// Stand-in for the plug-in framework's outcome of applying a settings tab.
namespace Maps.Plugins.Interfaces
{
    public enum ApplySettingsResult
    {
        Okay,
        Success = Okay,
        NoChange,
        ChangeNeedsRestart,
        RESTART_APPLICATION = ChangeNeedsRestart,
        RESTART_MACHINE
    }
}
