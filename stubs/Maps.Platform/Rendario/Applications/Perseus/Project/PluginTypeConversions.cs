// Stand-in for the application core's conversions from the plug-in side's quantities to the core's.
namespace Rendario.Applications.Perseus.Project
{
    public static class PluginTypeConversions
    {
        public static Rendario.Types.Length ToRendarioType(Rendario.Applications.Perseus.Base.Types.Length length)
        {
            return new Rendario.Types.Length(length.Meters);
        }
    }
}
