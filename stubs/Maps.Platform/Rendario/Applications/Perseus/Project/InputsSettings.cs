// Stand-in for the application core's input settings: the standard mouse and key profiles by profile index.
using System.Collections.Generic;
using Rendario.Applications.Perseus.Configuration.InputsProfiles;

namespace Rendario.Applications.Perseus.Project
{
    public class InputsSettings
    {
        public Dictionary<int, InputsProfil> StandardInputs { get; } = new Dictionary<int, InputsProfil>();
    }
}
