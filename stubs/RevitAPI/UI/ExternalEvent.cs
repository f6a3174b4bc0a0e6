// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public partial class ExternalEvent
    {
        /// <summary>Events raised since the host's last tick, in the order raised (each once).</summary>
        private static readonly List<ExternalEvent> raised = new List<ExternalEvent>();
        private readonly IExternalEventHandler handler;

        private ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler)
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            return new ExternalEvent(handler);
        }

        /// <summary>Queues the handler; it runs on the host's next tick. Any thread may raise.</summary>
        public void Raise()
        {
            lock (raised) if (!raised.Contains(this)) raised.Add(this);
        }

        /// <summary>
        /// Called by the host on its main thread: runs every raised handler once. A handler that
        /// throws does not stop the others; the errors are handed back.
        /// </summary>
        public static List<Exception> RunRaised(UIApplication app)
        {
            List<ExternalEvent> now;
            lock (raised) { now = new List<ExternalEvent>(raised); raised.Clear(); }
            var errors = new List<Exception>();
            foreach (ExternalEvent e in now)
            {
                try { e.handler.Execute(app); }
                catch (Exception ex) { errors.Add(new Exception(e.handler.GetName() + ": " + ex.Message, ex)); }
            }
            return errors;
        }
    }
}
