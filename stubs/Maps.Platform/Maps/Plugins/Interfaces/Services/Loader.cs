// Stand-in for the plug-in framework's background loader: one worker thread takes the queued requests in order,
// answers from the cache or loads (Load, given by the subclass) and caches, and raises ResultAvailable on the
// worker thread. It can be suspended and resumed; disposing stops the worker.
using System;
using System.Collections.Generic;
using System.Threading;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces.Services
{
    public abstract class Loader<TRequest, TResult> : IDisposable
        where TRequest : ImageLoadRequest
    {
        private readonly Cache<TResult> cache;
        private readonly LinkedList<TRequest> requests = new LinkedList<TRequest>();
        private readonly Thread worker;
        private bool suspended;
        private bool disposed;

        protected Loader(Cache<TResult> cache)
        {
            this.cache = cache;
            worker = new Thread(Work) { IsBackground = true, Name = GetType().Name };
            worker.Start();
        }

        public event EventHandler<LoaderResultAvailableEventArgs<TRequest, TResult>> ResultAvailable;

        public void AddRequest(TRequest request)
        {
            lock (requests)
            {
                requests.AddLast(request);
                Monitor.PulseAll(requests);
            }
        }

        /// <summary>Drops the queued requests that match; a request being loaded still completes.</summary>
        public void RemoveRequests(Predicate<TRequest> match)
        {
            lock (requests)
            {
                var node = requests.First;
                while (node != null)
                {
                    var next = node.Next;
                    if (match(node.Value))
                    {
                        requests.Remove(node);
                    }
                    node = next;
                }
            }
        }

        /// <summary>Stops taking requests (the one being loaded still completes) until Resume.</summary>
        public void Suspend()
        {
            lock (requests)
            {
                suspended = true;
            }
        }

        public void Resume()
        {
            lock (requests)
            {
                suspended = false;
                Monitor.PulseAll(requests);
            }
        }

        protected abstract TResult Load(TRequest request);

        private void Work()
        {
            while (true)
            {
                TRequest request;
                lock (requests)
                {
                    while (!disposed && (suspended || requests.Count == 0))
                    {
                        Monitor.Wait(requests);
                    }
                    if (disposed)
                    {
                        return;
                    }
                    request = requests.First.Value;
                    requests.RemoveFirst();
                }
                if (!cache.TryGet(request.Key, out TResult result))
                {
                    result = Load(request);
                    if (result != null)
                    {
                        cache.Add(request.Key, result);
                    }
                }
                ResultAvailable?.Invoke(this, new LoaderResultAvailableEventArgs<TRequest, TResult>(request, result));
            }
        }

        public void Dispose()
        {
            lock (requests)
            {
                disposed = true;
                requests.Clear();
                Monitor.PulseAll(requests);
            }
        }
    }
}
