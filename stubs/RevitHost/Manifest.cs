// Stand-in for the Revit program: reads an add-in manifest and loads its application.
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using Autodesk.Revit.UI;

namespace RevitHost
{
    /// <summary>The Application entry of a .addin manifest, as Revit reads it at start-up.</summary>
    internal static class Manifest
    {
        /// <summary>Loads the add-in named by the manifest and creates its application class; throws with what went wrong.</summary>
        public static IExternalApplication Load(string manifestPath, out Guid addInId)
        {
            var xml = new XmlDocument();
            xml.Load(manifestPath);
            XmlNode entry = xml.SelectSingleNode("/RevitAddIns/AddIn[@Type='Application']");
            if (entry == null) throw new Exception(manifestPath + " has no AddIn entry of Type=\"Application\".");
            string asmName = entry.SelectSingleNode("Assembly")?.InnerText.Trim();
            string cls = entry.SelectSingleNode("FullClassName")?.InnerText.Trim();
            if (!Guid.TryParse(entry.SelectSingleNode("AddInId")?.InnerText.Trim(), out addInId))
                throw new Exception(manifestPath + ": the Application entry needs an AddInId (a GUID).");
            if (string.IsNullOrEmpty(asmName) || string.IsNullOrEmpty(cls))
                throw new Exception(manifestPath + ": the Application entry needs an Assembly and a FullClassName.");
            // A relative Assembly path is read from the manifest's folder, as Revit does.
            string dir = Path.GetDirectoryName(Path.GetFullPath(manifestPath));
            string path = Path.GetFullPath(Path.Combine(dir, asmName));
            if (!File.Exists(path)) throw new Exception("Could not load the add-in assembly " + path + ": there is no such file.");
            Assembly asm;
            try { asm = Assembly.LoadFrom(path); }
            catch (Exception ex) { throw new Exception("Could not load the add-in assembly " + path + ": " + ex.Message, ex); }
            Type t = asm.GetType(cls);
            if (t == null) throw new Exception(path + " has no class " + cls + ".");
            return (IExternalApplication)Activator.CreateInstance(t);
        }

        /// <summary>Creates a button's command class from its assembly, as Revit does on each press.</summary>
        public static IExternalCommand Command(PushButton button)
        {
            Assembly asm = Assembly.LoadFrom(button.AssemblyName);
            Type t = asm.GetType(button.ClassName);
            if (t == null) throw new Exception(button.AssemblyName + " has no class " + button.ClassName + ".");
            return (IExternalCommand)Activator.CreateInstance(t);
        }
    }
}
