/*
 * Base class for one state in a sequence of application states. It keeps its application and a
 * Layouts list, gives subclasses empty OnBegin and OnFinish hooks, and lets them ask to go
 * forward, go back or cancel through protected methods that raise Next, Prev and Cancel.
 */
using System;
using System.Collections.Generic;


using Rendario.Applications.Perseus.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.ViewModels;

namespace Maps.UI.ViewModels
{
    public class ApplicationState : IApplicationState
    {
        public ApplicationState(IPerseusApplication application)
        {
            Application = application;
        }

        public IPerseusApplication Application { get; private set; }

        public IList<ILayout> Layouts { get; protected set; }

        public virtual void OnBegin(IApplicationData data, bool hasPrev, bool hasNext, bool isUndo) { }
        public virtual void OnFinish(bool isUndo) { }

        public event EventHandler Next;
        public event EventHandler Prev;
        public event EventHandler Cancel;

        protected void RequestNext()
        {
            Next?.Invoke(this, EventArgs.Empty);
        }

        protected void RequestPrev()
        {
            Prev?.Invoke(this, EventArgs.Empty);
        }

        protected void RequestCancel()
        {
            Cancel?.Invoke(this, EventArgs.Empty);
        }
    }
}
