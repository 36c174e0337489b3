// Stand-in for the application core's input helper: binds the functions of an input profile to the display control and the keyboard, and gives the standard profiles.
using System.Collections.Generic;
using System.Windows.Input;
using Rendario.Applications.Perseus.Project;
using Rendario.Imaging.DisplayClient;
using MouseButtons = Rendario.Imaging.DisplayClient.MouseButtons;

namespace Rendario.Applications.Perseus.Configuration.InputsProfiles
{
    public static class InputsHelper
    {
        /// <summary>Binds function index of layer to the gesture; keys, when given, records the key the gesture needs under that index.</summary>
        public static void BindInputViewerFunction(DisplayClientControl control, InputLayer layer, int index, InputsProfil.MouseFunction function, Dictionary<int, Key> keys = null)
        {
            if (function == null)
            {
                control.UnbindMouse(layer, index);
                keys?.Remove(index);
                return;
            }
            control.BindMouse(layer, index, function.Buttons, function.Modifiers);
            if (keys != null)
            {
                if (function.Key.HasValue)
                {
                    keys[index] = function.Key.Value;
                }
                else
                {
                    keys.Remove(index);
                }
            }
        }

        public static void BindHotKeys(InputBindingCollection inputBindings, ICommand command, InputsProfil.HotKey hotKey)
        {
            if (hotKey != null)
            {
                inputBindings.Add(new KeyBinding(command, hotKey.Key, hotKey.Modifiers));
            }
        }

        /// <summary>The standard profiles: 0 pans with the left button, 1 with the right one.</summary>
        public static InputsSettings GetInputsSettings()
        {
            var settings = new InputsSettings();
            settings.StandardInputs[0] = CreateProfil("Standard", new InputsProfil.MouseFunction(MouseButtons.Left), new InputsProfil.MouseFunction(MouseButtons.Right));
            settings.StandardInputs[1] = CreateProfil("Pan with right button", new InputsProfil.MouseFunction(MouseButtons.Right), new InputsProfil.MouseFunction(MouseButtons.Left, MouseModifiers.Control));
            return settings;
        }

        private static InputsProfil CreateProfil(string name, InputsProfil.MouseFunction pan, InputsProfil.MouseFunction multiSelect)
        {
            var panAndZoom = new InputsProfil.PanAndZoomInputs
            {
                Pan = pan,
                RotateView = new InputsProfil.MouseFunction(pan.Buttons, MouseModifiers.Alt),
                ZoomArea = new InputsProfil.MouseFunction(pan.Buttons, MouseModifiers.Control | MouseModifiers.Shift),
                ZoomCoarse = new InputsProfil.MouseFunction(MouseButtons.Middle),
                ZoomFine = new InputsProfil.MouseFunction(MouseButtons.Middle, MouseModifiers.Control),
                ZoomPlus = new InputsProfil.HotKey(Key.Add),
                ZoomMinus = new InputsProfil.HotKey(Key.Subtract)
            };
            var objectHandling = new InputsProfil.ObjectHandlingInputs
            {
                MoveResize = new InputsProfil.MouseFunction(MouseButtons.Left),
                MoveResize_SelectRegion = new InputsProfil.MouseFunction(MouseButtons.Left, MouseModifiers.Control),
                SelectRegion = new InputsProfil.MouseFunction(MouseButtons.Left, MouseModifiers.Shift)
            };
            var objectSelection = new InputsProfil.ObjectSelectionInputs
            {
                Single = new InputsProfil.MouseFunction(MouseButtons.Left),
                Multi = multiSelect
            };
            var tileSelection = new InputsProfil.TileSelectionInputs
            {
                Multi = new InputsProfil.MouseFunction(MouseButtons.Left),
                MultiByRow = new InputsProfil.MouseFunction(MouseButtons.Left, MouseModifiers.Shift)
            };
            return new InputsProfil(name, panAndZoom, objectHandling, objectSelection, tileSelection);
        }
    }
}
