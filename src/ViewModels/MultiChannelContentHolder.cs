/*
 * Holds either one channel correlation view model or one channel group, together with the parent
 * it belongs to, and exposes whichever was given as Content for display. It follows the dispose
 * pattern: Dispose runs the OnDispose hook once and suppresses the finalizer, and the finalizer
 * runs the hook with false.
 */
using System;
using System.ComponentModel;

namespace Maps.UI.ViewModels
{
    public class MultiChannelContentHolder
        : IDisposable
        , INotifyPropertyChanged
    {
        private readonly MultiChannelCorrelationViewModel parent;
        private readonly ChannelCorrelationViewModel channel;
        private readonly ChannelGroupViewModel channelGroup;

        private bool disposed;

        public MultiChannelContentHolder(MultiChannelCorrelationViewModel parent, ChannelCorrelationViewModel channel)
        {
            this.parent = parent;
            this.channel = channel;
        }

        public MultiChannelContentHolder(MultiChannelCorrelationViewModel parent, ChannelGroupViewModel channelGroup)
        {
            this.parent = parent;
            this.channelGroup = channelGroup;
        }

        public object Content
        {
            // Each constructor sets only one of channel and channelGroup, so this returns the one
            // supplied. If that argument was null, it returns null.
            get { return channel == null
                ? (object)channelGroup
                : (object)channel; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public bool IsDisposed
        {
            get { return disposed; }
        }

        public void Dispose()
        {
            if (!disposed)
            {
                OnDispose(true);
                disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        protected virtual void OnDispose(bool disposing) { }

        ~MultiChannelContentHolder()
        {
            OnDispose(false);
        }
    }
}
