using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Updates Pelvatra without shutting Revit down.
    ///
    /// A newer build, signed by the server, is downloaded next to the loaded
    /// DLL under a unique versioned name. On the Update click the .addin
    /// manifest that loads the running DLL is pointed at the new file, so
    /// Revit uses it from its next start. The running DLL is locked while
    /// Revit runs and is left as it is; other versioned files are removed.
    /// </summary>
    public static class SelfUpdate
    {
        /// <summary>
        /// Volatile so a read on another thread sees the latest build set by Prepared or Finish.
        /// </summary>
        public static volatile int StagedBuild;

        public sealed class Ready
        {
            public int Build;
            public string File;     // the installed, verified new DLL
            public string Manifest; // the .addin manifest that loads Here
            public string Here;     // the DLL actually loaded
        }

        /// <summary>Framework folder name of this build - sent in the update request.</summary>
        public const string Framework = "net8";

        // The value of an .addin manifest's Assembly tag.
        static readonly Regex AssemblyTag = new Regex(@"(<Assembly>\s*)([^<]+?)(\s*</Assembly>)",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Build number of an already installed versioned copy that a
        /// manifest points at, if newer than the current one, or 0.
        /// </summary>
        public static int Prepared(int currentBuild)
        {
            try
            {
                string executing = System.Reflection.Assembly.GetExecutingAssembly().Location;
                if (string.IsNullOrEmpty(executing)) return 0;
                string here = Path.GetDirectoryName(executing);
                // Manifests are looked for in the parent of the DLL's folder.
                int b = AlreadySet(Path.GetDirectoryName(here), here);
                if (b > currentBuild) { StagedBuild = b; return b; }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Downloads and verifies a newer build. Returns null when there is
        /// nothing to do - already current, no cloud, no manifest - or when
        /// the download fails.
        /// </summary>
        public static Ready Prepare(int currentBuild)
        {
            try
            {
                PelvatraCloud.Load();
                if (!PelvatraCloud.Configured) return null;
                string origin = PelvatraCloud.Endpoint.TrimEnd('/');

                string executing = Assembly.GetExecutingAssembly().Location;
                if (string.IsNullOrEmpty(executing) || !File.Exists(executing))
                {
                    Log.Write("self-update: no plug-in file");
                    return null;
                }
                string here = Path.GetDirectoryName(executing);
                // A manifest must name this exact file; without one nothing is downloaded.
                string manifest = FindManifest(
                    Path.GetDirectoryName(here), executing);
                if (manifest == null)
                {
                    Log.Write("self-update: no .addin manifest loads "
                              + Path.GetFileName(executing) + " - left as it is");
                    return null;
                }

                // Three attempts: one failed try proves nothing.
                Dictionary<string, object> r = null;
                // Up to three requests, waiting 4 s then 8 s. An answer the server marks as not ok
                // counts as none.
                for (int attempt = 0; attempt < 3 && r == null; attempt++)
                {
                    if (attempt > 0) Thread.Sleep(attempt * 4000);
                    int st;
                    r = MiniJson.Parse(CloudHttp.Send("GET", origin + "/v1/update?fw="
                        + Framework + "&b=" + currentBuild, null, 15000, out st))
                        as Dictionary<string, object>;
                    if (r != null && !PelvatraCloud.Ok(r)) r = null;
                }
                if (r == null)
                {
                    Log.Write("self-update: no answer from the server "
                              + "(will try at the next Revit start)");
                    return null;
                }

                // A missing build reads as 0, which is never newer, so nothing is done.
                int build = (int)MiniJson.Num(r, "build", 0);
                if (build <= currentBuild) return null;

                string sha = MiniJson.Str(r, "sha", "").ToLowerInvariant();
                long size = (long)MiniJson.Num(r, "size", 0);
                string sig = MiniJson.Str(r, "sig", "");
                // The hash must be 64 hex characters (SHA-256) and the size between 10,000 bytes
                // and 64 MiB.
                if (sha.Length != 64 || size < 10000 || size > 64L * 1024 * 1024)
                {
                    Log.Write("self-update: build " + build + ": incomplete answer");
                    return null;
                }
                // Only the server's signature makes the binary acceptable
                // as an Pelvatra update.
                if (!Ticket.ServerSigned("pelvatra-update|" + Framework + "|"
                        + build + "|" + sha, sig))
                {
                    Log.Write("self-update: build " + build
                              + ": REFUSED - not signed by the Pelvatra server");
                    return null;
                }

                string path = Path.Combine(here, "Pelvatra-u" + build + ".dll");
                // A copy already on disk with the right hash is reused without downloading.
                if (File.Exists(path) && Sha(File.ReadAllBytes(path)) == sha)
                    return new Ready { Build = build, File = path, Manifest = manifest, Here = executing };

                string lastErr = "";
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    // Waits 5 s then 10 s between downloads.
                    if (attempt > 0) Thread.Sleep(attempt * 5000);
                    try
                    {
                        byte[] bytes = CloudHttp.GetBytes(origin + "/v1/update/file?fw="
                            + Framework + "&sha=" + sha, 300000);
                        // Both the declared size and the hash must match; a mismatch counts as a
                        // failed attempt and is retried.
                        if (bytes == null || bytes.Length != size || Sha(bytes) != sha)
                        {
                            lastErr = "the file does not match its signature";
                            continue;
                        }
                        // A file without the PE "MZ" header is refused at once, without retrying.
                        if (bytes.Length < 2 || bytes[0] != 0x4D || bytes[1] != 0x5A)
                        {
                            Log.Write("self-update: build " + build + ": REFUSED - not a .dll");
                            return null;
                        }

                        // Part -> verify -> Move, so a half-written file can
                        // never reach a manifest or a later load.
                        string part = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8)
                                      + ".part";
                        File.WriteAllBytes(part, bytes);
                        try
                        {
                            string wantedName = Assembly.GetExecutingAssembly().GetName().Name;
                            // GetAssemblyName reads the name from the file's metadata. A file that
                            // is not an assembly throws here, which deletes the part file and
                            // counts as a failed attempt.
                            string actualName = AssemblyName.GetAssemblyName(part).Name;
                            if (!string.Equals(wantedName, actualName, StringComparison.OrdinalIgnoreCase))
                            {
                                File.Delete(part);
                                Log.Write("self-update: build " + build
                                          + ": REFUSED - assembly " + actualName);
                                return null;
                            }
                            // File.Move does not overwrite, so an existing copy with the wrong
                            // hash is removed first.
                            if (File.Exists(path)) File.Delete(path);
                            File.Move(part, path);
                        }
                        catch
                        {
                            try { File.Delete(part); } catch { }
                            // Rethrown so the attempt loop records the message and retries.
                            throw;
                        }

                        Log.Write("self-update: build " + build
                                   + " downloaded and verified - waiting for the person's click");
                        return new Ready { Build = build, File = path, Manifest = manifest, Here = executing };
                    }
                    catch (Exception ex)
                    {
                        lastErr = ex.Message;
                    }
                }
                Log.Write("self-update: build " + build + " could not be downloaded ("
                          + lastErr + ") - will try at the next Revit start");
                return null;
            }
            catch (Exception e)
            {
                try { Log.Write("self-update: " + e.Message); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Points the manifest at the prepared DLL and removes other
        /// versioned files that are not in use. Three attempts because
        /// antivirus often peeks for a moment.
        /// </summary>
        public static bool Finish(Ready r, out string why)
        {
            why = "";
            // Waits 0.7 s then 1.4 s between attempts; why keeps the last reason.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    if (attempt > 0) Thread.Sleep(700 * attempt);
                    if (r == null || !File.Exists(r.File)) { why = "the prepared file is missing"; return false; }

                    // Repoint writes nothing if no tag names the running DLL, and the check below
                    // then reports that the manifest did not change.
                    Repoint(r.Manifest, r.Here, r.File);

                    // Verified on disk, not assumed: the next loader decides.
                    if (FindManifest(Path.GetDirectoryName(Path.GetDirectoryName(r.File)), r.File) == null)
                    { why = "the manifest did not change"; continue; }

                    // Set only after the manifest is confirmed on disk.
                    StagedBuild = r.Build;
                    Cleanup(Path.GetDirectoryName(r.File), r.Here, r.File);
                    Log.Write("self-update: build " + r.Build
                              + " is set - Revit uses it from its next start ("
                              + Path.GetFileName(r.Manifest) + ")");
                    return true;
                }
                catch (Exception e) { why = e.Message; }
            }
            try { Log.Write("self-update: could not set build " + (r == null ? 0 : r.Build) + ": " + why); }
            catch { }
            return false;
        }

        /// <summary>Does an Assembly tag name this file? Relative tags resolve against the manifest's folder.</summary>
        static bool Same(string manifest, string value, string full)
        {
            try
            {
                // Both separators are accepted and a relative path resolves against the manifest's
                // folder. The comparison ignores case, and any path error means no match.
                string t = value.Trim().Replace('\\', Path.DirectorySeparatorChar)
                                 .Replace('/', Path.DirectorySeparatorChar);
                string abs = Path.IsPathRooted(t)
                    ? Path.GetFullPath(t)
                    : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(manifest), t));
                return string.Equals(abs, full, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>First .addin in this folder that points at this exact file.</summary>
        static string FindManifest(string addinsDir, string here)
        {
            if (string.IsNullOrEmpty(addinsDir) || !Directory.Exists(addinsDir)) return null;
            string full = Path.GetFullPath(here);
            foreach (string f in Directory.GetFiles(addinsDir, "*.addin"))
            {
                try
                {
                    string t = File.ReadAllText(f);
                    foreach (Match m in AssemblyTag.Matches(t))
                        if (Same(f, m.Groups[2].Value, full)) return f;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Highest build number among the versioned files in this folder
        /// that a manifest still points at - or 0.
        /// </summary>
        static int AlreadySet(string addinsDir, string dir)
        {
            int built = 0;
            try
            {
                foreach (string f in Directory.GetFiles(dir, "Pelvatra-u*.dll"))
                {
                    int b;
                    // The part after the prefix must be a whole number, so "Pelvatra-u120" gives
                    // 120; any other name is skipped.
                    if (!int.TryParse(Path.GetFileNameWithoutExtension(f)
                        .Substring("Pelvatra-u".Length), out b)) continue;
                    // Only a higher build that some manifest still names replaces the current
                    // best.
                    if (b <= built || FindManifest(addinsDir, f) == null) continue;
                    built = b;
                }
                return built;
            }
            catch { return built; }
        }

        /// <summary>
        /// Rewrite only the Assembly tag value that names the loaded DLL. A
        /// relative value keeps its folder part; the byte order mark is kept.
        /// </summary>
        static void Repoint(string manifest, string here, string target)
        {
            byte[] raw = File.ReadAllBytes(manifest);
            // A UTF-8 byte order mark is detected here and written back the same way.
            bool bom = raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF;
            string text = File.ReadAllText(manifest);
            string full = Path.GetFullPath(here);
            bool changed = false;

            string updated = AssemblyTag.Replace(text, delegate(Match m)
            {
                string v = m.Groups[2].Value.Trim();
                if (!Same(manifest, v, full)) return m.Value;
                changed = true;
                string nv;
                // A rooted value becomes the full new path. A relative one keeps its folder part
                // and swaps the file name, so "bin\Pelvatra.dll" becomes "bin\Pelvatra-u120.dll".
                if (Path.IsPathRooted(v)) nv = target;
                else
                {
                    int k = Math.Max(v.LastIndexOf('\\'), v.LastIndexOf('/'));
                    nv = (k >= 0 ? v.Substring(0, k + 1) : "") + Path.GetFileName(target);
                }
                // Groups 1 and 3 keep the tags and their surrounding whitespace as they were.
                return m.Groups[1].Value + nv + m.Groups[3].Value;
            });
            // A manifest with no matching tag is not rewritten.
            if (!changed) return;

            // The manifest is overwritten only from a fully written temporary copy.
            string tmp = manifest + ".tmp";
            File.WriteAllText(tmp, updated, new UTF8Encoding(bom));
            File.Copy(tmp, manifest, true);
            File.Delete(tmp);
        }

        /// <summary>
        /// Removes every versioned file in the folder except the loaded DLL
        /// and the new one; a file that is locked is kept.
        /// </summary>
        static void Cleanup(string dir, string here, string target)
        {
            try
            {
                // The trailing asterisk also matches leftover .part files. A locked file fails to
                // delete and stays.
                foreach (string f in Directory.GetFiles(dir, "Pelvatra-u*.dll*"))
                {
                    if (string.Equals(f, here, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(f, target, StringComparison.OrdinalIgnoreCase))
                        continue;
                    try { File.Delete(f); } catch { }
                }
            }
            catch { }
        }

        static string Sha(byte[] b)
        {
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(b);
                var sb = new StringBuilder(64);
                // Lower-case hex, 64 characters, to match the lower-cased hash from the server.
                foreach (byte x in h) sb.Append(x.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
