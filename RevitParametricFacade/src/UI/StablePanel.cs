using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// A panel that scrolls its one content control with a SlimScrollBar instead of the system
    /// bar, so showing or hiding parts of the content never shifts it sideways. The bar sits on
    /// the right or, for every such panel at once, on the left (LeftGutter is then the room the
    /// content leaves for it).
    /// </summary>
    public class StablePanel : Panel
    {
        public static bool BarOnLeft { get; private set; }
        private static readonly List<WeakReference> all = new List<WeakReference>();

        private readonly SlimScrollBar bar;
        private Control content;
        private int value;

        public StablePanel()
        {
            bar = new SlimScrollBar { Width = HiDpi.P(8), Visible = false };
            bar.Scrolled += ScrollTo;
            Controls.Add(bar);
            lock (all) all.Add(new WeakReference(this));
        }

        /// <summary>The room kept free on the left for the bar while it is on the left.</summary>
        public int LeftGutter { get { return BarOnLeft ? bar.Width + HiDpi.P(4) : 0; } }

        /// <summary>Puts the bar of every open panel on the left or the right edge.</summary>
        public static void SetBarSide(bool left)
        {
            BarOnLeft = left;
            List<StablePanel> live = new List<StablePanel>();
            lock (all)
            {
                all.RemoveAll(w => !(w.Target is StablePanel) || ((StablePanel)w.Target).IsDisposed);
                foreach (WeakReference w in all) live.Add((StablePanel)w.Target);
            }
            foreach (StablePanel p in live) { try { p.OnResize(EventArgs.Empty); } catch { } }
        }

        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            if (e.Control == bar || content != null) return;
            content = e.Control;
            content.SizeChanged += delegate { Sync(); };
            content.MouseWheel += delegate(object s, MouseEventArgs m) { Wheel(m.Delta); };
            bar.BringToFront();
            Sync();
        }

        protected override void OnResize(EventArgs eventargs)
        {
            base.OnResize(eventargs);
            Sync();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            Wheel(e.Delta);
        }

        private void Wheel(int delta) { ScrollTo(value - delta * HiDpi.P(48) / 120); }

        private int Max { get { return content == null ? 0 : Math.Max(0, content.Height - ClientSize.Height); } }

        private void ScrollTo(int v)
        {
            value = Math.Max(0, Math.Min(Max, v));
            if (content != null) content.Top = -value;
            bar.SetRange(content != null ? content.Height : 1, ClientSize.Height, value);
        }

        private void Sync()
        {
            bar.Height = ClientSize.Height;
            bar.Top = 0;
            bar.Left = BarOnLeft ? 0 : ClientSize.Width - bar.Width;
            bar.Visible = Max > 0;
            ScrollTo(value);
        }
    }
}
