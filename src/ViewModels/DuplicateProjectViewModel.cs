/*
 * Holds the user's choice of how to handle a project that is already in the recent-projects
 * history. The offered options and the wording depend on whether the duplicate has the same path.
 * Solution is the only changing state. The radio-button flags and the explanation text are
 * computed from it, so its setter raises change notifications for them whenever the value actually
 * changes. The constructor fills the option list and starts the selection at DoNothing.
 */
using Maps.Plugins.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Maps.UI.ViewModels
{
    public class DuplicateProjectViewModel : ViewModelBase
    {
        #region Private Fields
        private readonly bool fromSamePath;
        private DuplicateProjectSolution solution;
        List<DuplicateProjectSolution> availableSolutions = new List<DuplicateProjectSolution>();

        #endregion
        #region Constructor
        public DuplicateProjectViewModel(bool fromSamePath)
        {
            this.fromSamePath = fromSamePath;
            
            if (fromSamePath)
            {
                // A duplicate at the same path can only be cancelled or loaded as it is.
                AvailableSolutions = new List<DuplicateProjectSolution> { DuplicateProjectSolution.DoNothing, DuplicateProjectSolution.LoadNormally };
            }
            else
            {
                // A duplicate at another location adds two choices: point the history entry at the
                // new location, or import it under a new name.
                AvailableSolutions = new List<DuplicateProjectSolution> { DuplicateProjectSolution.DoNothing, DuplicateProjectSolution.UpdateHistory, DuplicateProjectSolution.ImportAsNew };
            }

            Solution = fromSamePath? DuplicateProjectSolution.DoNothing : DuplicateProjectSolution.DoNothing;
        }

        #endregion
        #region Public Properties
        public DuplicateProjectSolution Solution
        {
            get { return solution; }
            set
            {
                // Assigning the value already held raises no notifications.
                if (solution != value)
                {
                    solution = value;
                    OnPropertyChanged("Solution");
                    // These flags and the explanation store nothing of their own, so bindings
                    // refresh only through these notifications.
                    OnPropertyChanged("DoNothing");
                    OnPropertyChanged("LoadNormally");
                    OnPropertyChanged("UpdateHistory");
                    OnPropertyChanged("ImportAsNew");
                    
                    OnPropertyChanged("SolutionExplanation");
                }
            }
        }

        public List<DuplicateProjectSolution> AvailableSolutions
        {
            get
            {
                return availableSolutions;
            }
            set
            {
                availableSolutions = value;
                // Replace the whole list to update bindings. Changing the list in place raises no
                // notification.
                OnPropertyChanged("AvailableSolutions");
            }
        }

        #region Radio buttons

        /// <summary>
        /// Each flag is true for exactly one Solution value, which gives the radio buttons a
        /// mutually exclusive set. All flags are false while Solution is None.
        /// </summary>
        public bool DoNothing
        {
            get { return Solution == DuplicateProjectSolution.DoNothing; }
        }

        public bool LoadNormally
        {
            get { return Solution == DuplicateProjectSolution.LoadNormally; }
        }

        public bool ImportCopy
        {
            get { return Solution == DuplicateProjectSolution.ImportCopy; }
        }

        public bool UpdateHistory
        {
            get { return Solution == DuplicateProjectSolution.UpdateHistory; }
        }

        public bool ImportAsNew
        {
            get { return Solution == DuplicateProjectSolution.ImportAsNew; }
        }

        #endregion

        public string Introduction
        {
            get
            {
                // fromSamePath is readonly, so a given instance always shows the same
                // introduction.
                if (fromSamePath)
                {
                    return "The same project with the same path is present in recent projects history. You may clicked 'Import' button by mistake or forgot that the project has already been imported. What would you like to do?";
                }
                return "The same project but from different location is present in the history. This might be a result of copying/moving the project to another location or e.g. shared disc having different assignment. What would you like to do?";
            }
        }

        public string SolutionExplanation
        {
            get
            {
                // Example: after Solution is set to UpdateHistory, this returns the text about
                // moving the history entry to the new location. None and any unlisted value give
                // an empty string.
                switch (Solution)
                {
                    case DuplicateProjectSolution.None:
                        return String.Empty;

                    case DuplicateProjectSolution.DoNothing:
                        return "Cancels import. No project will be imported and current project will remain open in Maps.";

                    case DuplicateProjectSolution.LoadNormally:
                        return "Just loads selected project. Nothing will be imported.";

                    case DuplicateProjectSolution.ImportCopy:
                        return "Selected project will be cloned and the copy will be imported as a new project. Original project will remain untouched.";

                    case DuplicateProjectSolution.UpdateHistory:
                        return "Existing entry in the history will be updated with selected location of the project. Old copy of the project (if still exists) will not be accessible after this action.";

                    case DuplicateProjectSolution.ImportAsNew:
                        return "Selected project will be imported with new name. Old project will stay in the history and will be normally accessible.";

                    default:
                        return String.Empty;
                }

            }
        }

        #endregion
    }
}
