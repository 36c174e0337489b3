// Stand-in for the plug-in framework's colour lookup tables, given as gradient brushes.
using System.Windows.Media;

namespace Maps.Common.Services
{
    public interface ILookupTableService
    {
        /// <summary>A horizontal gradient of the named table between the given offsets, or null for an unknown name.</summary>
        LinearGradientBrush CreateGradientBrush(string lookupTableName, double startOffset, double endOffset);
    }
}
