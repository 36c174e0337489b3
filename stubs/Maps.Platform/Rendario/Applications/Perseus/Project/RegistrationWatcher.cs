// Stand-in for the application core's watch over a tile layer's registration: the stand-in registers the tiles as they are acquired, so there is nothing to wait for and it finishes at once.
using Maps.Common.Various;

namespace Rendario.Applications.Perseus.Project
{
    public class RegistrationWatcher : BackgroundProcess
    {
        public RegistrationWatcher(TileLayer tileLayer)
            : base(true)
        {
            TileLayer = tileLayer;
        }

        public TileLayer TileLayer { get; }

        protected override void RunInternal()
        {
            OnProgressChanged(100);
        }
    }
}
