// Stand-in for the plug-in framework's live image source: runs, sends frames, and has focus, gray range and gamma.
using System;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces.Services
{
    public interface ILiveImagingSource
    {
        bool IsRunning { get; }

        Length Focus { get; }

        double MinPixelFloat { get; set; }

        double MaxPixelFloat { get; set; }

        double Gamma { get; set; }

        double DefaultGamma { get; }

        event EventHandler<EventArgs<bool>> IsRunningChanged;

        event EventHandler<NewFrameAvailableEventArgs> NewFrameAvailable;

        event EventHandler<EventArgs<Length>> FocusChanged;

        event EventHandler<EventArgs<double>> MinPixelFloatChanged;

        event EventHandler<EventArgs<double>> MaxPixelFloatChanged;

        event EventHandler<EventArgs<double>> GammaChanged;

        event EventHandler<EventArgs<double>> DefaultGammaChanged;

        void Start();

        void Stop();

        void AutoFocus();

        void StepFocusUp();

        void StepFocusDown();

        /// <summary>Moves the stage so that the given image pixel comes to the image centre.</summary>
        void MoveWithinImage(System.Drawing.Point pixel);
    }
}
