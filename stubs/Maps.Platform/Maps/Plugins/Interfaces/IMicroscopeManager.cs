// Stand-in for the plug-in framework's microscope: connection, mode, stage position and moves.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Common.Quantities;
using Position = Rendario.Applications.Perseus.Base.Types.Position;

namespace Maps.Plugins.Interfaces
{
    public interface IMicroscopeManager
    {
        Guid PluginGuid { get; }

        string MicroscopeModel { get; }

        Version MicroscopeVersion { get; }

        bool IsConnected { get; }

        MicroscopeConnectionState ConnectionState { get; }

        string CurrentMode { get; }

        Position CurrentStagePosition { get; }

        FovRectangle CurrentFov { get; }

        bool IsStageRotationSupported { get; }

        bool CanRotateStage { get; }

        bool SparseTileSetsSupported { get; }

        ObservableCollection<MicroscopeMessage> StatusList { get; }

        event EventHandler IsConnectedChanged;

        event EventHandler ConnectionStateChanged;

        event EventHandler CurrentModeChanged;

        event EventHandler<StagePositionChangedEventArgs> CurrentStagePositionChanged;

        event EventHandler<HfwChangedEventArgs> HfwChanged;

        event EventHandler<EventArgs<bool>> CanRotateStageChanged;

        event EventHandler SparseTileSetsSupportChanged;

        IList<string> GetAvailableModes();

        /// <summary>Moves the stage along the axes the position gives; axes left null stay where they are.</summary>
        void MoveTo(object sender, Position position);

        Task MoveToAsync(object sender, Position position);
    }
}
