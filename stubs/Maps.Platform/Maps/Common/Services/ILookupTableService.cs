// Stand-in for the plug-in framework's colour lookup tables, given as gradient brushes.
namespace Maps.Common.Services
{
    public interface ILookupTableService
    {
        /// <summary>A LinearGradientBrush of the named table between the given offsets, or null for an unknown name.
        /// Typed dynamic so that the service can be loaded where WPF is absent (the tests under Mono).</summary>
        dynamic CreateGradientBrush(string lookupTableName, double startOffset, double endOffset);
    }
}
