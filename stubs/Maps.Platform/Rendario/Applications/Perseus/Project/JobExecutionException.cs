// Stand-in for the application core's failure of a job, with a message for the user.
using System;

namespace Rendario.Applications.Perseus.Project
{
    public class JobExecutionException : Exception
    {
        public JobExecutionException(string message, string userFriendlyMessage, Exception innerException = null)
            : base(message, innerException)
        {
            UserFriendlyMessage = userFriendlyMessage;
        }

        public string UserFriendlyMessage { get; }
    }
}
