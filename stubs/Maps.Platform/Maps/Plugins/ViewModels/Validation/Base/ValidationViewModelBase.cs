// Stand-in for the plug-in framework's validating view model base: rules per property give error texts; a
// change of a property with rules raises ErrorsChanged. Blocking rules that fail make HasErrors true; failing
// non-blocking rules only add their text.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Maps.Plugins.ViewModels.Validation.Base
{
    public abstract class ValidationViewModelBase : ViewModelBase, INotifyDataErrorInfo
    {
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        protected RuleCollection Rules { get; } = new RuleCollection();

        public bool HasErrors => Rules.Any(rule => !rule.IsNotBlocking && !rule.IsValid());

        public IEnumerable GetErrors(string propertyName)
        {
            return Rules.Where(rule => rule.PropertyName == propertyName && !rule.IsValid()).Select(rule => rule.GetError()).ToList();
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (Rules.Any(rule => rule.PropertyName == propertyName))
            {
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
                base.OnPropertyChanged(nameof(HasErrors));
            }
        }

        /// <summary>A check of one property: when IsValid returns false, GetError gives the text.</summary>
        public class Rule
        {
            public Rule(string propertyName, Func<string> getError, Func<bool> isValid, bool isNotBlocking)
            {
                PropertyName = propertyName;
                GetError = getError;
                IsValid = isValid;
                IsNotBlocking = isNotBlocking;
            }

            public string PropertyName { get; }

            public Func<string> GetError { get; }

            public Func<bool> IsValid { get; }

            public bool IsNotBlocking { get; }
        }

        public class RuleCollection : Collection<Rule>
        {
            public void Add(string propertyName, Func<string> getError, Func<bool> isValid, bool isNotBlocking = false)
            {
                Add(new Rule(propertyName, getError, isValid, isNotBlocking));
            }
        }
    }
}
