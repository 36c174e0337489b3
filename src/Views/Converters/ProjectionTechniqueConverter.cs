/*
 * Converts ProjectionTechnique values to display labels, either one value to one string or a
 * sequence to a list of strings, and converts a label back to a value. The mapping lives in the
 * static Format and Parse methods, so other code can use it without a converter instance. Parsing
 * returns MaximumIntensityProjection for any text that is not the average label, and ConvertBack
 * does the same for null.
 */
using Rendario.Applications.Perseus.Project;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace Maps.UI.Views.Converters
{
    [ValueConversion(typeof(ProjectionTechnique), typeof(string))]
    public class ProjectionTechniqueConverter : IValueConverter
    {
        /// <summary>
        /// The case labels in ParseProjectionTechnique need compile-time constants, and both
        /// mapping methods read only these; the public readonly fields repeat the same text.
        /// </summary>
        private const string aipString = "Average (AIP)";
        private const string mipString = "Maximum (MIP)";
        private const string unknownString = "Unknown";
        public readonly string AipString = "Average (AIP)";
        public readonly string MipString = "Maximum (MIP)";
        public readonly string UnknownString = "Unknown";
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is ProjectionTechnique)
            {
                return FormatProjectionTechnique((ProjectionTechnique)value);
            }
            else if (value is IEnumerable<ProjectionTechnique>)
            {
                List<string> stringCollection = new List<string>();
                // Elements are formatted in order, so the list lines up index by index with the
                // input; maximum then average gives "Maximum (MIP)", "Average (AIP)".
                foreach (ProjectionTechnique beam in (value as IEnumerable<ProjectionTechnique>))
                {
                    stringCollection.Add(FormatProjectionTechnique(beam));
                }
                return stringCollection;
            }
            return ProjectionTechnique.MaximumIntensityProjection;
        }

        public static string FormatProjectionTechnique(ProjectionTechnique beam)
        {
            switch (beam)
            {
                case ProjectionTechnique.MaximumIntensityProjection:
                    return mipString;
                case ProjectionTechnique.AverageIntensityProjection:
                    return aipString;
                // Any other enum value shows "Unknown", which Parse maps to
                // MaximumIntensityProjection, so that value does not survive a round trip.
                default:
                    return unknownString;
            }
        }

        public static ProjectionTechnique ParseProjectionTechnique(string beam)
        {
            switch (beam)
            {
                // Matching is exact and case-sensitive; only the average label maps to
                // AverageIntensityProjection.
                case aipString:
                    return ProjectionTechnique.AverageIntensityProjection;
                case mipString:
                default:
                    return ProjectionTechnique.MaximumIntensityProjection;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
            {
                // The cast throws if a non-string value reaches ConvertBack.
                return ParseProjectionTechnique((string)value);
            }

            return ProjectionTechnique.MaximumIntensityProjection;
        }
    }
}
