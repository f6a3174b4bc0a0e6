using System;
using System.Drawing;
using System.Windows.Forms;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// Helpers for scaling forms, controls and drawing on high-DPI displays.
    /// </summary>
    public static class HiDpi
    {
        public static float K { get { return DialogBase.UiScale; } }
        /// <summary>
        /// Creates a font sized in pixels from a size in points at 96 DPI.
        /// </summary>
        /// <param name="name">The font family name.</param>
        /// <param name="pt">The size in points.</param>
        /// <param name="style">The style.</param>
        /// <returns>The font.</returns>
        public static Font Px(string name, float pt, FontStyle style = FontStyle.Regular)
        {
            // Points to pixels at 96 DPI, so 9 pt becomes 12 px. A pixel-unit font keeps that size
            // whatever the device DPI.
            float emPx = pt * 96f / 72f;
            return new Font(name, emPx, style, GraphicsUnit.Pixel);
        }

        /// <summary>
        /// Scales a logical value by the UI scale factor.
        /// </summary>
        /// <param name="v">The logical value.</param>
        /// <returns>The scaled value in pixels.</returns>
        public static int P(float v)
        {
            // Math.Round rounds halves to even, so 10 at factor 1.25 gives 12.
            return (int)Math.Round(v * K);
        }

        /// <summary>
        /// Applies the UI scale factor to the graphics transform.
        /// </summary>
        /// <param name="g">The Graphics.</param>
        public static void Begin(System.Drawing.Graphics g)
        {
            float k = K;
            if (k > 1.01f) g.ScaleTransform(k, k);
        }

        // Логическая ширина/высота контрола (в логических пикселях)
        /// <summary>
        /// Returns the logical width of a control.
        /// </summary>
        /// <param name="c">The Control.</param>
        /// <returns>The float.</returns>
        public static float W(Control c)
        {
            // The divisor is at least 1, so a factor below 1 returns the raw width.
            return c.Width / Math.Max(1f, K);
        }
        /// <summary>
        /// Returns the logical height of a control.
        /// </summary>
        /// <param name="c">The Control.</param>
        /// <returns>The float.</returns>
        public static float H(Control c)
        {
            return c.Height / Math.Max(1f, K);
        }

        /// <summary>
        /// Scales a control by the UI scale factor.
        /// </summary>
        /// <param name="c">The Control.</param>
        public static void Grow(Control c)
        {
            float k = K;
            if (k > 1.01f) c.Scale(new SizeF(k, k));
        }

        /// <summary>
        /// Scales a form and its controls.
        /// </summary>
        /// <param name="f">The form.</param>
        public static void Fit(Form f)
        {
            Fit(f, true);
        }

        /// <summary>
        /// Scales the form's controls once, when the form is loaded.
        /// </summary>
        /// <param name="f">The form.</param>
        public static void FitOnLoad(Form f)
        {
            f.AutoScaleMode = AutoScaleMode.None;
            UI.Theme.Hook(f);
            bool done = false;
            f.Load += delegate
            {
                // The flag ensures the controls are scaled once even if Load is raised again.
                if (done) return;
                done = true;
                float k = K;
                if (k <= 1.01f) return;
                f.SuspendLayout();
                foreach (Control c in f.Controls)
                    c.Scale(new SizeF(k, k));
                f.ResumeLayout(true);
            };
        }

        /// <param name="resize">false: только масштабировать контролы (форма уже больше в дизайн-коордах - например editor лк).</param>
        public static void Fit(Form f, bool resize)
        {
            // Auto scaling is turned off so the framework does not scale the form on top of the
            // manual factor below.
            f.AutoScaleMode = AutoScaleMode.None;
            UI.Theme.Hook(f);
            float k = K;
            if (k > 1.01f)
            {
                f.SuspendLayout();
                // The client size is read before the controls are scaled. At factor 1.5, a 400x300
                // client becomes 600x450.
                Size old = f.ClientSize;
                foreach (Control c in f.Controls)
                    c.Scale(new SizeF(k, k));
                if (resize)
                    f.ClientSize = new Size((int)Math.Round(old.Width * k),
                                            (int)Math.Round(old.Height * k));
                f.ResumeLayout(true);
            }
            f.Load += delegate
            {
                try
                {
                    Screen scr = Screen.FromPoint(Cursor.Position);
                    Rectangle wa = scr.WorkingArea;
                    // Border and title height, subtracted so the whole window, not just the client
                    // area, fits the working area with 8 px to spare.
                    int chrome = f.Height - f.ClientSize.Height;
                    if (f.Height > wa.Height)
                    {
                        // DialogBase forms are only shortened. Other forms get scrolling and are
                        // widened by the scroll bar width so it does not cover content.
                        if (f is DialogBase) f.ClientSize = new Size(f.ClientSize.Width, wa.Height - chrome - 8);
                        else
                        {
                            f.AutoScroll = true;
                            try { f.HorizontalScroll.Maximum = 0; f.HorizontalScroll.Visible = false; }
                            catch { }
                            f.ClientSize = new Size(f.ClientSize.Width + SystemInformation.VerticalScrollBarWidth, wa.Height - chrome - 8);
                        }
                        if (f.StartPosition == FormStartPosition.CenterScreen || f.StartPosition == FormStartPosition.CenterParent)
                        {
                            // Manual start position is needed for the Location below to take
                            // effect. The window is centred horizontally, 4 px below the top of
                            // the working area.
                            f.StartPosition = FormStartPosition.Manual;
                            f.Location = new Point(wa.Left + (wa.Width - f.Width) / 2, wa.Top + 4);
                        }
                    }
                }
                catch { }
            };
        }
    }
}
