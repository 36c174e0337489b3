// Stand-in for the plug-in framework's validated content: its errors, each blocking or not.
using System.Collections.Generic;
using System.ComponentModel;

namespace Maps.Plugins.Interfaces
{
    public interface IMapsValidationBody : INotifyDataErrorInfo
    {
        IEnumerable<MapsValidationError> GetAllErrors();
    }
}
