// Stand-in for the unified UI command element of XAML: a command known by its id (CommandUID) with a parameter;
// executing it raises Executed, for whoever handles that id.
using System;
using System.Windows;
using System.Windows.Input;

namespace UnifiedUI.Controls
{
    /// <summary>
    /// CanExecute always returns true, and CanExecuteChanged stores no handler. Execute raises the
    /// static Executed with its argument, or with this command's attached Parameter when the
    /// argument is null.
    /// </summary>
    public class MapsCommand : DependencyObject, ICommand
    {
        public static readonly DependencyProperty ParameterProperty = DependencyProperty.RegisterAttached(
            "Parameter", typeof(object), typeof(MapsCommand), new PropertyMetadata(null));

        public static event EventHandler<ExecutedEventArgs> Executed;

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public string CommandUID { get; set; }

        public static object GetParameter(DependencyObject element)
        {
            return element.GetValue(ParameterProperty);
        }

        public static void SetParameter(DependencyObject element, object value)
        {
            element.SetValue(ParameterProperty, value);
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            Executed?.Invoke(this, new ExecutedEventArgs(CommandUID, parameter ?? GetParameter(this)));
        }

        public class ExecutedEventArgs : EventArgs
        {
            public ExecutedEventArgs(string commandUID, object parameter)
            {
                CommandUID = commandUID;
                Parameter = parameter;
            }

            public string CommandUID { get; }

            public object Parameter { get; }
        }
    }
}
