// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>The session as an add-in sees it at start-up: the same version, language and DocumentChanged event.</summary>
    public partial class ControlledApplication
    {
        readonly Application application;

        public ControlledApplication(Application application) { this.application = application; }

        public string VersionNumber { get { return application.VersionNumber; } }
        public string SubVersionNumber { get { return application.SubVersionNumber; } }
        public LanguageType Language { get { return application.Language; } }

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged
        {
            add { application.DocumentChanged += value; }
            remove { application.DocumentChanged -= value; }
        }
    }
}
