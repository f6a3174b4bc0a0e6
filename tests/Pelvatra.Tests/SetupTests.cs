/*
 * Tests of the installer and uninstaller, run under mono as child processes whose HOME points at a
 * per-test temp folder, then checked through the files and Mono registry values left there. xUnit
 * builds a new instance for each test, so the constructor and Dispose give every test an empty
 * home of its own. Payload reads the expected DLL bytes from the setup's own embedded payload.zip.
 * Host starts a manifest in a separate AppDomain to compare tab buttons. The welcome test builds
 * the setup form in-process through reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using PelvatraSetup;
using Xunit;

namespace Pelvatra.Tests
{
    // The setup programs run as child processes with HOME in a temp folder, so their AppData
    // ($HOME/.config under Mono) and registry ($HOME/.mono/registry) are never the user's.
    public class SetupTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each test's folder name is
        /// unique.
        /// </summary>
        readonly string home = Path.Combine(Path.GetTempPath(), "pelvatra-setup-" + Guid.NewGuid().ToString("N"));
        string Addins { get { return Path.Combine(home, ".config", "Autodesk", "Revit", "Addins"); } }
        string AppHome { get { return Path.Combine(home, ".config", "Pelvatra"); } }
        /// <summary>
        /// The uninstall key as Mono stores it: one values.xml under $HOME/.mono/registry, with
        /// lower-cased key names.
        /// </summary>
        string Entry { get { return Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "pelvatra", "values.xml"); } }
        /// <summary>
        /// The setup run is the assembly that defines Core, so the child process is the same build
        /// whose resources the tests read.
        /// </summary>
        static string SetupExe { get { return typeof(Core).Assembly.Location; } }

        public SetupTests() { Directory.CreateDirectory(home); }
        /// <summary>
        /// Errors are swallowed so a file still held at cleanup does not fail a test that has
        /// already passed.
        /// </summary>
        public void Dispose() { try { Directory.Delete(home, true); } catch { } }

        int Run(string exe, string args)
        {
            // The exe path is quoted because the uninstaller's name contains a space. args goes in
            // as given, so callers quote their own. EnvironmentVariables is only honoured with
            // UseShellExecute off.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false };
            psi.EnvironmentVariables["HOME"] = home;
            // Removed so Mono derives AppData from HOME. An inherited XDG_CONFIG_HOME would send
            // the child's files outside the temp home.
            psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            // Blocks until the child exits. The exit code is what the tests check: 0 for success,
            // 2 while a Revit process runs.
            using (var p = Process.Start(psi)) { p.WaitForExit(); return p.ExitCode; }
        }

        static byte[] Payload(string name)
        {
            // GetEntry returns null for a missing name, so a wrong entry fails at Open with a
            // NullReferenceException.
            using (var z = new ZipArchive(Core.Res("payload.zip")))
            using (var s = z.GetEntry(name).Open())
            using (var ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
        }

        /// <summary>
        /// For example, Pkg(2024, "Pelvatra.dll") gives
        /// home/.config/Autodesk/Revit/Addins/2024/Pelvatra/Pelvatra.dll.
        /// </summary>
        string Pkg(int year, string file) { return Path.Combine(Addins, year.ToString(), "Pelvatra", file); }

        [Fact]
        public void SilentInstall_TwoYears_LandsEachYearsFrameworkAndTheEntry()
        {
            Assert.Equal(0, Run(SetupExe, "/silent /versions=2024,2026"));
            // 2024 receives the net48 build and 2026 the net8 build, compared byte for byte
            // against the payload.
            Assert.Equal(Payload("net48/Pelvatra.dll"), File.ReadAllBytes(Pkg(2024, "Pelvatra.dll")));
            Assert.Equal(Payload("net8/Pelvatra.dll"), File.ReadAllBytes(Pkg(2026, "Pelvatra.dll")));
            Assert.True(File.Exists(Path.Combine(Addins, "2026", "Pelvatra.addin")));
            Assert.False(Directory.Exists(Path.Combine(Addins, "2025")));
            // Revit's own API assembly must not be copied into the package folder.
            Assert.False(File.Exists(Pkg(2024, "RevitAPI.dll")));
            Assert.True(File.Exists(Path.Combine(AppHome, "Pelvatra Uninstall.exe")));
            // The EvvaRio.exe link exists exactly when the setup carries a link.exe resource.
            Assert.Equal(Core.HasRes("link.exe"), File.Exists(Path.Combine(AppHome, "EvvaRio.exe")));
            // The regex matches Mono's values.xml element for an int value named PelvatraBuild
            // that holds this build number.
            Assert.Matches("name=\"PelvatraBuild\"\\s+type=\"int\">" + Product.Build + "<", File.ReadAllText(Entry));
        }

        /// <summary>The host in a domain of its own (a Revit where no other copy is loaded): the tab an add-in's manifest starts.</summary>
        public class Host : MarshalByRefObject
        {
            public string[] Tab(string manifest)
            {
                // Sandbox runs inside the new domain, because the host domain's state is not
                // shared with it.
                StartupTests.Sandbox();
                // Each button becomes "Name|ClassName|ItemText|ToolTip|AssemblyName". The last
                // field is the one the comparison below cuts off.
                return StartupTests.Items(StartupTests.Start(manifest))
                    .Select(b => string.Join("|", b.Name, b.ClassName, b.ItemText, b.ToolTip, b.AssemblyName)).ToArray();
            }

            public static string[] In(string manifest)
            {
                // The new domain reuses the current setup information, so it probes the same base
                // directory. Unloading it in finally drops the loaded add-in, so the second call
                // starts clean.
                AppDomain d = AppDomain.CreateDomain("revit", null, AppDomain.CurrentDomain.SetupInformation);
                // Host derives from MarshalByRefObject, so Tab runs in the new domain through a
                // proxy, and only the string array crosses back.
                try { return ((Host)d.CreateInstanceAndUnwrap(typeof(Host).Assembly.FullName, typeof(Host).FullName)).Tab(manifest); }
                finally { AppDomain.Unload(d); }
            }
        }

        [Fact]
        public void SilentInstall_TheHostStartsTheInstalledManifestWithTheBuildsTab()
        {
            Assert.Equal(0, Run(SetupExe, "/silent /versions=2024"));
            // The built manifest is the copy in the test output folder, compared with the one the
            // installer wrote.
            string[] built = Host.In(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Pelvatra.addin"));
            string[] installed = Host.In(Path.Combine(Addins, "2024", "Pelvatra.addin"));
            Assert.Equal(31, built.Length);
            // The same buttons, labels and tooltips; each command comes from the installed Pelvatra.dll.
            Func<string, string> look = b => b.Substring(0, b.LastIndexOf('|'));
            Assert.Equal(built.Select(look), installed.Select(look));
            Assert.All(installed, b => Assert.EndsWith("|" + Pkg(2024, "Pelvatra.dll"), b));
        }

        [Fact]
        public void VersionsArg_DropsUnknownYears_NoneLeftMeansAll()
        {
            // Neither 2019 nor "abc" survives the filter, so the empty list falls back to every
            // year in Core.Years.
            Assert.Equal(0, Run(SetupExe, "/silent /versions=2019;abc"));
            foreach (int y in Core.Years) Assert.True(File.Exists(Path.Combine(Addins, y.ToString(), "Pelvatra.addin")));
            Assert.False(Directory.Exists(Path.Combine(Addins, "2019")));
        }

        [Fact]
        public void Welcome_KindFollowsTheInstalledBuild()
        {
            // The form's log goes to AppData, which Mono takes from XDG_CONFIG_HOME.
            string old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // This is set in this process because the form is built here and not in a child.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
            try
            {
                // The constructor (bool, List<RevitVersion>, Installed) and the kind field are
                // non-public, so reflection reaches them.
                var ctor = typeof(SetupForm).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null,
                    new[] { typeof(bool), typeof(List<RevitVersion>), typeof(Installed) }, null);
                var kind = typeof(SetupForm).GetField("kind", BindingFlags.NonPublic | BindingFlags.Instance);
                Func<Installed, Kind> of = i => {
                    // The form is disposed as soon as its kind has been read.
                    using (var f = (SetupForm)ctor.Invoke(new object[] { false, new List<RevitVersion>(), i })) return (Kind)kind.GetValue(f);
                };
                Assert.Equal(Kind.Fresh, of(new Installed()));
                // An older build is an Update; the Label set here is not what decides it.
                Assert.Equal(Kind.Update, of(new Installed { Any = true, Build = Product.Build - 20, Label = "V.08" }));
                Assert.Equal(Kind.Same, of(new Installed { Any = true, Build = Product.Build }));
                // A matching Label with Build left at its default still counts as Same.
                Assert.Equal(Kind.Same, of(new Installed { Any = true, Label = Product.Label }));
                Assert.Equal(Kind.Newer, of(new Installed { Any = true, Build = Product.Build + 1 }));
                // Building the form writes install.log under the redirected config folder.
                Assert.True(File.Exists(Path.Combine(AppHome, "install.log")));
            }
            finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old); }
        }

        [Fact]
        public void SilentUninstall_RemovesWhatInstallPut_KeepsOtherAddins()
        {
            Assert.Equal(0, Run(SetupExe, "/silent /versions=2024,2025"));
            // A foreign add-in's folder and manifest are planted after the install, to show that
            // the uninstall leaves them.
            string other = Path.Combine(Addins, "2024", "Other", "Other.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(other));
            File.WriteAllText(other, "");
            File.WriteAllText(Path.Combine(Addins, "2024", "Other.addin"), "");

            // The uninstaller is the copy that the install placed in AppHome. /S runs it silently.
            Assert.Equal(0, Run(Path.Combine(AppHome, "Pelvatra Uninstall.exe"), "/S"));
            Assert.False(File.Exists(Path.Combine(Addins, "2024", "Pelvatra.addin")));
            Assert.False(Directory.Exists(Path.Combine(Addins, "2025", "Pelvatra")));
            Assert.False(File.Exists(Entry));
            Assert.True(File.Exists(other));
            Assert.True(File.Exists(Path.Combine(Addins, "2024", "Other.addin")));
        }

        [Fact]
        public void RenderScreens_WritesOnePngPerScreen()
        {
            string dir = Path.Combine(home, "shots");
            // The whole "render-screens=dir" argument is quoted so a path with spaces reaches the
            // setup as one argument.
            Assert.Equal(0, Run(SetupExe, "\"render-screens=" + dir + "\""));
            foreach (Screen s in Enum.GetValues(typeof(Screen)))
                using (var img = Image.FromFile(Path.Combine(dir, s + ".png"))) Assert.Equal(new Size(840, 540), img.Size);
            // The file count equals the Screen count, so nothing extra is written.
            Assert.Equal(Enum.GetValues(typeof(Screen)).Length, Directory.GetFiles(dir).Length);
        }

        [Fact]
        public void Install_CleansOnlyVersionedAndOldManifestFiles()
        {
            Directory.CreateDirectory(Path.Combine(Addins, "2024", "Pelvatra"));
            // The -v250 and -u260 names are the versioned kind that gets cleaned, while
            // Pelvatra-Extra.dll must survive.
            foreach (string f in new[] { "Pelvatra-v250.dll", "Pelvatra-u260.dll", "Pelvatra-Extra.dll" }) File.WriteAllText(Pkg(2024, f), "");
            File.WriteAllText(Path.Combine(Addins, "2024", "ParametricFacade.addin"), "");

            Assert.Equal(0, Run(SetupExe, "/silent /versions=2024"));
            Assert.False(File.Exists(Pkg(2024, "Pelvatra-v250.dll")));
            Assert.False(File.Exists(Pkg(2024, "Pelvatra-u260.dll")));
            Assert.False(File.Exists(Path.Combine(Addins, "2024", "ParametricFacade.addin")));
            Assert.True(File.Exists(Pkg(2024, "Pelvatra-Extra.dll")));
        }

        [Fact]
        public void RevitRunning_SilentRunsExitTwoAndTouchNothing()
        {
            Assert.Equal(0, Run(SetupExe, "/silent /versions=2024"));
            // Any process named Revit counts.
            string revit = Path.Combine(home, "Revit");
            // A copy of /bin/sleep named Revit produces a process called Revit. The 60-second
            // sleep outlasts the three runs below, and finally kills it.
            File.Copy("/bin/sleep", revit);
            using (var p = Process.Start(revit, "60"))
            {
                try
                {
                    // An install, an uninstall through /u, and the standalone uninstaller all exit
                    // with 2 while Revit runs.
                    Assert.Equal(2, Run(SetupExe, "/silent /versions=2025"));
                    Assert.Equal(2, Run(SetupExe, "/silent /u"));
                    Assert.Equal(2, Run(Path.Combine(AppHome, "Pelvatra Uninstall.exe"), "/S"));
                }
                finally { p.Kill(); }
            }
            // The earlier 2024 install is intact and no 2025 folder was created, so the refused
            // runs changed nothing.
            Assert.True(File.Exists(Path.Combine(Addins, "2024", "Pelvatra.addin")));
            Assert.False(Directory.Exists(Path.Combine(Addins, "2025")));
        }
    }
}
