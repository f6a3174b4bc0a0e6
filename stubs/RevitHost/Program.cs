// Stand-in for the Revit program: loads an add-in by its manifest and plays Revit's part, no more.
using System;
using System.Windows.Forms;

namespace RevitHost
{
    internal static class Program
    {
        // RevitHost.exe <manifest.addin> [--press <ButtonName>]
        [STAThread]
        private static int Main(string[] args)
        {
            string manifest = null, press = null;
            bool bad = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--press" && i + 1 < args.Length) press = args[++i];
                else if (manifest == null) manifest = args[i];
                else bad = true;
            }
            if (manifest == null || bad)
            {
                Console.Error.WriteLine("usage: RevitHost.exe <manifest.addin> [--press <ButtonName>]");
                return 2;
            }
            Application.EnableVisualStyles();
            Application.Run(new HostWindow(manifest, press));
            return 0;
        }
    }
}
