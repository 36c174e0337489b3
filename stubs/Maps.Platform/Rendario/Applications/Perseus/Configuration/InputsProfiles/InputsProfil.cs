// Stand-in for the application core's input profile: which mouse gesture or key starts each viewer function.
using System.Windows.Input;
using Rendario.Imaging.DisplayClient;
using MouseButtons = Rendario.Imaging.DisplayClient.MouseButtons;

namespace Rendario.Applications.Perseus.Configuration.InputsProfiles
{
    public class InputsProfil
    {
        public InputsProfil(string name, PanAndZoomInputs panAndZoom, ObjectHandlingInputs objectHandling, ObjectSelectionInputs objectSelection, TileSelectionInputs tileSelection)
        {
            Name = name;
            PanAndZoom = panAndZoom;
            ObjectHandling = objectHandling;
            ObjectSelection = objectSelection;
            TileSelection = tileSelection;
        }

        public string Name { get; }

        public PanAndZoomInputs PanAndZoom { get; }

        public ObjectHandlingInputs ObjectHandling { get; }

        public ObjectSelectionInputs ObjectSelection { get; }

        public TileSelectionInputs TileSelection { get; }

        /// <summary>A mouse gesture; with a key, that key must be held too.</summary>
        public class MouseFunction
        {
            public MouseFunction(MouseButtons buttons, MouseModifiers modifiers = MouseModifiers.None, Key? key = null)
            {
                Buttons = buttons;
                Modifiers = modifiers;
                Key = key;
            }

            public MouseButtons Buttons { get; }

            public MouseModifiers Modifiers { get; }

            public Key? Key { get; }
        }

        public class HotKey
        {
            public HotKey(Key key, ModifierKeys modifiers = ModifierKeys.None)
            {
                Key = key;
                Modifiers = modifiers;
            }

            public Key Key { get; }

            public ModifierKeys Modifiers { get; }
        }

        public class PanAndZoomInputs
        {
            public MouseFunction Pan { get; set; }

            public MouseFunction RotateView { get; set; }

            public MouseFunction ZoomArea { get; set; }

            public MouseFunction ZoomCoarse { get; set; }

            public MouseFunction ZoomFine { get; set; }

            public HotKey ZoomPlus { get; set; }

            public HotKey ZoomMinus { get; set; }
        }

        public class ObjectHandlingInputs
        {
            public MouseFunction MoveResize { get; set; }

            public MouseFunction MoveResize_SelectRegion { get; set; }

            public MouseFunction SelectRegion { get; set; }
        }

        public class ObjectSelectionInputs
        {
            public MouseFunction Single { get; set; }

            public MouseFunction Multi { get; set; }
        }

        public class TileSelectionInputs
        {
            public MouseFunction Multi { get; set; }

            public MouseFunction MultiByRow { get; set; }
        }
    }
}
