// Stand-in for the plug-in framework's control that other controls of the same kind can be appended to (a settings tab that takes a child tab's content).
namespace Rendario.Applications.Perseus.Plugin.Interfaces.Controls
{
    public interface IAppendable<T>
    {
        /// <summary>True for a control that goes into a parent of the same header rather than a place of its own.</summary>
        bool IsChild { get; }

        void Append(T child);
    }
}
