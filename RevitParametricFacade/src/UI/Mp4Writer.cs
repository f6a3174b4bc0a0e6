using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// Writes frames to an MP4 (H.264) file through the ffmpeg encoder the machine has: found
    /// beside the add-in or on the PATH. The frames go to it raw, one after the other, on its
    /// standard input. Without an encoder TryOpen says why and the caller keeps PNG frames.
    /// </summary>
    public sealed class Mp4Writer : IDisposable
    {
        readonly Process proc;
        readonly Stream input;
        readonly int w, h;
        readonly byte[] row;
        readonly StringBuilder errors = new StringBuilder();

        Mp4Writer(Process proc, int w, int h)
        {
            this.proc = proc; this.w = w; this.h = h;
            input = proc.StandardInput.BaseStream;
            row = new byte[w * 4];
        }

        /// <summary>The encoder's path, or null when there is none.</summary>
        public static string Encoder()
        {
            string exe = Environment.OSVersion.Platform == PlatformID.Win32NT ? "ffmpeg.exe" : "ffmpeg";
            try
            {
                string here = Path.Combine(Path.GetDirectoryName(typeof(Mp4Writer).Assembly.Location) ?? "", exe);
                if (File.Exists(here)) return here;
            }
            catch { }
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                try
                {
                    string f = Path.Combine(dir.Trim('"'), exe);
                    if (dir.Length > 0 && File.Exists(f)) return f;
                }
                catch { }
            }
            return null;
        }

        public static bool TryOpen(string path, int width, int height, int fps, out Mp4Writer writer, out string why)
        {
            writer = null; why = null;
            string exe = Encoder();
            if (exe == null) { why = "no video encoder (ffmpeg) was found"; return false; }
            var si = new ProcessStartInfo(exe,
                "-y -loglevel error -f rawvideo -pix_fmt bgra -s " + width + "x" + height + " -r " + fps
                + " -i - -c:v libx264 -pix_fmt yuv420p -movflags +faststart \"" + path + "\"")
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardError = true, RedirectStandardOutput = true
            };
            try
            {
                var p = Process.Start(si);
                var wr = new Mp4Writer(p, width, height);
                // The encoder's messages are read as they come, so it never blocks on a full pipe.
                p.ErrorDataReceived += (o, e) => { if (e.Data != null) lock (wr.errors) wr.errors.AppendLine(e.Data); };
                p.OutputDataReceived += (o, e) => { };
                p.BeginErrorReadLine(); p.BeginOutputReadLine();
                writer = wr;
                return true;
            }
            catch (Exception ex) { why = "the video encoder could not start: " + ex.Message; return false; }
        }

        /// <summary>One frame, of the size the writer was opened with.</summary>
        public void AddFrame(Bitmap bmp)
        {
            Bitmap src = bmp;
            bool own = false;
            if (bmp.Width != w || bmp.Height != h || Image.GetPixelFormatSize(bmp.PixelFormat) != 32)
            {
                src = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(src)) g.DrawImage(bmp, 0, 0, w, h);
                own = true;
            }
            try
            {
                BitmapData d = src.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, src.PixelFormat);
                try
                {
                    for (int y = 0; y < h; y++)
                    {
                        Marshal.Copy(IntPtr.Add(d.Scan0, y * d.Stride), row, 0, row.Length);
                        input.Write(row, 0, row.Length);
                    }
                }
                finally { src.UnlockBits(d); }
            }
            catch (IOException) { throw new IOException("the video encoder stopped: " + Errors()); }
            finally { if (own) src.Dispose(); }
        }

        string Errors() { lock (errors) return errors.ToString().Trim(); }

        /// <summary>Ends the film and waits for the encoder to finish the file.</summary>
        public void Close()
        {
            input.Close();
            proc.WaitForExit();
            if (proc.ExitCode != 0) throw new IOException("the video encoder failed: " + Errors());
        }

        public void Dispose()
        {
            try { input.Dispose(); } catch { }
            try { if (!proc.HasExited && !proc.WaitForExit(5000)) proc.Kill(); } catch { }
            proc.Dispose();
        }
    }
}
