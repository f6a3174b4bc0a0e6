using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// One background pass after start-up, so the first click on a tool does not pay for the
    /// one-time set-ups: the TLS defaults, the account with its ticket check and hashes, and the
    /// geometry library.
    /// </summary>
    public static class Warmup
    {
        static int started;

        public static void Start()
        {
            if (Interlocked.Exchange(ref started, 1) != 0) return;
            Thread t = SafeThreads.Make(delegate
            {
                Stopwatch sw = Stopwatch.StartNew();
                NetTls.Setup();
                PelvatraCloud.Load();
                bool tools = PelvatraCloud.MayTools;
                RuntimeHelpers.RunClassConstructor(typeof(Clipper2Lib.Clipper).TypeHandle);
                Log.Write("warmup: " + sw.ElapsedMilliseconds + " ms");
            });
            t.Priority = ThreadPriority.BelowNormal;
            t.Start();
        }
    }
}
