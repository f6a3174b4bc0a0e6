using System;
using System.Collections.Generic;
using System.Threading;
using Autodesk.Revit.UI;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
	// The only safe way to touch the Revit API: external commands and dockable-panel callbacks run
	// on Revit's main thread, background threads do not. A command cannot return while a modeless
	// dialog is open, so instead Pelvatra raises its ExternalEvent from the background thread and
	// waits while Execute runs the action on the main thread.
	public class RevitBridge : IExternalEventHandler
	{
		/// <summary>
		/// One queued request; Done is signalled once F has run or thrown, so the waiting caller
		/// always wakes.
		/// </summary>
		private class Job
		{
			public Func<UIApplication, string> F;
			public string Result;
			public Exception Error;
			public ManualResetEvent Done = new ManualResetEvent(false);
		}

		private static RevitBridge handler;
		private static ExternalEvent ev;
		private readonly Queue<Job> jobs = new Queue<Job>();

		public static void Init()
		{
			if (ev == null) { handler = new RevitBridge(); ev = ExternalEvent.Create(handler); }
		}

		public static string Call(Func<UIApplication, string> f, int timeoutMs = 600000)
		{
			if (ev == null) throw new InvalidOperationException("Pelvatra AI is not connected to Revit - reopen the chat from the ribbon.");
			var j = new Job { F = f };
			// Background threads enqueue while Execute dequeues on the main thread, so every queue
			// access takes this lock.
			lock (handler.jobs) handler.jobs.Enqueue(j);
			ev.Raise();
			// The default waits 600000 ms, which is 10 minutes. A job that times out stays queued
			// and may still run later, and its result is then dropped.
			if (!j.Done.WaitOne(timeoutMs)) throw new TimeoutException("Revit did not answer - finish or cancel the current Revit command, then try again.");
			if (j.Error != null) throw j.Error;
			return j.Result;
		}

		public void Execute(UIApplication app)
		{
			// A single Raise can cover several queued jobs, so the whole queue is drained in one
			// pass.
			while (true)
			{
				Job j;
				lock (jobs)
				{
					if (jobs.Count == 0) break;
					j = jobs.Dequeue();
				}
				// Suppress stays raised while the job runs, and the finally restores it even when
				// F throws.
				AutoUpdate.Suppress++;
				// Errors go back to the caller, with a TargetInvocationException unwrapped to its
				// inner exception, and Call rethrows them on the waiting thread.
				try { j.Result = j.F(app); }
				catch (Exception ex) { j.Error = ex is System.Reflection.TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex; }
				finally { AutoUpdate.Suppress--; j.Done.Set(); }
			}
		}

		public string GetName()
		{
			return "Pelvatra AI";
		}

	}
}
