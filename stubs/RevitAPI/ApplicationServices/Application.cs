// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>
    /// The running session: its version, its family templates and the documents it makes. The
    /// templates are empty files in a folder of the temp directory (a family document is made in
    /// memory, its kind taken from the template's name).
    /// </summary>
    public partial class Application
    {
        internal int projectCount, familyCount;
        string templatePath;

#if NETFRAMEWORK
        public string VersionNumber { get { return "2024"; } }
        public string SubVersionNumber { get { return "2024.0"; } }
#else
        public string VersionNumber { get { return "2025"; } }
        public string SubVersionNumber { get { return "2025.0"; } }
#endif

        public LanguageType Language { get { return LanguageType.English_USA; } }

        /// <summary>The family template folder; settable so a host can point it elsewhere.</summary>
        public string FamilyTemplatePath
        {
            get
            {
                if (templatePath == null)
                {
                    string dir = Path.Combine(Path.GetTempPath(), "RevitAPI stand-in", "Family Templates");
                    Directory.CreateDirectory(dir);
                    foreach (string t in new[] { "Metric Generic Model.rft", "Metric Mass.rft" })
                        if (!File.Exists(Path.Combine(dir, t))) File.WriteAllBytes(Path.Combine(dir, t), new byte[0]);
                    templatePath = dir;
                }
                return templatePath;
            }
            set { templatePath = value; }
        }

        /// <summary>A new family document; a template named like "...mass" makes a mass family, any other a generic model.</summary>
        public Document NewFamilyDocument(string templateFileName)
        {
            if (string.IsNullOrEmpty(templateFileName) || !File.Exists(templateFileName))
                throw new ArgumentException("The family template does not exist: " + templateFileName, "templateFileName");
            string n = Path.GetFileNameWithoutExtension(templateFileName).ToLowerInvariant();
            return new Document(this, true, n.EndsWith("mass") ? "mass" : "generic");
        }

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;

        internal void RaiseDocumentChanged(DocumentChangedEventArgs args)
        {
            EventHandler<DocumentChangedEventArgs> h = DocumentChanged;
            if (h != null) h(this, args);
        }
    }
}
