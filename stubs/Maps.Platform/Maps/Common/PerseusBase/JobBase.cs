// Stand-in for the application core's job base: identity, state, schedule flag, messages and the layers it works on.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Rendario.Applications.Perseus.Project;

namespace Maps.Common.PerseusBase
{
    public abstract class JobBase : IJob
    {
        private JobState jobState;
        private bool isScheduled = true;
        private string errorMessage;
        private string warningMessage;

        protected JobBase(string displayName, params object[] layers)
        {
            DisplayName = displayName;
            Layers = layers.Where(layer => layer != null).ToList();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public Guid Guid { get; } = Guid.NewGuid();

        public string DisplayName { get; }

        /// <summary>The layers the job reads or writes.</summary>
        public IReadOnlyList<object> Layers { get; }

        public JobState JobState
        {
            get => jobState;
            set => Set(ref jobState, value);
        }

        public bool IsScheduled
        {
            get => isScheduled;
            set => Set(ref isScheduled, value);
        }

        public string ErrorMessage
        {
            get => errorMessage;
            set => Set(ref errorMessage, value);
        }

        public string WarningMessage
        {
            get => warningMessage;
            protected set => Set(ref warningMessage, value);
        }

        /// <summary>The bytes the job's files will take on disk; a job that writes no files needs none.</summary>
        public virtual long RequiredSpace => 0;

        public bool UsesLayer(Guid layerGuid)
        {
            return Layers.OfType<ILayer>().Any(layer => layer.Guid == layerGuid);
        }

        public abstract void Run(JobContext context);

        /// <summary>Goes through the steps of a stand-in job, reporting each and stopping when asked.</summary>
        protected static void RunSteps(JobContext context, int steps, Func<int, string> activity, Action<int> step = null)
        {
            for (int i = 0; i < steps; i++)
            {
                context.StopToken.ThrowIfCancellationRequested();
                context.Report((double)i / steps, activity(i));
                step?.Invoke(i);
            }
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
