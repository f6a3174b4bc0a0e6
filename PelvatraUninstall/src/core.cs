/*
 * Finds the supported Revit years on the machine, then installs or removes the add-in's files for
 * the current user. The files go under each year's Add-ins folder and a shared home folder in the
 * roaming profile. Install expands an embedded payload.zip into per-year extraction jobs, writes
 * each file through a temporary ".arcnew" copy, drops the uninstaller and companion exe from
 * resources, and writes the per-user uninstall registry entry last. Uninstall sweeps every year
 * back to 2021, stops the companion process, deletes files and that entry, and removes the home
 * folder only if it is empty. Progress goes out through a callback as a fraction with a year and a
 * phase, while Log appends timestamped lines to install.log in the same home folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PelvatraSetup
{
    /// <summary>One supported Revit line, and where it stands on this PC.</summary>
    internal class RevitVersion
    {
        public int Year;
        public bool Found;
        public string Exe;          // null when the exe could not be located
        public bool Selected = true;
        /// <summary>
        /// Years from 2025 on take the net8 build and earlier years the net48 build. This is the
        /// same split Install uses to pick payload folders.
        /// </summary>
        public string Fw { get { return Year >= 2025 ? "net8" : "net48"; } }
    }

    /// <summary>What an existing install looks like.</summary>
    internal class Installed
    {
        public bool Any;
        public int Build;           // 0 when unknown (registry entry predates versioning)
        public string Label = "";
    }

    internal static class Core
    {
        /// <summary>
        /// Years offers the lines that can be installed. OldYears is wider and is used only to find
        /// and remove existing installs.
        /// </summary>
        public static readonly int[] Years = { 2024, 2025, 2026, 2027 };
        private static readonly int[] OldYears = { 2021, 2022, 2023, 2024, 2025, 2026, 2027 };

        /// <summary>
        /// Every path below derives from the current user's roaming folder, so install, detection
        /// of our files and uninstall act per user.
        /// </summary>
        public static string AppData
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); }
        }
        public static string AddinsRoot
        {
            get { return Path.Combine(AppData, "Autodesk", "Revit", "Addins"); }
        }
        public static string Home
        {
            get { return Path.Combine(AppData, "Pelvatra"); }
        }
        public static string SetupCopy
        {
            get { return Path.Combine(Home, "Pelvatra Setup.exe"); }
        }
        public static string Uninstaller
        {
            get { return Path.Combine(Home, "Pelvatra Uninstall.exe"); }
        }
        public static string LinkExe
        {
            get { return Path.Combine(Home, "EvvaRio.exe"); }
        }
        public const string Video = "How to Install Pelvatra.mp4";
        public const string Guide = "Installation-Guide.html";

        /// <summary>How long background work reports its progress.</summary>
        public delegate void Progress(double fraction, int year, string phase);

        /// <summary>Where Revit is installed, taken from what exists for it: the uninstall entry Revit writes for itself, then Autodesk's own default folder, then the year's Add-ins folder.</summary>
        public static List<RevitVersion> Detect()
        {
            var list = new List<RevitVersion>();

            // located from the uninstall entry Revit registers for itself
            var uninstallExes = new Dictionary<int, string>();
            // A registry failure is only logged. Detection then falls back to the folder checks
            // for every year.
            try { FromUninstallKeys(uninstallExes); }
            catch (Exception ex) { Log.Write("detect (registry): " + ex.Message); }

            // folder Autodesk installs to when the user keeps the default folder
            string program = Environment.GetEnvironmentVariable("ProgramW6432");
            if (string.IsNullOrEmpty(program))
                program = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

            foreach (int year in Years)
            {
                var v = new RevitVersion { Year = year };
                string exe;
                // The registry result wins over the default folder. When it is present, the
                // default-folder check is skipped even if the registry held no exe.
                if (uninstallExes.TryGetValue(year, out exe))
                {
                    // a registered entry counts as found, even when its Revit.exe could not be located
                    v.Exe = exe;
                    v.Found = true;
                }
                else
                {
                    try
                    {
                        string p = Path.Combine(program, "Autodesk", "Revit " + year, "Revit.exe");
                        if (File.Exists(p)) { v.Exe = p; v.Found = true; }
                    }
                    catch { }
                }
                // the Add-ins folder existing means Revit touched this year before
                if (!v.Found)
                {
                    // This only sets Found, so a year can come back Found with Exe still null.
                    try { v.Found = Directory.Exists(Path.Combine(AddinsRoot, year.ToString())); }
                    catch { }
                }
                list.Add(v);
            }
            return list;
        }

        // Uninstall entries Revit itself registered. When InstallLocation is
        // missing or holds no Revit.exe, the year is still treated as "found"
        // but with no known location.
        private static void FromUninstallKeys(Dictionary<int, string> exes)
        {
            // Matches names like "Autodesk Revit 2025" or "Revit 2024.2.1", with group 2 as the
            // year. "Revit LT 2025" fails because the year must follow "Revit" directly.
            var re = new Regex(@"^(Autodesk\s+)?Revit\s+(20\d\d)(\.\d+)*$", RegexOptions.IgnoreCase);
            // Both registry views are scanned, because entries can sit in either the 64-bit or the
            // 32-bit uninstall key.
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                RegistryKey baseKey = null;
                try { baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view); }
                catch { continue; }
                using (baseKey)
                using (var uninst = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    if (uninst == null) continue;
                    foreach (string sub in uninst.GetSubKeyNames())
                    {
                        // A subkey that cannot be read or parsed is skipped alone; the scan goes
                        // on.
                        try
                        {
                            using (var k = uninst.OpenSubKey(sub))
                            {
                                string name = k == null ? null : k.GetValue("DisplayName") as string;
                                if (string.IsNullOrEmpty(name)) continue;
                                Match mm = re.Match(name.Trim());
                                if (!mm.Success) continue;
                                int year = int.Parse(mm.Groups[2].Value);
                                string loc = k.GetValue("InstallLocation") as string;
                                string exe = string.IsNullOrEmpty(loc)
                                    ? null
                                    : Path.Combine(loc.Trim().Trim('"'), "Revit.exe");
                                // A located exe overwrites whatever is stored for that year, while
                                // null only fills an empty slot. The result is the same whichever
                                // view or entry comes first: an entry with a real Revit.exe is
                                // never replaced by one without.
                                if (exe != null && File.Exists(exe)) exes[year] = exe;
                                else if (!exes.ContainsKey(year)) exes[year] = null;
                            }
                        }
                        catch { }
                    }
                }
            }
        }

        public static Installed ReadInstalled()
        {
            var inst = new Installed();
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Pelvatra"))
                {
                    if (k != null)
                    {
                        inst.Any = true;
                        inst.Label = k.GetValue("DisplayVersion") as string ?? "";
                        // Build is taken only when the value is stored as a DWORD, which arrives
                        // as int. Otherwise it stays 0.
                        object b = k.GetValue("PelvatraBuild");
                        if (b is int) inst.Build = (int)b;
                    }
                }
            }
            catch { }
            // no entry but Revit holds our add-in: an install the entry was lost from
            if (!inst.Any)
            {
                try
                {
                    // An install found this way has Any true but Build 0 and an empty Label.
                    foreach (int y in OldYears)
                        if (File.Exists(Path.Combine(AddinsRoot, y.ToString(), "Pelvatra.addin"))) { inst.Any = true; break; }
                }
                catch { }
            }
            return inst;
        }

        public static bool RevitRunning()
        {
            // If the process list cannot be read, the answer is false, so callers go ahead as if
            // Revit were closed.
            try { return Process.GetProcessesByName("Revit").Length > 0; }
            catch { return false; }
        }

        private static void StopLink()
        {
            try
            {
                // Each matching process is killed, then waited on for up to three seconds so its
                // exe is released. A process that resists is ignored, and the later file swap then
                // fails and is logged by the caller.
                foreach (Process p in Process.GetProcessesByName("EvvaRio"))
                {
                    using (p)
                    {
                        try { p.Kill(); p.WaitForExit(3000); }
                        catch { }
                    }
                }
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // Install
        // ------------------------------------------------------------------

        private class Job
        {
            public ZipArchiveEntry Entry;
            public string Dest;
            public int Year;
        }

        public static void Install(IList<int> years, Progress progress)
        {
            Log.Write("install " + Product.Label + " (build " + Product.Build + ") for Revit " + string.Join(", ", years));

            // Home must exist before anything is written under it.
            Directory.CreateDirectory(Home);
            using (Stream ps = Res("payload.zip"))
            using (var payload = new ZipArchive(ps, ZipArchiveMode.Read))
            {
                var jobs = new List<Job>();
                // Jobs are added year by year, so each year's jobs are contiguous. The year-change
                // check below depends on that to clean each year just before its files.
                foreach (int y in years)
                {
                    string addinDir = Path.Combine(AddinsRoot, y.ToString());
                    string pkgDir = Path.Combine(addinDir, "Pelvatra");
                    string fw = (y >= 2025 ? "net8" : "net48") + "/";
                    foreach (ZipArchiveEntry e in payload.Entries)
                    {
                        string n = e.FullName.Replace('\\', '/');
                        // Names ending in "/" are directory entries with no content to extract.
                        if (n.EndsWith("/")) continue;
                        string dest = null;
                        // Framework files, Fonts and cloud.json go into the year's Pelvatra folder,
                        // with the manifest beside it. Entries for the other framework are
                        // skipped. Example: "net8/Pelvatra.dll" for 2025 lands in
                        // Addins\2025\Pelvatra\Pelvatra.dll.
                        if (n.StartsWith(fw)) dest = Path.Combine(pkgDir, n.Substring(fw.Length));
                        else if (n.StartsWith("Fonts/")) dest = Path.Combine(pkgDir, "Fonts", n.Substring("Fonts/".Length));
                        else if (n == "cloud.json") dest = Path.Combine(pkgDir, "cloud.json");
                        else if (n == "Pelvatra.addin") dest = Path.Combine(addinDir, "Pelvatra.addin");
                        if (dest != null) jobs.Add(new Job { Entry = e, Dest = dest, Year = y });
                    }
                }

                // the guide and its video are shared, one copy no matter how many Revit versions
                foreach (ZipArchiveEntry e in payload.Entries)
                {
                    // Guide and video are compared against the raw entry name, so only root-level
                    // entries with exactly these names match. Learn entries are compared after
                    // backslashes become slashes.
                    if (e.FullName == Guide || e.FullName == Video)
                        jobs.Add(new Job { Entry = e, Dest = Path.Combine(Home, e.FullName), Year = 0 });
                    string n = e.FullName.Replace('\\', '/');
                    if (n.StartsWith("Learn/") && !n.EndsWith("/"))
                        jobs.Add(new Job { Entry = e, Dest = Path.Combine(Home, n.Replace('/', Path.DirectorySeparatorChar)), Year = 0 });
                }

                // total starts at 1, so the fraction never divides by zero and stays below 1 until
                // the final "done" report. Each entry counts at least 1, so empty files still move
                // progress. Example: entries of 0 and 999 bytes give total 1 + 1 + 999 = 1001.
                long total = 1, done = 0;
                foreach (Job j in jobs) total += Math.Max(1, j.Entry.Length);

                int lastYear = -1;
                foreach (Job j in jobs)
                {
                    // CleanOld runs when a year's first job comes up, right before that year's
                    // files are written. Year 0 jobs are the shared files and report phase "guide"
                    // instead.
                    if (j.Year != lastYear)
                    {
                        lastYear = j.Year;
                        if (j.Year > 0)
                        {
                            CleanOld(j.Year);
                            progress(done / (double)total, j.Year, "files");
                        }
                        else progress(done / (double)total, 0, "guide");
                    }
                    Extract(j.Entry, j.Dest);
                    done += Math.Max(1, j.Entry.Length);
                    progress(done / (double)total, j.Year, "files");
                }
            }

            // the gallery: one copy for every Revit version
            try
            {
                // A Learn folder beside the running exe is copied into Home, keeping its
                // subfolders and overwriting existing files. Any failure here is logged and the
                // install continues.
                string src = Path.Combine(Path.GetDirectoryName(Self) ?? "", "Learn");
                if (File.Exists(Path.Combine(src, "index.html")))
                {
                    progress(0.97, 0, "learn");
                    string dest = Path.Combine(Home, "Learn");
                    foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
                    {
                        string rel = f.Substring(src.Length).TrimStart('\\', '/');
                        string to = Path.Combine(dest, rel);
                        Directory.CreateDirectory(Path.GetDirectoryName(to));
                        File.Copy(f, to, true);
                    }
                    Log.Write("Learn gallery copied from " + src);
                }
                else Log.Write("Learn gallery not next to the setup: Pelvatra opens it online");
            }
            catch (Exception ex) { Log.Write("Learn: " + ex.Message); }

            // the same program, for next time: Apps > Installed apps
            try
            {
                // Writing the copy under ".arcnew" and then swapping means a failed write leaves
                // any current uninstaller in place.
                using (Stream s = Res("uninstall.exe"))
                using (var f = new FileStream(Uninstaller + ".arcnew", FileMode.Create, FileAccess.Write, FileShare.None))
                    s.CopyTo(f);
                Replace(Uninstaller + ".arcnew", Uninstaller);
            }
            catch (Exception ex) { Log.Write("uninstaller: " + ex.Message); }

            // the companion program, stopped first so its file can be swapped
            try
            {
                // The companion is stopped first so its exe can be deleted and replaced.
                StopLink();
                using (Stream s = Res("link.exe"))
                using (var f = new FileStream(LinkExe + ".arcnew", FileMode.Create, FileAccess.Write, FileShare.None))
                    s.CopyTo(f);
                Replace(LinkExe + ".arcnew", LinkExe);
            }
            catch (Exception ex) { Log.Write("EvvaRio: " + ex.Message); }

            // files earlier builds left in Home; leave none behind
            TryDelete(SetupCopy);
            TryDelete(Path.Combine(Home, "Uninstall Pelvatra.exe"));
            TryDelete(Path.Combine(Home, "pelvatra.ico"));

            // The entry is written only after the payload is extracted. An exception from the zip
            // stage, such as a missing resource, propagates to the caller with no entry written.
            WriteUninstallEntry(years);
            progress(1, 0, "done");
            Log.Write("install finished");
        }

        // Remove the previous Pelvatra's files, never Revit's: the dll list matches
        // exactly what Pelvatra ships, so other plugins in the same folders survive.
        private static void CleanOld(int year)
        {
            string addinDir = Path.Combine(AddinsRoot, year.ToString());
            string pkgDir = Path.Combine(addinDir, "Pelvatra");

            // The ParametricFacade manifest and folder in this year's folder are removed too.
            // Failures are ignored.
            TryDelete(Path.Combine(addinDir, "ParametricFacade.addin"));
            try
            {
                string oldPkg = Path.Combine(addinDir, "ParametricFacade");
                if (Directory.Exists(oldPkg)) Directory.Delete(oldPkg, true);
            }
            catch { }

            try
            {
                if (Directory.Exists(pkgDir))
                    foreach (string f in Directory.GetFiles(pkgDir, "Pelvatra-*.dll"))
                    {
                        string name = Path.GetFileName(f);
                        // Only names starting "Pelvatra-v" or "Pelvatra-u" go. Any other
                        // Pelvatra-*.dll stays until extraction overwrites it.
                        if (name.StartsWith("Pelvatra-v") || name.StartsWith("Pelvatra-u"))
                            TryDelete(f);
                    }
            }
            catch { }
        }

        private static void Extract(ZipArchiveEntry e, string dest)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            // The entry is written in full to a sibling temp file before the existing file is
            // touched.
            string tmp = dest + ".arcnew";
            using (Stream src = e.Open())
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                src.CopyTo(fs);
            Replace(tmp, dest);
        }

        // write-then-swap: the new file is complete before the old one goes
        private static void Replace(string tmp, string dest)
        {
            // File.Move throws when the destination exists, so the old file is deleted first.
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(tmp, dest);
        }

        private static void WriteUninstallEntry(IList<int> years)
        {
            // This sums kilobytes, not bytes, because each year's folder size is divided by 1024
            // and truncated. Example: 1,500,000 bytes gives 1464.
            long bytes = 0;
            try
            {
                foreach (int y in years)
                    bytes += DirSize(Path.Combine(AddinsRoot, y.ToString(), "Pelvatra")) / 1024;
            }
            catch { }

            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Pelvatra"))
            {
                // Quote strips any quote marks from the path and then wraps it in one pair, so
                // spaces in the path survive.
                string cmd = Quote(Uninstaller);
                k.SetValue("DisplayName", "Pelvatra for Revit");
                k.SetValue("DisplayVersion", Product.Label);
                k.SetValue("Publisher", "Pelvatra");
                k.SetValue("DisplayIcon", Uninstaller + ",0");
                k.SetValue("InstallLocation", Home);
                k.SetValue("UninstallString", cmd);
                // The quiet command appends /S, which the uninstaller's argument parsing treats as
                // silent.
                k.SetValue("QuietUninstallString", cmd + " /S");
                k.SetValue("URLInfoAbout", "https://product-home.example/");
                k.SetValue("HelpLink", "https://product-home.example/");
                k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                // EstimatedSize is in kilobytes, clamped to at least 1 and to the DWORD range.
                k.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, Math.Max(bytes, 1)), RegistryValueKind.DWord);
                // These two flags leave the entry with only an uninstall action.
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                k.SetValue("PelvatraBuild", Product.Build, RegistryValueKind.DWord);
                // Stored as a comma list such as "2024,2025". Uninstall does not read it.
                k.SetValue("PelvatraRevit", string.Join(",", years));
            }
        }

        // ------------------------------------------------------------------
        // Uninstall - leaves the user's sign-in and everything else
        // ------------------------------------------------------------------

        public static void Uninstall(Progress progress)
        {
            Log.Write("uninstall");
            int step = 0;
            // Every line back to 2021 is swept, not only those recorded in PelvatraRevit.
            foreach (int y in OldYears)
            {
                string addinDir = Path.Combine(AddinsRoot, y.ToString());
                // There are seven years plus one step, so reports run 0/8 up to 6/8, and the final
                // "done" report supplies 1.
                progress(step++ / (double)(OldYears.Length + 1), y, "remove");

                string manifest = Path.Combine(addinDir, "Pelvatra.addin");
                // These deletes are not guarded. A locked manifest or package folder throws out of
                // Uninstall, and the remaining steps, including the registry removal, do not run;
                // the caller reports the exception.
                if (File.Exists(manifest)) File.Delete(manifest);

                string pkg = Path.Combine(addinDir, "Pelvatra");
                if (Directory.Exists(pkg)) Directory.Delete(pkg, true);
            }

            // The companion is stopped before its exe is deleted, since a running exe cannot be
            // removed.
            StopLink();
            TryDelete(LinkExe);

            foreach (string f in new[] { Guide, Video, "pelvatra.ico", "Uninstall Pelvatra.exe" })
                TryDelete(Path.Combine(Home, f));
            try
            {
                string learn = Path.Combine(Home, "Learn");
                if (Directory.Exists(learn)) Directory.Delete(learn, true);
            }
            catch (Exception ex) { Log.Write("remove Learn: " + ex.Message); }

            // the setup and uninstaller are the product itself, not user data,
            // so they go too - except whichever of the two is running.
            // The log is left for whoever reads it.
            if (!SamePath(Self, SetupCopy)) TryDelete(SetupCopy);
            if (!SamePath(Self, Uninstaller)) TryDelete(Uninstaller);

            // Passing false means a missing key does not throw.
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Pelvatra", false); }
            catch (Exception ex) { Log.Write("registry: " + ex.Message); }

            // remove Home if nothing is left in it
            try
            {
                // A non-recursive delete, taken only when Home holds no files or folders at all.
                if (Directory.Exists(Home) && Directory.GetFileSystemEntries(Home).Length == 0)
                    Directory.Delete(Home);
            }
            catch { }

            progress(1, 0, "done");
            Log.Write("uninstall finished");
        }

        // ------------------------------------------------------------------

        public static Stream Res(string name)
        {
            // Resource names carry the "Pelvatra.Setup." prefix, so "payload.zip" is looked up as
            // "Pelvatra.Setup.payload.zip".
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pelvatra.Setup." + name);
            // A null stream means the resource is absent. The exception's text is meant to be
            // shown to the user.
            if (s == null)
                throw new FileNotFoundException("Setup is incomplete (" + name + " is missing). Please download it again from product-home.example.");
            return s;
        }

        public static bool HasRes(string name)
        {
            // Checks for the resource without opening its stream.
            return Assembly.GetExecutingAssembly().GetManifestResourceInfo("Pelvatra.Setup." + name) != null;
        }

        public static bool PayloadHas(string name)
        {
            try
            {
                // The whole archive is opened on every call. Any failure, including a missing
                // payload, gives false.
                using (Stream ps = Res("payload.zip"))
                using (var z = new ZipArchive(ps, ZipArchiveMode.Read))
                    return z.GetEntry(name) != null;
            }
            catch { return false; }
        }

        private static long DirSize(string d)
        {
            long t = 0;
            // A missing folder counts as 0. A file that cannot be measured is skipped, not
            // counted.
            if (!Directory.Exists(d)) return 0;
            foreach (string f in Directory.GetFiles(d, "*", SearchOption.AllDirectories))
                try { t += new FileInfo(f).Length; } catch { }
            return t;
        }

        private static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }

        private static bool SamePath(string a, string b)
        {
            try
            {
                // Both paths are made absolute, stripped of trailing separators and compared
                // without regard to case. An invalid path gives false, so the caller goes ahead
                // with the delete.
                return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'),
                                     Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static string Quote(string a) { return "\"" + a.Replace("\"", "") + "\""; }

        public static string Self
        {
            // The running assembly's own path, used to find the Learn folder beside it and to
            // spare itself on uninstall.
            get { return Assembly.GetExecutingAssembly().Location; }
        }

        /// <summary>Opens a file or address with whatever Windows uses for it.</summary>
        public static void Open(string target)
        {
            // Shell execution hands the target to its registered handler, so a file opens in its
            // default program and an address in the browser. A failure is only logged.
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
            catch (Exception ex) { Log.Write("open " + target + ": " + ex.Message); }
        }

        public static void StartRevit(string exe)
        {
            try
            {
                // The working directory is set to Revit's own folder rather than inherited from
                // this process.
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(exe) });
            }
            catch (Exception ex) { Log.Write("start Revit: " + ex.Message); }
        }

        public static string Friendly(Exception ex)
        {
            // File-in-use and access errors get one fixed instruction. Anything else shows its own
            // message.
            if (ex is UnauthorizedAccessException || ex is IOException)
                return "A file Pelvatra needs is in use or blocked. Close Revit, then select Try again. If it happens again, restart Windows and run setup once more.";
            return ex.Message;
        }
    }

    /// <summary>
    /// Appends to install.log in Home; the file starts over once it passes 256 KB.
    /// </summary>
    internal static class Log
    {
        public static string FilePath
        {
            get { return Path.Combine(Core.Home, "install.log"); }
        }

        /// <summary>
        /// Serializes writes, so lines from background work and the UI thread never interleave.
        /// </summary>
        private static readonly object gate = new object();

        public static void Write(string s)
        {
            lock (gate)
            {
                try
                {
                    // Home is created on each write, so logging works even before Install creates
                    // it and after Uninstall removes it.
                    Directory.CreateDirectory(Core.Home);
                    var f = new FileInfo(FilePath);
                    // Past 256 KB the file is deleted, so it restarts holding only this line.
                    if (f.Exists && f.Length > 256 * 1024) f.Delete();
                    File.AppendAllText(FilePath,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s + Environment.NewLine);
                }
                catch { /* logging must never break the install */ }
            }
        }
    }
}
