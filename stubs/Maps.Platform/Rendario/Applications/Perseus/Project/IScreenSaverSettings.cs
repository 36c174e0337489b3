// Stand-in for the application core's screen saver settings.
using System;

namespace Rendario.Applications.Perseus.Project
{
    public interface IScreenSaverSettings
    {
        bool ScreenSaverIsEnabled { get; set; }

        TimeSpan ScreenSaverTimeout { get; set; }
    }
}
