using System;
using System.Threading;

namespace RevitParametricFacade.Core
{
    // Run a body of work on a thread with a 256 MB stack.
    public static class BigStack
    {
        /// <summary>
        /// 256 × 1024 × 1024 = 268,435,456 bytes reserved per thread.
        /// </summary>
        public const int Size = 256 * 1024 * 1024;

        /// <summary>
        /// ThreadStatic: true only on threads started here. Every other thread sees false.
        /// </summary>
        [ThreadStatic] public static bool On;

        public static T Run<T>(Func<T> f)
        {
            // Already on a larger thread (the preview worker): run inline and
            // avoid spawning a thread per nested call.
            if (On) return f();

            T result = default(T);
            Exception error = null;
            Thread t = new Thread(delegate()
            {
                On = true;
                try { result = f(); }
                catch (Exception ex) { error = ex; }
            }, Size);
            t.IsBackground = true;
            t.Name = "Pelvatra geometry";
            t.Start();
            t.Join();
            // The calling thread blocks on Join. The worker's exception comes back wrapped, with
            // the original as InnerException.
            if (error != null) throw new InvalidOperationException(error.Message, error);
            return result;
        }

        /// <summary>
        /// Fire and forget: exceptions are only logged. As a background thread it does not keep the
        /// process alive.
        /// </summary>
        public static void Start(Action a)
        {
            Thread t = new Thread(delegate()
            {
                On = true;
                try { a(); } catch (Exception ex) { try { Log.Write("background work: " + ex.Message); } catch { } }
            }, Size);
            t.IsBackground = true;
            t.Name = "Pelvatra preview";
            t.Start();
        }
    }
}
