using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// Renders the morphology film frame by frame at its full size and hands each frame on to be
    /// written. Frames the film says are identical (MorphologyVideo.FrameKey) are drawn once.
    /// </summary>
    public sealed class VideoExporter : IDisposable
    {
        readonly MorphVideoSettings s;
        readonly MorphologyVideo video;
        Bitmap frame;

        public VideoExporter(Core.MorphologyParameters p, MorphVideoSettings s)
        {
            this.s = s;
            video = new MorphologyVideo(p, s);
        }

        /// <summary>
        /// Renders frames 0..frames-1 at s.Fps. <paramref name="write"/> gets every frame with its
        /// index; <paramref name="progress"/> gets the count done after each, with the frame
        /// itself every 15th frame (else null) for a look at it. Stops when
        /// <paramref name="cancelled"/> says so. The bitmap is reused: copy it to keep it.
        /// </summary>
        public void Run(int frames, Func<int, bool> cancelled, Action<Bitmap, int> write, Action<int, Bitmap> progress)
        {
            if (frame == null) frame = new Bitmap(s.Width, s.Height, PixelFormat.Format32bppRgb);
            string lastKey = null;
            for (int i = 0; i < frames; i++)
            {
                if (cancelled != null && cancelled(i)) break;
                double t = i / (double)Math.Max(1, s.Fps);
                string key = video.FrameKey(t);
                if (key == null || key != lastKey)
                    using (Graphics g = Graphics.FromImage(frame)) video.Render(g, s.Width, s.Height, t);
                lastKey = key;
                write(frame, i);
                if (progress != null) progress(i + 1, i % 15 == 0 ? frame : null);
            }
        }

        public void Dispose()
        {
            if (frame != null) { frame.Dispose(); frame = null; }
        }
    }
}
