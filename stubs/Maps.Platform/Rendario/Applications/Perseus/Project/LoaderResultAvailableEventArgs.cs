// Stand-in for the application core's event data of a finished load: the request and what it loaded (null when it failed).
using System;

namespace Rendario.Applications.Perseus.Project
{
    public class LoaderResultAvailableEventArgs<TRequest, TResult> : EventArgs
    {
        public LoaderResultAvailableEventArgs(TRequest request, TResult result)
        {
            Request = request;
            Result = result;
        }

        public TRequest Request { get; }

        public TResult Result { get; }
    }
}
