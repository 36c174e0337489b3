// Stand-in for the application core's outcome of an export of layers into another project.
using System;

namespace Rendario.Applications.Perseus.Project
{
    public class ExportLayersResult
    {
        public enum ExportState
        {
            ExportSuccessful,
            ExportFailed,
            Cancelled
        }

        public ExportLayersResult(ExportState result, PerseusProject targetProject, Exception exception = null)
        {
            Result = result;
            TargetProject = targetProject;
            Exception = exception;
        }

        public ExportState Result { get; }

        public PerseusProject TargetProject { get; }

        public Exception Exception { get; }
    }
}
