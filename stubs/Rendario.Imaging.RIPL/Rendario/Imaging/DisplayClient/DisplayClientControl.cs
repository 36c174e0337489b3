// Stand-in for the display client (renderer): a WinForms control that keeps its layers, paints the drawing ones with GDI+ and routes the mouse to the bound ones.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Buttons = Rendario.Imaging.DisplayClient.MouseButtons;

namespace Rendario.Imaging.DisplayClient
{
    public class DisplayClientControl : Control, ILayerMgrInternal
    {
        private readonly List<Layer> layers = new List<Layer>();
        private readonly List<Binding> bindings = new List<Binding>();
        private Matrix imageTransform = new Matrix();
        private Rectangle imageBounds;
        private Cursor ownCursor;

        // The gesture of the pressed button: the bindings it matched (the layer added last first), the point of the
        // press and the binding that took it, if any: the one whose MouseDown took the press, until a drag starts;
        // then the one whose DragStarted takes the drag (a layer that took only the press gets no more of it), else
        // still the one that took the press.
        private List<Binding> pressed;
        private Point pressPoint;
        private bool dragging;
        private Binding owner;

        public DisplayClientControl()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        }

        /// <summary>Takes the wheel whenever the pointer is over the control, not only while it has the focus.</summary>
        public bool HoverMouseWheel { get; set; }

        /// <summary>The transformation from image to client coordinates that the layers use.</summary>
        public Matrix ImageTransform
        {
            get { return imageTransform; }
            set
            {
                imageTransform = value ?? new Matrix();
                foreach (var layer in layers.OfType<InputLayer>())
                {
                    layer.CoordinatesChanged(this, ClientRectangle);
                }
                ((ILayerMgrInternal)this).Invalidate();
            }
        }

        /// <summary>The bounds of the shown image in image coordinates; the client area while none was set.</summary>
        public Rectangle ImageBounds
        {
            get { return imageBounds.IsEmpty ? ClientRectangle : imageBounds; }
            set { imageBounds = value; }
        }

        /// <summary>The cursor set from outside; a layer may show its own one while the pointer is over it.</summary>
        public override Cursor Cursor
        {
            get { return base.Cursor; }
            set
            {
                ownCursor = value;
                base.Cursor = ownCursor;
            }
        }

        public void Add(Layer layer)
        {
            if (!layers.Contains(layer))
            {
                layers.Add(layer);
                layer.Owner = this;
                (layer as InputLayer)?.CoordinatesChanged(this, ClientRectangle);
                Invalidate();
            }
        }

        public bool Contains(Layer layer)
        {
            return layers.Contains(layer);
        }

        public void Remove(Layer layer)
        {
            if (layers.Remove(layer))
            {
                layer.Owner = null;
                bindings.RemoveAll(b => b.Layer == layer);
                pressed?.RemoveAll(b => b.Layer == layer);
                if (owner?.Layer == layer)
                {
                    owner = null;
                }
                Invalidate();
            }
        }

        /// <summary>Binds the mouse function index of layer to a button (with DoubleClick for a double click) and modifier keys; a new binding of the same index replaces the old one.</summary>
        public void BindMouse(InputLayer layer, int index, Buttons buttons, MouseModifiers modifiers = MouseModifiers.None)
        {
            UnbindMouse(layer, index);
            bindings.Add(new Binding(layer, index, buttons, modifiers));
        }

        public void UnbindMouse(InputLayer layer, int index)
        {
            bindings.RemoveAll(b => b.Layer == layer && b.Index == index);
        }

        /// <summary>Repaints; a call from another thread is posted to the thread of the control.</summary>
        void ILayerMgrInternal.Invalidate()
        {
            if (InvokeRequired)
            {
                BeginInvoke((Action)Invalidate);
            }
            else
            {
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Each layer gets a Graphics of its own (layers may dispose the one they are given), all on one frame.
            using (var frame = new Bitmap(Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height)))
            {
                foreach (var layer in layers.OfType<InputOutputLayer>().ToList())
                {
                    using (var graphics = Graphics.FromImage(frame))
                    {
                        layer.Draw(this, graphics, ClientRectangle, e.ClipRectangle);
                    }
                }

                e.Graphics.DrawImageUnscaled(frame, 0, 0);
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            foreach (var layer in layers.OfType<InputLayer>().ToList())
            {
                layer.CoordinatesChanged(this, ClientRectangle);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            var buttons = ToButtons(e.Button) | (e.Clicks > 1 ? Buttons.DoubleClick : Buttons.None);
            var modifiers = CurrentModifiers();
            pressed = new List<Binding>();
            pressPoint = e.Location;
            dragging = false;
            owner = null;
            foreach (var binding in TopFirst(b => b.Buttons == buttons && b.Modifiers == modifiers))
            {
                pressed.Add(binding);
                if (owner == null && binding.Layer.MouseDown(this, ClientRectangle, e.Location, binding.Index))
                {
                    owner = binding;
                }
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (pressed == null)
            {
                UpdateCursor(e.Location);
                return;
            }

            if (!dragging)
            {
                var dragSize = SystemInformation.DragSize;
                if (Math.Abs(e.X - pressPoint.X) < dragSize.Width && Math.Abs(e.Y - pressPoint.Y) < dragSize.Height)
                {
                    return;
                }
                dragging = true;
                foreach (var binding in pressed.ToList())
                {
                    if (binding.Layer.DragStarted(this, ClientRectangle, pressPoint, e.Location, binding.Index))
                    {
                        owner = binding;
                        break;
                    }
                }
            }

            foreach (var binding in Receivers().ToList())
            {
                binding.Layer.MouseMoved(this, ClientRectangle, e.Location, binding.Index);
            }
        }

        /// <summary>The layers get the release before the control reports the click (which WinForms raises before MouseUp).</summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            Release(e.Location);
            base.OnMouseClick(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Release(e.Location);
        }

        private void Release(Point location)
        {
            if (pressed == null)
            {
                return;
            }
            // A click's release goes to each layer the press went through, top first, up to the one that took it (a layer
            // that declined the press still learns of the click); a drag's only to the layer that took the drag.
            var through = dragging || owner == null ? Receivers() : pressed.Take(pressed.IndexOf(owner) + 1);
            var receivers = through.Select(b => b.Layer).Distinct().ToList();
            pressed = null;
            owner = null;
            dragging = false;
            foreach (var layer in receivers)
            {
                layer.MouseUp(this, ClientRectangle, location);
            }
            UpdateCursor(location);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // One notch of the wheel (120) zooms by a fifth.
            double delta = e.Delta / 600.0;
            var modifiers = CurrentModifiers();
            foreach (var binding in TopFirst(b => b.Modifiers == modifiers))
            {
                binding.Layer.MouseWheel(this, ClientRectangle, e.Location, delta, binding.Index);
            }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            if (HoverMouseWheel && CanFocus)
            {
                Focus();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            foreach (var layer in layers.OfType<InputLayer>().ToList())
            {
                layer.OnMouseLeave();
            }
        }

        /// <summary>The bindings that get the moves and a drag's release: the one that took the gesture, else all that matched the press.</summary>
        private IEnumerable<Binding> Receivers()
        {
            return owner != null ? new[] { owner } : (IEnumerable<Binding>)pressed;
        }

        /// <summary>The matching bindings, the layer added last first.</summary>
        private IEnumerable<Binding> TopFirst(Func<Binding, bool> match)
        {
            var result = new List<Binding>();
            for (int i = layers.Count - 1; i >= 0; i--)
            {
                result.AddRange(bindings.Where(b => b.Layer == layers[i] && match(b)));
            }
            return result;
        }

        /// <summary>Asks the layers, the one added last first, for a cursor: each bound one for its bindings under the pressed modifier keys, an unbound one once.</summary>
        private void UpdateCursor(Point point)
        {
            var modifiers = CurrentModifiers();
            Cursor cursor = null;
            for (int i = layers.Count - 1; i >= 0 && cursor == null; i--)
            {
                if (!(layers[i] is InputLayer layer))
                {
                    continue;
                }
                var own = bindings.Where(b => b.Layer == layer).ToList();
                if (own.Count == 0)
                {
                    cursor = layer.OnSetCursor(this, ClientRectangle, point, -1);
                    continue;
                }
                foreach (var binding in own.Where(b => b.Modifiers == modifiers))
                {
                    cursor = layer.OnSetCursor(this, ClientRectangle, point, binding.Index);
                    if (cursor != null)
                    {
                        break;
                    }
                }
            }
            base.Cursor = cursor ?? ownCursor;
        }

        private static MouseModifiers CurrentModifiers()
        {
            var keys = ModifierKeys;
            var modifiers = MouseModifiers.None;
            if ((keys & Keys.Shift) != 0)
            {
                modifiers |= MouseModifiers.Shift;
            }
            if ((keys & Keys.Control) != 0)
            {
                modifiers |= MouseModifiers.Control;
            }
            if ((keys & Keys.Alt) != 0)
            {
                modifiers |= MouseModifiers.Alt;
            }
            return modifiers;
        }

        private static Buttons ToButtons(System.Windows.Forms.MouseButtons button)
        {
            switch (button)
            {
                case System.Windows.Forms.MouseButtons.Left: return Buttons.Left;
                case System.Windows.Forms.MouseButtons.Right: return Buttons.Right;
                case System.Windows.Forms.MouseButtons.Middle: return Buttons.Middle;
                default: return Buttons.None;
            }
        }

        private class Binding
        {
            public Binding(InputLayer layer, int index, Buttons buttons, MouseModifiers modifiers)
            {
                Layer = layer;
                Index = index;
                Buttons = buttons;
                Modifiers = modifiers;
            }

            public InputLayer Layer { get; }

            public int Index { get; }

            public Buttons Buttons { get; }

            public MouseModifiers Modifiers { get; }
        }
    }
}
