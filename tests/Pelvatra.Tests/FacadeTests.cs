using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitParametricFacade.Commands;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;
using Xunit;
using Form = System.Windows.Forms.Form;

namespace Pelvatra.Tests
{
    // The facade tools behind their gates: the window opens on a wall (or the floor) of the host's
    // starter project with its defaults, OK builds, and Edit reopens what was stored.
    public class FacadeTests
    {
        static FacadeTests()
        {
            string home = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pelvatra-facade-tests");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        }

        static List<KeyValuePair<FamilyInstance, PelvatraRecord>> Made(Document doc, string kind)
        {
            return FacadeService.Items(doc).Where(i => i.Value.Kind == kind).ToList();
        }

        // The window's own Create / Update button, as the user presses it.
        static void OkOn<T>() where T : Form
        {
            TestHost.OnShown<T>(f => ((Button)typeof(DialogBase).GetField("go", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(f)).PerformClick());
        }

        [Fact]
        public void Facade_builds_on_a_wall_and_edit_reopens_it()
        {
            UIDocument uidoc = TestHost.Starter(); Document doc = uidoc.Document;
            Wall wall = TestHost.First<Wall>(doc);
            string msg = null;
            OkOn<FacadeDialog>();
            Assert.Equal(Result.Succeeded, FacadeRunner.Run(uidoc, new List<string> { wall.UniqueId }, new FacadeParameters(), null, ref msg, FacadeContext.Facade));
            var made = Made(doc, "Facade");
            Assert.NotEmpty(made);
            Assert.All(made, m => Assert.Equal(wall.UniqueId, m.Value.WallId));
            Assert.NotNull(SettingsStore.Deserialize(made[0].Value.Settings));
        }
    }
}
