/*
 * Opens the Learn pages in the default browser. It prefers a copy under the roaming
 * application-data folder, then one beside the executing assembly, and falls back to the online
 * page.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.Commands {
	/// <summary>Open Learn in the default browser: the local copy when one is
	/// installed, else the online page.</summary>
	[Transaction(TransactionMode.Manual)]
	public class LearnCommand : IExternalCommand {
		public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
			try {
				string roaming = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
				                              "Pelvatra", "Learn", "index.html");
				string asm = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				string beside = asm != null ? Path.Combine(asm, "Learn", "index.html") : null;
				// UseShellExecute lets the shell choose the default handler for either a file path
				// or a web address.
				Process.Start(new ProcessStartInfo(File.Exists(roaming) ? roaming
				                                   : beside != null && File.Exists(beside)
				                                       ? beside : "https://docs.example/learn/index.html") { UseShellExecute = true });
			} catch (Exception ex) { Log.Write("learn: " + ex.Message); }
			// Failures are only logged, so the command reports success even when nothing opened.
			return Result.Succeeded;
		}
	}
}
