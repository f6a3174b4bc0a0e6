using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using RevitParametricFacade;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The plugin's side of EvvaRio: starts the companion when it is not
    /// running and sends it one request per connection over a named pipe.
    /// </summary>
    public static class LinkClient
    {
        // Set when the companion failing should count as a failure and not be
        // quietly routed around - so "working" reads as working. Ticks; a reader takes no lock.
        static long preferUntil;
        /// <summary>
        /// Interlocked.Read keeps the 64-bit read whole on 32-bit hosts. After Forget, preferUntil
        /// is 0, so this is false.
        /// </summary>
        public static bool Preferred { get { return DateTime.UtcNow.Ticks < Interlocked.Read(ref preferUntil); } }

        /// <summary>Where the installer put it: the user's application data folder (Pelvatra), else beside this assembly.</summary>
        public static string ExePath
        {
            get
            {
                try
                {
                    // The installed copy (the setup's Core.LinkExe) wins over one beside the assembly.
                    var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelvatra", LinkProtocol.ExeName);
                    if (File.Exists(p)) return p;
                    // GetDirectoryName can return null, and ?? "" keeps Combine from throwing.
                    var beside = Path.Combine(Path.GetDirectoryName(typeof(LinkClient).Assembly.Location) ?? "", LinkProtocol.ExeName);
                    if (File.Exists(beside)) return beside;
                }
                catch { }
                // Null when neither file exists or the lookup throws. Available reports false in
                // that case.
                return null;
            }
        }

        /// <summary>
        /// Checks the disk on every call, so a fresh install is seen without a restart.
        /// </summary>
        public static bool Available { get { return ExePath != null; } }

        /// <summary>Prefers the companion for the next 20 minutes.</summary>
        public static void Prefer() { Interlocked.Exchange(ref preferUntil, DateTime.UtcNow.AddMinutes(20).Ticks); }
        public static void Forget() { Interlocked.Exchange(ref preferUntil, 0); }

        public static LinkProtocol.Response Send(LinkProtocol.Request rq)
        {
            using (var pipe = Connect())
            {
                LinkProtocol.Write(pipe, rq);
                // ReadToEnd alone would sit until Revit itself was killed if the
                // companion hung holding the pipe.
                return ReadWithLimit(pipe, rq.TimeoutMs + 15000);
            }
        }

        static LinkProtocol.Response ReadWithLimit(NamedPipeClientStream pipe, int ms)
        {
            LinkProtocol.Response r = null;
            Exception err = null;
            // A background thread, so a read stuck forever never keeps the process alive.
            var t = new Thread(() => { try { r = LinkProtocol.ReadResponse(pipe); } catch (Exception e) { err = e; } }) { IsBackground = true };
            t.Start();
            // Disposing the pipe unblocks the stranded reader. NeverArrived is false because the
            // request was already written.
            if (!t.Join(ms)) { try { pipe.Dispose(); } catch { } throw new LinkException("EvvaRio did not answer in time", false); }
            if (err != null) throw new LinkException("EvvaRio: " + err.Message, false);
            return r;
        }

        // Start it if it is not up, then keep trying until it is. The user's
        // name rides on the pipe name: one machine, several users.
        static NamedPipeClientStream Connect()
        {
            // A short first try: if the companion is already up, no start is needed.
            var pipe = TryConnect(300);
            if (pipe != null) return pipe;

            var exe = ExePath;
            // NeverArrived is true: nothing was sent.
            if (exe == null) throw new LinkException("EvvaRio is not installed", true);
            try
            {
                Process.Start(new ProcessStartInfo(exe)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(exe)
                });
                Log.Write("EvvaRio started: " + exe);
            }
            catch (Exception e) { throw new LinkException("EvvaRio could not start: " + e.Message, true); }

            // Generous: a cold start can take a while.
            var deadline = DateTime.UtcNow.AddSeconds(8);
            // Each pass waits up to 500 ms and then sleeps 150 ms, so the 8 s window allows about
            // a dozen attempts.
            while (DateTime.UtcNow < deadline)
            {
                pipe = TryConnect(500);
                if (pipe != null) return pipe;
                Thread.Sleep(150);
            }
            throw new LinkException("EvvaRio did not start", true);
        }

        static NamedPipeClientStream TryConnect(int ms)
        {
            var pipe = new NamedPipeClientStream(".", LinkProtocol.PipeName, PipeDirection.InOut);
            // On failure the unconnected stream is disposed so its handle is not kept.
            try { pipe.Connect(ms); return pipe; }
            catch { pipe.Dispose(); return null; }
        }

    }

    public sealed class LinkException : Exception
    {
        /// <summary>True when EvvaRio itself could not be reached -
        /// not installed, or it would not start - as opposed to it running and
        /// the request failing.</summary>
        public readonly bool NeverArrived;
        public LinkException(string message, bool neverArrived) : base(message) { NeverArrived = neverArrived; }
    }
}
