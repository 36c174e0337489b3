/*
 * Maps a MicroscopeConnectionState to a status brush or a status message, chosen by the binding's
 * target type. A SolidColorBrush target gets green, yellow, blue or red; any other target gets one
 * of the message fields. A null value is treated as Idle, which falls to the default case: a red
 * brush and the no-connection message. Connecting and Disconnecting share the yellow brush.
 */
using Maps.Plugins.Interfaces;
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Maps.UI.Views.Converters
{
    public class MicroscopeConnectionStatusConverter : IValueConverter
    {
        public readonly string ConnectedToMicroscopeMessage = "Connected to Microscope";
        public readonly string DisconnectedFromMicroscopeMessage = "No Microscope Connection";
        public readonly string ConnectingToMicroscopeMessage = "Connecting to Microscope";
        public readonly string ConnectedAndReadonlyMessage = "Connected to Microscope, Read only";
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            MicroscopeConnectionState connectionState = MicroscopeConnectionState.Idle;
            if (value != null)
            {
                // A non-null value is unboxed straight to the state enum with no type check.
                connectionState = (MicroscopeConnectionState)value;
            }
            // The comparison is exact, so a target typed as Brush or object receives the message
            // string, not a brush.
            if (targetType.Equals(typeof(System.Windows.Media.SolidColorBrush)))
            {
                //Convert A type object to a "SolidColorBrush" type object
                switch (connectionState)
                {
                    case MicroscopeConnectionState.Connected:
                        return new SolidColorBrush(Colors.Green);
                    case MicroscopeConnectionState.Disconnecting:
                        return new SolidColorBrush(Colors.Yellow);
                    case MicroscopeConnectionState.Connecting:
                        return new SolidColorBrush(Colors.Yellow);
                    case MicroscopeConnectionState.ConnectedReadonly:
                        //Blue color for ConnectedReadOnly (read-only mode) state.
                        return new SolidColorBrush(Colors.Blue);
                    // Idle, a null value and any state not listed above all show red.
                    default:
                        return new SolidColorBrush(Colors.Red);
                }
            }
            else
            {
                switch (connectionState)
                {
                    case MicroscopeConnectionState.Connected:
                        return ConnectedToMicroscopeMessage;
                    case MicroscopeConnectionState.Disconnecting:
                        return ConnectingToMicroscopeMessage;
                    case MicroscopeConnectionState.Connecting:
                        return ConnectingToMicroscopeMessage;
                    case MicroscopeConnectionState.ConnectedReadonly:
                        return ConnectedAndReadonlyMessage;
                    default:
                        // The same fallback as the red brush: Idle, null and unlisted states
                        // report no connection.
                        return DisconnectedFromMicroscopeMessage;
                }
            }
        }

        /// <summary>
        /// Conversion is one-way; pushing a value back through a two-way binding throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
