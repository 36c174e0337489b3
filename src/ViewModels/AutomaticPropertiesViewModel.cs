using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Maps.UI.ViewModels
{
    /// <summary>
    /// An AutomaticPropertiesViewModel saves its properties in a dictionary.
    /// This enables multiple differente objects of same type T to share the functionality.
    /// </summary>
    public class AutomaticPropertiesViewModel : ViewModelBase
    {
        /// <summary>
        /// Keys are property names, one entry per property. A property with no entry has never been
        /// set, so Get falls back to the default of its type.
        /// </summary>
        private Dictionary<string, object> properties = new Dictionary<string, object>();

        /// <summary>
        /// Returns the current value of a generic property (T) or default value if no value had been assigned
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        protected object Get<T>([CallerMemberName] string propertyName = null)
        {
            if (properties.TryGetValue(propertyName, out object r))
            {
                return r;
            }
            var type = typeof(T);
            if (type.IsValueType)
            {
                // A value type gets a fresh default instance, such as 0 for int or false for bool,
                // so the cast in Set does not fail on null.
                return Activator.CreateInstance(type);
            }
            return null;
        }

        /// <summary>
        /// Updates a generic property (T) and calls OnPropertyChanged if the new value differs from the current value.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="newValue"></param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        protected bool Set<T>(T newValue, [CallerMemberName] string propertyName = null)
        {
            // The dynamic cast converts the boxed object back to T at run time, because Get
            // returns object.
            T currentValue = (dynamic)Get<T>(propertyName);
            if (!EqualityComparer<T>.Default.Equals(newValue, currentValue))
            {
                // The value is stored only when it differs, so setting an equal value raises no
                // change notice and returns false.
                properties[propertyName] = newValue;
                OnPropertyChanged(propertyName);
                return true;
            }
            return false; 
        }
    }
}
