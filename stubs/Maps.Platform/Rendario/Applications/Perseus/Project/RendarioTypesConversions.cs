// Stand-in for the application core's conversions from its quantities to the plug-in side's.
namespace Rendario.Applications.Perseus.Project
{
    public static class RendarioTypesConversions
    {
        public static Rendario.Applications.Perseus.Base.Types.Length ToBaseType(Rendario.Types.Length length)
        {
            return Rendario.Applications.Perseus.Base.Types.Length.FromMeters(length.RawValue);
        }
    }
}
