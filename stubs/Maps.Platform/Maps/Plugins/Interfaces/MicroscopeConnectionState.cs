// Stand-in for the plug-in framework's states of the microscope connection.
namespace Maps.Plugins.Interfaces
{
    public enum MicroscopeConnectionState
    {
        Idle,
        Connecting,
        Connected,
        ConnectedReadonly,
        Disconnecting,
        Disconnected
    }
}
