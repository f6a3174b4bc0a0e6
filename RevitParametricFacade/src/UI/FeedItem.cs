using System;
using System.Windows.Forms;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// A row of the feed: a control that measures its height for the width it is given
    /// and says Changed when its height does.
    /// </summary>
    internal abstract class FeedItem : Control
    {
        public Action Changed;                 // set by the owner: "re-measure and lay out"
        public abstract int Measure(int width);
        protected FeedItem()
        {
            // Painting is double-buffered, and the row repaints on resize because its content
            // depends on width.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ch.Bg;
        }
        /// <summary>
        /// With no owner attached, the row only repaints itself.
        /// </summary>
        protected void Grew() { if (Changed != null) Changed(); else Invalidate(); }
    }
}
