using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;
using Xunit;

namespace Pelvatra.Tests
{
    /// <summary>The add-in's start-up in the stand-in Revit, and the gates every tool passes first.</summary>
    // One collection with SharedTests: Mono draws two test threads' windows at once badly (the test host crashed).
    [Collection("Pelvatra start-up")]
    public class StartupTests
    {
        private static string appData, home;

        /// <summary>AppData (where the account, licence and allowance files live) in a temp folder: Mono reads it from XDG_CONFIG_HOME.</summary>
        internal static string Sandbox()
        {
            lock (typeof(StartupTests))
            {
                // Other tests point XDG_CONFIG_HOME elsewhere: the sandbox is set again on each use.
                if (home == null) home = Path.Combine(Path.GetTempPath(), "pelvatra-tests-" + Guid.NewGuid().ToString("N"));
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
                return appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            }
        }

        public StartupTests() { Sandbox(); }

        /// <summary>Every button of App.cs: its name and its command class.</summary>
        private static readonly string[] Buttons = (
            "Edit EditFacadeCommand,Site SiteCommand,Topo TopoCommand,Landscape LandscapeCommand,Masses MassFormCommand," +
            "Morphology MorphologyCommand,Zoning ZoningCommand,Generate GenerateFacadeCommand,Kinetic KineticCommand," +
            "Floor FloorPatternCommand,Text TextCommand,Cornices CorniceCommand,Dome DomeCommand,SpaceFrame SpaceFrameCommand," +
            "Canopies OrganicCommand,Library FurnitureCommand,Array ArrayCommand,AIChat AiChatCommand,Render RenderCommand," +
            "Image3D ImageTo3DCommand,Plan3D PlanTo3DCommand,BOQ BoqCommand,Dims DimCommand,Diagram DiagramViewCommand," +
            "ConnectStart ConnectStartCommand,ConnectPush ConnectPushCommand,ConnectSync ConnectSyncCommand," +
            "ConnectStop ConnectStopCommand,ConnectReceive ConnectReceiveCommand,Older TransferCommand,Account AccountCommand").Split(',');

        /// <summary>Starts the add-in a manifest names, as the host does: its application's OnStartup on a new session.</summary>
        internal static UIControlledApplication Start(string manifest)
        {
            Guid id;
            IExternalApplication app = RevitHost.Manifest.Load(manifest, out id);
            var ui = new UIControlledApplication(RevitHost.Starter.Session(TestHost.Starter().Document), new Autodesk.Revit.DB.AddInId(id));
            Assert.Equal(Result.Succeeded, app.OnStartup(ui));
            return ui;
        }

        /// <summary>The tab's buttons, panel by panel, as the host shows them.</summary>
        internal static List<PushButton> Items(UIControlledApplication ui)
        {
            return ui.Panels.SelectMany(p => p.Slots).SelectMany(s => s).Cast<PushButton>().ToList();
        }

        [Fact]
        public void OnStartupThroughTheHostRegistersEveryButtonOnceWithItsCommand()
        {
            string manifest = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Pelvatra.addin");
            Guid id;
            UIControlledApplication ui = Start(manifest);
            Func<List<PushButton>> items = () => Items(ui);
            Assert.Equal(new[] { "Pelvatra" }, ui.Tabs);
            Assert.Equal(10, ui.Panels.Count);
            Assert.Equal(Buttons.Select(b => "Pelvatra_" + b.Split(' ')[0]), items().Select(b => b.Name));
            foreach (PushButton b in items())
            {
                Assert.Equal("RevitParametricFacade.Commands." + Buttons.First(x => "Pelvatra_" + x.Split(' ')[0] == b.Name).Split(' ')[1], b.ClassName);
                Assert.IsAssignableFrom<IExternalCommand>(RevitHost.Manifest.Command(b));
                Assert.False(string.IsNullOrEmpty(b.ItemText) || string.IsNullOrEmpty(b.ToolTip), b.Name);
            }
            // Label_ keeps a two-line label's break.
            Assert.Equal("Site\nfrom Map", items().First(b => b.Name == "Pelvatra_Site").ItemText);
            Assert.Equal("Smart\nArray", items().First(b => b.Name == "Pelvatra_Array").ItemText);

            // Idling (raised as the host does) runs every handler App hooked without an error, and RibbonLook's pass
            // sets the Account button's label from the trial state: a countdown left from an ended trial goes.
            PushButton account = items().Last();
            account.ItemText = "5 Days\nRemaining";
            var errors = new List<Exception>();
            ui.RaiseIdling(new UIApplication(TestHost.Starter()), errors);
            Assert.Empty(errors);
            Assert.Equal("Account", account.ItemText);

            // A second copy (an old folder beside the new one) starts and adds nothing.
            Assert.Equal(Result.Succeeded, RevitHost.Manifest.Load(manifest, out id).OnStartup(ui));
            Assert.Equal(10, ui.Panels.Count);
            Assert.Equal(Buttons.Length, items().Count);
        }

        /// <summary>Runs a gate, closing each window it opens (as a user would), and names the windows it showed.</summary>
        private static T Answering<T>(List<string> shown, Func<T> gate)
        {
            bool done = false;
            var answered = new HashSet<Form>();
            var th = new Thread(() =>
            {
                while (!Volatile.Read(ref done))
                {
                    Form[] open = new Form[0];
                    try { open = Application.OpenForms.Cast<Form>().ToArray(); } catch { }
                    foreach (Form f in open)
                    {
                        // Only the gates' windows: tests running beside this one have windows of their own.
                        string name = f.GetType().Name;
                        if (!f.Visible || !f.IsHandleCreated || !(name == "PlansWindow" || name == "AccountWindow" || name.Contains("MessageBox")) || !answered.Add(f)) continue;
                        lock (shown) shown.Add(f.GetType().Name);
                        Thread.Sleep(300);
                        try { f.BeginInvoke(new Action(f.Close)); } catch { }
                    }
                    Thread.Sleep(50);
                }
            }) { IsBackground = true };
            th.Start();
            try { return gate(); }
            finally { Volatile.Write(ref done, true); th.Join(); }
        }

        [Fact]
        public void EveryGateRefusesWithNoTicketAndNoConnection()
        {
            Assert.False(PelvatraCloud.SignedIn);
            Assert.False(Ticket.Valid);
            var shown = new List<string>();
            // Every button's command runs once, its windows answered as a user would: the gated tools show their gate's
            // refusal and build nothing, e.g. Mass (Ensure: the plans), Facade (EnsureTrial: a note, then sign-in),
            // Diagram View (coming soon). Account opens the account window.
            UIDocument uidoc = TestHost.Starter();
            int count = TestHost.All(uidoc.Document).Count;
            var gates = new Dictionary<string, string>();
            foreach (string b in Buttons)
            {
                shown.Clear();
                string cls = b.Split(' ')[1];
                Result r = Answering(shown, () => Press(uidoc, cls));
                // Stop Connect, not running, says so; only it and Account pass no gate.
                Assert.True(r == (cls == "AccountCommand" || cls == "ConnectStopCommand" ? Result.Succeeded : Result.Cancelled), cls + ": " + r);
                // Coming soon and Stop Connect answer with a message box only (another test's answerer may close it first);
                // every other gate ends in the plans or the sign-in window.
                if (cls != "DiagramViewCommand" && cls != "TransferCommand" && cls != "ConnectStopCommand")
                    Assert.True(shown.Contains("PlansWindow") || shown.Contains("AccountWindow"), cls + " showed " + string.Join(",", shown));
                gates[cls] = string.Join(",", shown);
            }
            Assert.Equal("PlansWindow", gates["MassFormCommand"]);
            Assert.Equal("AccountWindow", gates["GenerateFacadeCommand"].Split(',').Last());
            Assert.Equal("AccountWindow", gates["AccountCommand"]);
            Assert.Equal(count, TestHost.All(uidoc.Document).Count);

            IWin32Window owner = null;
            Assert.False(ConnectTrial.Allowed);
            Assert.False(Answering(shown, () => PelvatraCloud.EnsureAi(owner)));
            Assert.False(Answering(shown, () => TrialQuota.MayCreate(owner, "facade")));
            Assert.False(Answering(shown, () => TrialQuota.MayExportBoq(owner, "xlsx")));
            // The allowance's offline grace (three uses a month) spent: without a connection it refuses.
            Directory.CreateDirectory(Path.Combine(appData, "Pelvatra"));
            File.WriteAllText(Path.Combine(appData, "Pelvatra", "mass-offline.txt"), DateTime.UtcNow.ToString("yyyy-MM") + " 3");
            string op = null;
            Assert.False(Answering(shown, () => ToolAllowance.Mass.Begin(owner, out op)));
            Assert.Null(op);
        }

        /// <summary>Runs a button's command as the host does on a press.</summary>
        private static Result Press(UIDocument uidoc, string command)
        {
            string message = "";
            IExternalCommand c = (IExternalCommand)Activator.CreateInstance(typeof(RevitParametricFacade.App).Assembly.GetType("RevitParametricFacade.Commands." + command));
            return c.Execute(TestHost.Command(uidoc), ref message, new Autodesk.Revit.DB.ElementSet());
        }

        private static string B64u(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

        [Fact]
        public void TicketRefusesATicketWhoseSignatureDoesNotMatch()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string pay = B64u(Encoding.UTF8.GetBytes(MiniJson.Write(MiniJson.Obj(
                "m", PelvatraCloud.Machine, "i", now, "x", now + 86400, "t", 1, "a", 1, "o", 1))));
            var sig = new byte[64];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(sig);
            Assert.False(Ticket.Check(pay + "." + B64u(sig), PelvatraCloud.Machine));
            Assert.False(Ticket.Valid || Ticket.Tools || Ticket.Ai || Ticket.Owner);
            Assert.False(Ticket.Check(pay + ".", PelvatraCloud.Machine));
            Assert.False(Ticket.ServerSigned("notice", B64u(sig)));
        }

        [Fact]
        public void FreeTrialDaysLeftKeepsWithinOneToFourteenAndDoesNotGrowWithTheClockSetBack()
        {
            // The state a checked ticket leaves (no ticket can be signed here); cleared again at once.
            try
            {
                Ticket.Valid = true;
                Ticket.Issued = DateTime.MinValue;
                Ticket.FreeUntil = DateTime.UtcNow.AddDays(40);
                Assert.Equal(14, FreeTrial.DaysLeft);
                Ticket.FreeUntil = DateTime.UtcNow.AddMinutes(5);
                Assert.Equal(1, FreeTrial.DaysLeft);
                Ticket.FreeUntil = DateTime.UtcNow.AddDays(5).AddHours(-6);
                Assert.Equal(5, FreeTrial.DaysLeft);
                // This clock reads three days before the ticket was issued: the days count from the issue.
                Ticket.Issued = DateTime.UtcNow.AddDays(3);
                Ticket.FreeUntil = Ticket.Issued.AddDays(5).AddHours(-6);
                Assert.Equal(5, FreeTrial.DaysLeft);
                Ticket.Issued = DateTime.MinValue;
                Ticket.FreeUntil = DateTime.UtcNow.AddMinutes(-1);
                Assert.Equal(0, FreeTrial.DaysLeft);
            }
            finally { Ticket.Check(null, null); }
        }
    }
}
