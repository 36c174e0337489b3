using System;

namespace Maps.UI.ViewModels.Utility
{
    /// <summary>
    /// Parameters passed to the align command
    /// </summary>
    public class AlignCommandParameters
    {
        /// <summary>
        /// The number of alignment points
        /// </summary>
        public int NumAlignmentPoints { get; set; }

        /// <summary>
        /// Parses the specified command parameter value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The parsed parameters, or null when the value cannot be parsed</returns>
        public static AlignCommandParameters Parse(string value)
        {
            // Null means the parameters are absent and yields null. An empty string is valid and
            // means zero points.
            if (value == null)
            {
                return null;
            }

            try
            {
                return new AlignCommandParameters
                {
                    NumAlignmentPoints = String.IsNullOrEmpty(value) ? 0 : int.Parse(value)
                };
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
