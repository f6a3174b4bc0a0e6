/*
 * Brings the game folder into line with a remote checksum list, either by installing one full
 * archive or by fetching only missing or changed files. Run and Reparer pick the path: a first
 * install with no version file or an empty game folder downloads a single zip over parallel HTTP
 * range requests, rebuilds it from its part files and extracts it. Otherwise the checksum list
 * yields the files to fetch, which come from cached pack archives named in a JSON manifest or,
 * failing that, as separate files on up to 24 parallel workers. Size, SizeAlreadyDownloaded and
 * FilesDownloaded carry the progress of whichever stage runs, and the events pass string lists to
 * the UI. The version file is written only after a stage reports success.
 */
using GarlaRia.Controls;
using GarlaRia.Models;
using Scripting;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace GarlaRia.Services
{
    /// <summary>
    /// The public Size, SizeAlreadyDownloaded and FilesDownloaded values are reset or overwritten
    /// by each download stage, so they describe only the stage that ran last.
    /// </summary>
    public class DownloaderService : LauncherService
    {
        /// <summary>
        /// JSON shape of the pack manifest, read by DataContractJsonSerializer in LoadPackManifest;
        /// the pack path uses only Files and Packs.
        /// </summary>
        [DataContract]
        private sealed class PackManifest
        {
            [DataMember]
            public long Version { get; set; }

            [DataMember]
            public string CreatedUtc { get; set; }

            [DataMember]
            public long MaxPackSize { get; set; }

            [DataMember]
            public int TotalFiles { get; set; }

            [DataMember]
            public int TotalPacks { get; set; }

            [DataMember]
            public long TotalSize { get; set; }

            [DataMember]
            public List<PackManifestPack> Packs { get; set; }

            [DataMember]
            public List<PackManifestFile> Files { get; set; }
        }

        /// <summary>
        /// One pack archive: its file name on the pack host, its expected byte size and an optional
        /// SHA-256 hex digest used to accept a cached copy.
        /// </summary>
        [DataContract]
        private sealed class PackManifestPack
        {
            [DataMember]
            public string Name { get; set; }

            [DataMember]
            public long Size { get; set; }

            /// <summary>
            /// Compared case-insensitively with the lowercase hex digest of the cached pack; a
            /// blank value makes VerifySha256IfNeeded accept the file without hashing.
            /// </summary>
            [DataMember]
            public string Sha256 { get; set; }

            [DataMember]
            public List<string> Files { get; set; }
        }

        /// <summary>
        /// Maps one game file, by its relative path, to the pack that holds it; Size, when
        /// positive, is checked against the extracted file.
        /// </summary>
        [DataContract]
        private sealed class PackManifestFile
        {
            [DataMember]
            public string Path { get; set; }

            [DataMember]
            public long Size { get; set; }

            [DataMember]
            public string Sha256 { get; set; }

            [DataMember]
            public string Pack { get; set; }
        }

        /// <summary>
        /// Raised with a List&lt;string&gt; as sender holding, in order, total bytes, whole
        /// percent, speed in KB/s and bytes done; from the timer handler the sender is passed
        /// through unchanged.
        /// </summary>
        public event EventHandler DownloadSpeedChanged;
        public event DownloadProgressChangedEventHandler DownloadProgressChanged;
        public event EventHandler DownloadStarting;
        public event EventHandler DownloadCompleted;
        /// <summary>
        /// Raised with a two-item List&lt;string&gt; as sender: a stage title and a progress text
        /// such as "3/10 - 30 %".
        /// </summary>
        public event EventHandler CheckFileChanged;

        public DownloaderConfiguration Configuration { get; private set; }

        /// <summary>
        /// Number of files already in place or finished; the checksum scan seeds it, and the pack
        /// path resets it and adds each pack's file count after extraction.
        /// </summary>
        public int FilesDownloaded { get; private set; }

        /// <summary>
        /// Guards the three small-file progress fields below, which parallel workers update
        /// concurrently.
        /// </summary>
        private readonly object _smallDownloadLock = new object();
        /// <summary>
        /// Bytes received so far by each file still downloading, keyed by its local path without
        /// regard to case; an entry is removed when its file completes.
        /// </summary>
        private readonly Dictionary<string, long> _smallActiveBytes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, long> _smallActiveSpeeds = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Sum of Size over finished small files, capped at Size so the bar cannot pass the total.
        /// </summary>
        private long _smallFilesCompletedBytes = 0L;
        /// <summary>
        /// Upper bound on how many files Parallel.ForEach downloads at the same time.
        /// </summary>
        private const int SMALL_FILE_PARALLEL_DOWNLOADS = 24;
        /// <summary>
        /// Attempts per file before the whole small-file download is treated as failed.
        /// </summary>
        private const int SMALL_FILE_MAX_RETRIES = 4;

        private GarlaRia.Controls.FileDownloader _currentDownload;

        /// <summary>
        /// Total and completed byte counts read by the progress UI; the pack and zip paths replace
        /// them with archive sizes rather than game file sizes.
        /// </summary>
        public long Size { get; set; }
        public long SizeAlreadyDownloaded { get; set; }
        public bool IsZip { get; set; }

        /// <summary>
        /// Upper bound on parallel range connections per archive; DownloadZipWithParallelRanges
        /// lowers it so each part is at least 8 MiB.
        /// </summary>
        private const int FULL_ZIP_CONNECTIONS = 16;
        /// <summary>
        /// 2 MiB, used both as the copy buffer and as the FileStream buffer for every archive read
        /// and write.
        /// </summary>
        private const int FULL_ZIP_BUFFER_SIZE = 2 * 1024 * 1024;

        public DownloaderService(DownloaderConfiguration configuration)
        {
            Configuration = configuration;
        }

        /// <summary>
        /// Rechecks every file by MD5 and fetches the ones that differ; the version file is written
        /// when nothing is missing or when the download succeeds.
        /// </summary>
        public void Reparer(int version)
        {
            var files = GetFilesMissing(false);
            if (files != null)
            {
                FilesDownloaded = files.Item3;
                // An empty list short-circuits, so a folder that already matches the checksum list
                // still gets its version recorded without a network download.
                if (files.Item1.Length == 0 || Download(files))
                {
                    File.WriteAllText(Configuration.PathVersion, version.ToString());
                }
            }
        }
        /// <summary>
        /// IsUptade chooses between the incremental file check and a first-install check that may
        /// switch to the single full archive.
        /// </summary>
        public void Run(int version, bool IsUptade)
        {
            // Updates never use the full archive, even when the game folder is empty.
            if (!IsUptade && ShouldUseFullInstallZip())
            {
                if (DownloadFullInstallZip())
                    File.WriteAllText(Configuration.PathVersion, version.ToString());

                return;
            }

            // A null list ends the run without touching the version file.
            var files = GetFiles(IsUptade);
            if (files == null)
                return;

            FilesDownloaded = files.Item3;

            if (Download(files))
            {
                File.WriteAllText(Configuration.PathVersion, version.ToString());
            }
        }
        /// <summary>
        /// Returns true for an empty list, tries the pack archives first, and falls back to
        /// per-file downloads whenever the pack path returns false for any reason.
        /// </summary>
        private bool Download(Tuple<FileGame[], string[], int> urls)
        {
            if (urls == null || urls.Item1 == null || urls.Item1.Length == 0)
                return true;

            // Pack mode is all-or-nothing: one missing file without a manifest entry or known pack
            // sends every file to the per-file path.
            if (TryDownloadUsingPacks(urls.Item1))
                return true;

            return DownloadSmallFilesParallel(urls);
        }

        /// <summary>
        /// Downloads each file with its own FileDownloader, retrying up to SMALL_FILE_MAX_RETRIES
        /// times, and returns false as soon as any file exhausts its attempts.
        /// </summary>
        private bool DownloadSmallFilesParallel(Tuple<FileGame[], string[], int> urls)
        {
            // Counters are reset under the lock so leftovers from an earlier run cannot inflate
            // the totals seen by the progress reports.
            lock (_smallDownloadLock)
            {
                _smallFilesCompletedBytes = 0L;
                _smallActiveBytes.Clear();
                _smallActiveSpeeds.Clear();
                SizeAlreadyDownloaded = 0L;
            }

            // Size becomes the sum of the listed file sizes; when that sum is zero the previous
            // Size is left as it was.
            long totalBytes = urls.Item1.Sum(x => x.Size);
            if (totalBytes > 0)
                Size = totalBytes;

            // These process-wide settings raise the per-host connection cap above the 24 parallel
            // workers and remove the Expect: 100-continue round trip and Nagle batching delay.
            ServicePointManager.DefaultConnectionLimit = 128;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.UseNagleAlgorithm = false;

            // The count passed as sender is the length of the second tuple item, which is the full
            // path list from GetFiles or the size list of missing files from GetFilesMissing.
            DownloadStarting?.Invoke(urls.Item2.Length, null);

            try
            {
                // A file that throws after its last attempt stops further scheduling, and
                // Parallel.ForEach rethrows it as an AggregateException caught below.
                Parallel.ForEach(
                    urls.Item1,
                    new ParallelOptions { MaxDegreeOfParallelism = SMALL_FILE_PARALLEL_DOWNLOADS },
                    f =>
                    {
                        bool ok = false;
                        // Each attempt uses a fresh event and downloader, and the loop stops at
                        // the first attempt that reports success.
                        for (int attempt = 1; attempt <= SMALL_FILE_MAX_RETRIES && !ok; attempt++)
                        {
                            var done = new AutoResetEvent(false);
                            var downloader = new FileDownloader();
                            try
                            {
                                downloader.Download(done, f, this);
                                done.WaitOne();

                                // The downloader's timer is stopped once the attempt has
                                // signalled, whatever the outcome; a failure to stop it is
                                // ignored.
                                try { downloader.aTimer.Stop(); } catch { }

                                ok = !downloader.DownLoadFailed && downloader.IsDownLoaded;

                                // The wait grows with each attempt: 350 ms, then 700 ms, then 1050
                                // ms; no wait follows the fourth attempt, and the 1500 ms cap only
                                // applies from a fifth attempt.
                                if (!ok && attempt < SMALL_FILE_MAX_RETRIES)
                                    Thread.Sleep(Math.Min(350 * attempt, 1500));
                            }
                            finally
                            {
                                try { done.Dispose(); } catch { }
                            }
                        }

                        // Throwing here, rather than returning, is what makes the whole parallel
                        // loop fail.
                        if (!ok)
                            throw new IOException("Téléchargement impossible: " + f.PathLocal);

                        MarkSmallFileCompleted(f);
                        DownloadProgressChanged?.Invoke(this, null);
                    });

                // The forced call is the only one in this path that may report 100 %; the progress
                // events before it stop at 99 %.
                PublishSmallFilesProgress(0L, true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Records the latest byte count and speed for one file and republishes the combined
        /// progress. The count is clamped to zero and to both sizes: 150000 bytes received for a
        /// 120000-byte file is stored as 120000.
        /// </summary>
        public void ReportSmallFileProgress(FileGame file, long fileBytesReceived, long fileTotalBytes, long speedKb)
        {
            lock (_smallDownloadLock)
            {
                long received = Math.Max(0L, fileBytesReceived);
                if (fileTotalBytes > 0L)
                    received = Math.Min(received, fileTotalBytes);

                if (file.Size > 0L)
                    received = Math.Min(received, file.Size);

                _smallActiveBytes[file.PathLocal] = received;
                _smallActiveSpeeds[file.PathLocal] = Math.Max(0L, speedKb);
            }

            PublishSmallFilesProgress(0L, false);
        }

        /// <summary>
        /// Moves a finished file from the active maps into the completed total, so its bytes are
        /// counted once and its speed drops out of the sum.
        /// </summary>
        private void MarkSmallFileCompleted(FileGame file)
        {
            lock (_smallDownloadLock)
            {
                _smallActiveBytes.Remove(file.PathLocal);
                _smallActiveSpeeds.Remove(file.PathLocal);
                _smallFilesCompletedBytes += file.Size;

                // Files that report more than their listed sizes could otherwise push the
                // completed total past Size.
                if (Size > 0L && _smallFilesCompletedBytes > Size)
                    _smallFilesCompletedBytes = Size;

                SizeAlreadyDownloaded = _smallFilesCompletedBytes;
            }

            PublishSmallFilesProgress(0L, false);
        }

        /// <summary>
        /// Combines completed bytes and in-flight bytes into one DownloadSpeedChanged event.
        /// fallbackSpeedKb is used only when every active file reports zero speed; forceComplete
        /// allows the percent to reach 100.
        /// </summary>
        private void PublishSmallFilesProgress(long fallbackSpeedKb, bool forceComplete)
        {
            // A zero Size is treated as 1 to avoid dividing by zero, which drives the percent to
            // its cap as soon as any bytes count.
            long total = Size > 0L ? Size : 1L;
            long doneBytes;
            long speedKb;

            lock (_smallDownloadLock)
            {
                // In-flight bytes are included so the bar moves during large files, not only when
                // a file finishes.
                doneBytes = _smallFilesCompletedBytes + _smallActiveBytes.Values.Sum();

                if (doneBytes > total)
                    doneBytes = total;

                SizeAlreadyDownloaded = doneBytes;

                speedKb = _smallActiveSpeeds.Values.Sum();
                // Both callers pass zero, so an idle moment reports a speed of 0.
                if (speedKb <= 0L)
                    speedKb = Math.Max(0L, fallbackSpeedKb);
            }

            // With 50 MB done out of 200 MB this gives 25; once everything is done it stays at 99
            // until forceComplete is set.
            int v = total <= 0 ? 0 : (int)Math.Min(forceComplete ? 100L : 99L, (doneBytes * 100L) / total);

            DownloadSpeedChanged?.Invoke(new List<string>()
            {
                total.ToString(),
                v.ToString(),
                speedKb.ToString(),
                doneBytes.ToString()
            }, null);
        }
        /// <summary>
        /// Maps each missing file to its pack through the manifest, downloads every needed pack
        /// into packs_cache beside the game folder, reusing a cached copy whose size and hash
        /// match, then extracts only the needed entries. Returns false when the manifest cannot
        /// cover every file or when anything fails, letting Download fall back to per-file
        /// downloads.
        /// </summary>
        private bool TryDownloadUsingPacks(FileGame[] missingFiles)
        {
            try
            {
                var manifest = LoadPackManifest();

                if (manifest == null || manifest.Files == null || manifest.Packs == null)
                    return false;

                // Paths are normalised to forward slashes without a leading slash; when the
                // manifest lists a path twice, the first entry wins.
                var manifestFiles = manifest.Files
                    .Where(x => !string.IsNullOrWhiteSpace(x.Path) && !string.IsNullOrWhiteSpace(x.Pack))
                    .GroupBy(x => NormalizeManifestPath(x.Path), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);

                // Duplicate pack names are likewise collapsed to their first entry, without regard
                // to case.
                var manifestPacks = manifest.Packs
                    .Where(x => !string.IsNullOrWhiteSpace(x.Name))
                    .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);

                var packsToFiles = new Dictionary<string, List<FileGame>>(StringComparer.OrdinalIgnoreCase);

                foreach (var f in missingFiles)
                {
                    var rel = NormalizeManifestPath(f.RelativePath);

                    // One unmatched file or unknown pack gives up on the pack path for the whole
                    // list.
                    if (string.IsNullOrWhiteSpace(rel) || !manifestFiles.ContainsKey(rel))
                        return false;

                    var packFile = manifestFiles[rel];

                    if (!manifestPacks.ContainsKey(packFile.Pack))
                        return false;

                    if (!packsToFiles.ContainsKey(packFile.Pack))
                        packsToFiles[packFile.Pack] = new List<FileGame>();

                    packsToFiles[packFile.Pack].Add(f);
                }

                if (packsToFiles.Count == 0)
                    return true;

                // The cache sits in the folder above the game folder, so it survives the
                // extraction into the game folder.
                string cacheDir = Path.Combine(GetLauncherRootPath(), "packs_cache");
                Directory.CreateDirectory(cacheDir);

                // Progress is measured in pack bytes, not game file bytes; a manifest whose needed
                // packs all show size zero rejects the pack path.
                long totalBytes = packsToFiles.Keys.Sum(x => manifestPacks[x].Size);

                if (totalBytes <= 0)
                    return false;

                Size = totalBytes;
                SizeAlreadyDownloaded = 0;
                FilesDownloaded = 0;

                DownloadStarting?.Invoke(packsToFiles.Count, null);

                long downloadedBase = 0;
                int packIndex = 0;
                var downloadedPackNames = new List<string>();

                foreach (var kv in packsToFiles)
                {
                    packIndex++;

                    string packName = kv.Key;
                    var pack = manifestPacks[packName];

                    string packUrl = GetPackUrl(packName);
                    string tempPack = Path.Combine(cacheDir, packName);

                    // Rejects a pack name that resolves, for example through "..", to a location
                    // outside the cache folder.
                    if (!IsPathInside(tempPack, cacheDir))
                        return false;

                    // Data is written under a ".download" name and renamed only after the transfer
                    // succeeds, so a half-written file never carries the final pack name.
                    string tempDownloadPath = tempPack + ".download";

                    // A cached pack is reused only if its length equals the manifest size and its
                    // SHA-256 matches or none is listed.
                    bool packReady =
                        File.Exists(tempPack) &&
                        new FileInfo(tempPack).Length == pack.Size &&
                        VerifySha256IfNeeded(tempPack, pack.Sha256);

                    if (!packReady)
                    {
                        SafeDelete(tempPack);

                        // A manifest size of zero or less is replaced by the size the server
                        // reports.
                        long remotePackSize = pack.Size > 0 ? pack.Size : GetRemoteFileSize(packUrl);

                        // downloadedBase and totalBytes make this pack's progress a slice of the
                        // bar for all packs, and assembly messages are turned off.
                        bool ok = DownloadZipWithParallelRanges(
                            packUrl,
                            tempDownloadPath,
                            remotePackSize,
                            downloadedBase,
                            totalBytes,
                            false);

                        if (!ok)
                            return false;

                        // A stale pack from an earlier run is removed first because File.Move
                        // fails when the destination exists.
                        SafeDelete(tempPack);

                        File.Move(tempDownloadPath, tempPack);

                        if (pack.Size > 0 && new FileInfo(tempPack).Length != pack.Size)
                            throw new IOException("Pack incomplet: " + packName);

                        if (!VerifySha256IfNeeded(tempPack, pack.Sha256))
                            throw new IOException("Hash pack invalide: " + packName);
                    }

                    // Adds the manifest size even when a fresh size was fetched from the server,
                    // so the overall bar moves in manifest units.
                    downloadedBase += pack.Size;
                    SizeAlreadyDownloaded = Math.Min(totalBytes, downloadedBase);
                    downloadedPackNames.Add(packName);

                    // Capped at 99 here; speed is sent as 0 because speed was reported during the
                    // transfer itself.
                    int v = totalBytes <= 0 ? 100 : (int)Math.Min(99, (downloadedBase * 100) / totalBytes);

                    DownloadSpeedChanged?.Invoke(new List<string>()
                    {
                        totalBytes.ToString(),
                        v.ToString(),
                        "0",
                        SizeAlreadyDownloaded.ToString()
                    }, null);
                }

                CheckFileChanged?.Invoke(new List<string>()
                {
                    "Extraction des fichiers",
                    "0/" + missingFiles.Length + " - 0 %"
                }, null);

                // The divisor is at least 1 so the percent calculation in
                // ExtractNeededFilesFromPack never divides by zero.
                int extracted = 0;
                int totalToExtract = Math.Max(1, missingFiles.Length);

                // Extraction starts only after every pack has downloaded and verified, so a failed
                // download leaves the game folder untouched.
                foreach (var kv in packsToFiles)
                {
                    string tempPack = Path.Combine(cacheDir, kv.Key);
                    ExtractNeededFilesFromPack(tempPack, kv.Value, manifestFiles, ref extracted, totalToExtract);

                    FilesDownloaded += kv.Value.Count;
                    DownloadProgressChanged?.Invoke(this, null);
                }

                CheckFileChanged?.Invoke(new List<string>()
                {
                    "Extraction des fichiers",
                    totalToExtract + "/" + totalToExtract + " - 100 %"
                }, null);

                // Cache deletion runs only on the success path, so a failed run leaves verified
                // packs for the next attempt to reuse.
                SafeDeleteDirectory(cacheDir);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null when no manifest URL is configured; a failed download or malformed JSON
        /// throws, which TryDownloadUsingPacks turns into false.
        /// </summary>
        private PackManifest LoadPackManifest()
        {
            if (string.IsNullOrWhiteSpace(Configuration.PackManifestUrl))
                return null;

            using (var wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Proxy = null;
                // A query parameter holding the current tick count is appended with "&" or "?"
                // depending on whether the URL already has a query, so caches are bypassed.
                string json = wc.DownloadString(Configuration.PackManifestUrl + (Configuration.PackManifestUrl.Contains("?") ? "&" : "?") + "nocache=" + DateTime.Now.Ticks);

                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(PackManifest));
                    return (PackManifest)serializer.ReadObject(stream);
                }
            }
        }

        /// <summary>
        /// Uses PackDownloadHostName when set. Otherwise everything from the last "/app" in
        /// DownloadHostName is replaced: "a/b/app/" becomes "a/b/packs/"; with no "/app" segment,
        /// "/../packs/" is appended instead.
        /// </summary>
        private string GetPackUrl(string packName)
        {
            string baseUrl = Configuration.PackDownloadHostName;

            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                string removeApp = Configuration.DownloadHostName.TrimEnd('/');
                int index = removeApp.LastIndexOf("/app", StringComparison.OrdinalIgnoreCase);

                if (index >= 0)
                    baseUrl = removeApp.Substring(0, index) + "/packs/";
                else
                    baseUrl = removeApp + "/../packs/";
            }

            // The pack name is URI-escaped so spaces or similar characters in it still form a
            // valid URL.
            return baseUrl.TrimEnd('/') + "/" + Uri.EscapeUriString(packName);
        }

        /// <summary>
        /// Extracts only the archive entries whose normalised path belongs to the requested files,
        /// overwriting existing files, and advances the shared counter for the extraction progress
        /// text.
        /// </summary>
        private void ExtractNeededFilesFromPack(string packPath, List<FileGame> files, Dictionary<string, PackManifestFile> manifestFiles, ref int extracted, int totalToExtract)
        {
            var needed = new HashSet<string>(
                files.Select(x => NormalizeManifestPath(x.RelativePath)),
                StringComparer.OrdinalIgnoreCase);

            using (var archive = ZipFile.OpenRead(packPath))
            {
                foreach (var entry in archive.Entries)
                {
                    // Entries with an empty Name are directory entries and have no data to write.
                    if (string.IsNullOrEmpty(entry.Name))
                        continue;

                    string entryPath = NormalizeManifestPath(entry.FullName);

                    if (!needed.Contains(entryPath))
                        continue;

                    // The entry is resolved against PathGame; an entry whose full path does not
                    // start with the game root stops the whole extraction with an exception.
                    string dest = Path.GetFullPath(Path.Combine(Configuration.PathGame, entryPath.Replace('/', Path.DirectorySeparatorChar)));
                    string root = Path.GetFullPath(Configuration.PathGame);

                    if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Pack invalide: chemin dangereux.");

                    string dir = Path.GetDirectoryName(dest);

                    if (!Directory.Exists(dir))
                        Directory.CreateDirectory(dir);

                    entry.ExtractToFile(dest, true);

                    PackManifestFile manifestFile;
                    // Manifest sizes of zero or less skip the length check.
                    if (manifestFiles.TryGetValue(entryPath, out manifestFile) && manifestFile.Size > 0)
                    {
                        FileInfo extractedInfo = new FileInfo(dest);

                        if (extractedInfo.Length != manifestFile.Size)
                            throw new IOException("Fichier extrait invalide: " + entryPath);
                    }

                    extracted++;

                    // With 40 files to extract and 10 done this gives 25; the Math.Min keeps it at
                    // 100 if more entries match than expected.
                    int v = (int)Math.Min(100, (100.0 / Math.Max(1, totalToExtract)) * extracted);

                    CheckFileChanged?.Invoke(new List<string>()
                    {
                        "Extraction des fichiers",
                        extracted + "/" + totalToExtract + " - " + v + " %"
                    }, null);
                }
            }
        }

        /// <summary>
        /// True when path resolves under baseDir. A separator is appended to the root so that a
        /// sibling such as "game2" is not taken as inside "game". An empty baseDir means the
        /// current directory.
        /// </summary>
        private static bool IsPathInside(string path, string baseDir)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);

            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;

            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns "\\data\\a.bin" into "data/a.bin", giving manifest keys and zip entry names one
        /// form; blank input becomes an empty string.
        /// </summary>
        private static string NormalizeManifestPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;

            return path.Replace('\\', '/').TrimStart('/');
        }

        /// <summary>
        /// Returns true without reading the file when no expected hash is given; otherwise hashes
        /// the whole file with a 1 MiB read buffer.
        /// </summary>
        private static bool VerifySha256IfNeeded(string path, string expected)
        {
            if (string.IsNullOrWhiteSpace(expected))
                return true;

            using (var sha = SHA256.Create())
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024))
            {
                byte[] hash = sha.ComputeHash(stream);
                // BitConverter gives "AB-CD-…"; removing dashes and lowercasing yields plain hex
                // for comparison.
                string actual = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();

                return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
            }
        }
        /// <summary>
        /// The full archive is chosen when there is no version file, no game folder, no file
        /// anywhere under the game folder, or when listing the folder throws.
        /// </summary>
        private bool ShouldUseFullInstallZip()
        {
            if (!File.Exists(Configuration.PathVersion))
                return true;

            if (!Directory.Exists(Configuration.PathGame))
                return true;

            try
            {
                return Directory.GetFiles(Configuration.PathGame, "*", SearchOption.AllDirectories).Length == 0;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Without a configured URL, the archive is looked up one level above DownloadHostName
        /// under the name "app.zip".
        /// </summary>
        private string GetFullInstallZipUrl()
        {
            if (!string.IsNullOrWhiteSpace(Configuration.FullInstallZipUrl))
                return Configuration.FullInstallZipUrl;

            return Configuration.DownloadHostName.TrimEnd('/') + "/../app.zip";
        }

        /// <summary>
        /// Returns the parent of the game folder with a trailing separator; when the game folder
        /// has no parent, the application base directory is used.
        /// </summary>
        private string GetLauncherRootPath()
        {
            var parent = Directory.GetParent(Configuration.PathGame.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

            if (parent != null)
                return parent.FullName + Path.DirectorySeparatorChar;

            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Builds a request with no proxy, keep-alive and a two-minute timeout; it also sets the
        /// process-wide ServicePointManager options, since requests can reach this without the
        /// small-file path having run.
        /// </summary>
        private HttpWebRequest CreateFastRequest(string url, string method = "GET")
        {
            ServicePointManager.DefaultConnectionLimit = 128;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.UseNagleAlgorithm = false;

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.UserAgent = "GarlaRia-Fast/1.0";
            req.Timeout = 120000;
            req.ReadWriteTimeout = 120000;
            req.KeepAlive = true;
            req.Proxy = null;
            req.ServicePoint.ConnectionLimit = 128;

            return req;
        }

        private long GetRemoteFileSize(string url)
        {
            try
            {
                var req = CreateFastRequest(url, "HEAD");

                using (var response = (HttpWebResponse)req.GetResponse())
                {
                    return response.ContentLength;
                }
            }
            catch
            {
                // Some servers refuse HEAD, so a one-byte range GET is tried instead. Any
                // exception from this fallback reaches the caller.
                var req = CreateFastRequest(url, "GET");
                req.AddRange(0, 0);

                using (var response = (HttpWebResponse)req.GetResponse())
                {
                    string range = response.Headers["Content-Range"];

                    // For "bytes 0-0/52428800" the text after the last slash gives 52428800;
                    // without a usable Content-Range, the length of this response is returned.
                    if (!string.IsNullOrEmpty(range) && range.Contains("/"))
                    {
                        long size;
                        if (long.TryParse(range.Substring(range.LastIndexOf('/') + 1), out size))
                            return size;
                    }

                    // Without a usable Content-Range the server likely sent the whole body, so
                    // ContentLength is then the file size.
                    return response.ContentLength;
                }
            }
        }

        /// <summary>
        /// Downloads the full archive to "app.zip.download" beside the game folder, renames it to
        /// app.zip, extracts it over the game folder and removes the archive and part files. Up to
        /// 10 attempts run, with the wait growing by one second per attempt up to 10 s.
        /// </summary>
        private bool DownloadFullInstallZip()
        {
            string zipUrl = GetFullInstallZipUrl();
            string launcherRoot = GetLauncherRootPath();
            string finalZip = Path.Combine(launcherRoot, "app.zip");
            string tempZip = finalZip + ".download";

            Directory.CreateDirectory(launcherRoot);

            long remoteSize = GetRemoteFileSize(zipUrl);
            Size = remoteSize;
            SizeAlreadyDownloaded = 0;
            FilesDownloaded = 0;

            DownloadStarting?.Invoke(1, null);

            // Each attempt first looks for a finished app.zip or a complete temporary file, so a
            // run that downloaded but failed during extraction does not download again.
            for (int attempt = 1; attempt <= 10; attempt++)
            {
                try
                {
                    // When the remote size is unknown, any existing app.zip is accepted as
                    // complete.
                    if (File.Exists(finalZip))
                    {
                        if (remoteSize <= 0 || new FileInfo(finalZip).Length == remoteSize)
                        {
                            SizeAlreadyDownloaded = remoteSize;
                            ExtractFullInstallZip(finalZip);
                            SafeDelete(finalZip);
                            CleanupZipParts(tempZip, FULL_ZIP_CONNECTIONS);
                            DownloadProgressChanged?.Invoke(this, null);
                            return true;
                        }
                    }

                    // A temporary file is reused only when the remote size is known and matches
                    // exactly.
                    if (File.Exists(tempZip))
                    {
                        if (remoteSize > 0 && new FileInfo(tempZip).Length == remoteSize)
                        {
                            SafeDelete(finalZip);
                            File.Move(tempZip, finalZip);
                            ExtractFullInstallZip(finalZip);
                            SafeDelete(finalZip);
                            CleanupZipParts(tempZip, FULL_ZIP_CONNECTIONS);
                            DownloadProgressChanged?.Invoke(this, null);
                            return true;
                        }
                    }

                    // A false result, such as an incomplete single-connection transfer, goes to
                    // the next attempt without the sleep in the catch block.
                    bool ok = DownloadZipWithParallelRanges(zipUrl, tempZip, remoteSize);

                    if (ok)
                    {
                        // File.Move fails if the destination exists, so an older app.zip is
                        // deleted first.
                        SafeDelete(finalZip);

                        File.Move(tempZip, finalZip);

                        ExtractFullInstallZip(finalZip);

                        SafeDelete(finalZip);
                        SafeDelete(tempZip);
                        CleanupZipParts(tempZip, FULL_ZIP_CONNECTIONS);

                        SizeAlreadyDownloaded = remoteSize;
                        DownloadProgressChanged?.Invoke(this, null);

                        return true;
                    }
                }
                catch
                {
                    // A truncated app.zip is removed so the next attempt does not try to extract
                    // it again.
                    if (File.Exists(finalZip) && remoteSize > 0 && new FileInfo(finalZip).Length != remoteSize)
                        SafeDelete(finalZip);

                    // Waits 1 s after the first failure, 2 s after the second, and so on.
                    Thread.Sleep(Math.Min(1000 * attempt, 10000));
                }
            }

            return false;
        }

        private void SafeDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Probes with a one-byte range request; only a 206 Partial Content answer counts as
        /// support, and any error counts as none.
        /// </summary>
        private bool ServerSupportsRange(string url)
        {
            try
            {
                var req = CreateFastRequest(url, "GET");
                req.AddRange(0, 0);

                using (var response = (HttpWebResponse)req.GetResponse())
                {
                    return response.StatusCode == HttpStatusCode.PartialContent;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Splits the file into byte ranges downloaded on separate threads into
        /// "&lt;tempZip&gt;.partN" files, reports progress every 500 ms, checks every part, then
        /// concatenates them into tempZip. progressBase and progressTotal place this file inside a
        /// larger bar, as the pack path does; zero means this file is the whole bar.
        /// </summary>
        private bool DownloadZipWithParallelRanges(string url, string tempZip, long remoteSize, long progressBase = 0, long progressTotal = 0, bool reportAssembly = true)
        {
            // An unknown size or a server without range support goes to the single-stream
            // download, which can still resume through an open-ended Range header.
            if (remoteSize <= 0 || !ServerSupportsRange(url))
            {
                return DownloadZipSingleConnectionResume(url, tempZip, remoteSize);
            }

            // A temporary file that already has the full size is accepted without any request.
            if (File.Exists(tempZip) && new FileInfo(tempZip).Length == remoteSize)
                return true;

            // Any other temporary file is discarded, while its ".partN" files are kept so their
            // parts can resume.
            if (File.Exists(tempZip))
                File.Delete(tempZip);

            int connectionCount = FULL_ZIP_CONNECTIONS;

            long minPartSize = 8L * 1024 * 1024;

            // For 40 MiB, 40/16 is under 8 MiB, so 40/8 gives 5 connections; for 100 MiB, 12;
            // anything under 16 MiB gets one connection.
            if (remoteSize / connectionCount < minPartSize)
                connectionCount = Math.Max(1, (int)(remoteSize / minPartSize));

            connectionCount = Math.Max(1, Math.Min(FULL_ZIP_CONNECTIONS, connectionCount));

            // Rounded up so the parts cover every byte; the last part takes what is left. For 100
            // MiB over 12 parts each range is about 8.34 MiB.
            long partSize = (long)Math.Ceiling((double)remoteSize / connectionCount);

            long[] partProgress = new long[connectionCount];
            long[] partExpected = new long[connectionCount];
            Thread[] threads = new Thread[connectionCount];

            Exception firstError = null;
            object errorLock = new object();

            // Each thread signals once in its finally block, so the wait below ends after all
            // threads finish, whether they succeed or fail.
            CountdownEvent done = new CountdownEvent(connectionCount);

            for (int i = 0; i < connectionCount; i++)
            {
                // Copies of the loop variables are taken so each thread's lambda sees its own
                // index, range and path.
                int partIndex = i;
                long start = partIndex * partSize;
                long end = Math.Min(remoteSize - 1, start + partSize - 1);
                string partPath = tempZip + ".part" + partIndex;

                long expectedPartSize = end - start + 1;
                partExpected[partIndex] = expectedPartSize;

                long existing = 0;

                // An existing part is kept for resume unless it is longer than its range, which
                // would mean it came from a different split.
                if (File.Exists(partPath))
                {
                    FileInfo fi = new FileInfo(partPath);

                    existing = fi.Length;

                    if (existing > expectedPartSize)
                    {
                        File.Delete(partPath);
                        existing = 0;
                    }
                }

                partProgress[partIndex] = existing;

                // Only the first exception from any thread is kept; the others are dropped.
                Thread t = new Thread(() =>
                {
                    try
                    {
                        DownloadZipPart(url, partPath, start, end, partIndex, partProgress);
                    }
                    catch (Exception ex)
                    {
                        lock (errorLock)
                        {
                            if (firstError == null)
                                firstError = ex;
                        }
                    }
                    finally
                    {
                        done.Signal();
                    }
                });

                t.IsBackground = true;
                threads[i] = t;
                t.Start();
            }

            Stopwatch sw = Stopwatch.StartNew();
            long lastBytes = Sum(partProgress);

            // Wait(500) returns true once every thread has signalled; until then each timeout
            // produces one progress report.
            while (!done.Wait(500))
            {
                long nowBytes = Sum(partProgress);

                if (nowBytes > remoteSize)
                    nowBytes = remoteSize;

                long displayTotal = progressTotal > 0 ? progressTotal : remoteSize;
                long displayCurrent = Math.Min(displayTotal, progressBase + nowBytes);
                SizeAlreadyDownloaded = displayCurrent;

                double seconds = Math.Max(sw.Elapsed.TotalSeconds, 0.001);
                // Bytes gained since the last report divided by the elapsed time, in KB/s; resumed
                // bytes already present are set as the baseline so they do not show as speed.
                long speed = (long)(((nowBytes - lastBytes) / 1024.0) / seconds);

                if (speed < 0)
                    speed = 0;

                // Capped at 99 while threads are still running.
                int v = displayTotal <= 0 ? 0 : (int)Math.Min(99, (displayCurrent * 100) / displayTotal);

                DownloadSpeedChanged?.Invoke(new List<string>()
                {
                    displayTotal.ToString(),
                    v.ToString(),
                    speed.ToString(),
                    displayCurrent.ToString()
                }, null);

                lastBytes = nowBytes;
                sw.Restart();
            }

            // Rethrowing the first thread failure here lets the caller's retry loop or catch
            // handle it.
            if (firstError != null)
                throw firstError;

            // Every part must exist and match its expected length before any assembly starts.
            ValidateZipParts(tempZip, connectionCount, partExpected);

            long doneBytes = Sum(partProgress);

            if (doneBytes != remoteSize)
                throw new IOException("Téléchargement incomplet: " + doneBytes + " / " + remoteSize + " octets.");

            // Completed bytes are placed on the shared bar: inside progressTotal when set,
            // otherwise the file's own size.
            SizeAlreadyDownloaded = progressTotal > 0 ? Math.Min(progressTotal, progressBase + doneBytes) : doneBytes;

            CombineZipParts(tempZip, connectionCount, remoteSize, reportAssembly);

            if (!File.Exists(tempZip) || new FileInfo(tempZip).Length != remoteSize)
                throw new IOException("app.zip reconstruit invalide.");

            // For a pack whose end still falls short of the overall total, the percent is the
            // position of its end; otherwise 100 is sent.
            DownloadSpeedChanged?.Invoke(new List<string>()
            {
                (progressTotal > 0 ? progressTotal : remoteSize).ToString(),
                (progressTotal > 0 && (progressBase + remoteSize) < progressTotal ? ((progressBase + remoteSize) * 100 / progressTotal).ToString() : "100"),
                "0",
                (progressTotal > 0 ? Math.Min(progressTotal, progressBase + remoteSize) : remoteSize).ToString()
            }, null);

            return true;
        }

        /// <summary>
        /// Throws for the first part file that is missing or whose length differs from its range
        /// length.
        /// </summary>
        private void ValidateZipParts(string tempZip, int connectionCount, long[] partExpected)
        {
            for (int i = 0; i < connectionCount; i++)
            {
                string partPath = tempZip + ".part" + i;

                if (!File.Exists(partPath))
                    throw new IOException("Morceau manquant: " + partPath);

                long actual = new FileInfo(partPath).Length;

                if (actual != partExpected[i])
                    throw new IOException("Morceau incomplet: " + partPath + " (" + actual + " / " + partExpected[i] + ")");
            }
        }

        /// <summary>
        /// Downloads one inclusive byte range into a part file, resuming after any bytes it already
        /// holds, and publishes the byte count into partProgress[partIndex] as it goes.
        /// </summary>
        private void DownloadZipPart(string url, string partPath, long start, long end, int partIndex, long[] partProgress)
        {
            long expectedPartSize = end - start + 1;
            long existing = 0;

            if (File.Exists(partPath))
            {
                existing = new FileInfo(partPath).Length;

                // A complete part skips the network request.
                if (existing == expectedPartSize)
                {
                    partProgress[partIndex] = existing;
                    return;
                }
            }

            // With start 0, end 8388607 and 3 MiB already on disk, the request asks for bytes
            // 3145728 through 8388607.
            long actualStart = start + existing;

            if (actualStart > end)
                return;
            var req = CreateFastRequest(url, "GET");
            req.AddRange(actualStart, end);
            using (var response = (HttpWebResponse)req.GetResponse())
            {
                // A 200 answer would contain the whole file and corrupt the part, so anything
                // other than 206 fails.
                if (response.StatusCode != HttpStatusCode.PartialContent)
                    throw new IOException("Le serveur n'a pas renvoyé 206 PartialContent pour Range HTTP.");

                // Append mode adds the new bytes after those already saved in the part file.
                using (var input = response.GetResponseStream())
                using (var fs = new FileStream(partPath, FileMode.Append, FileAccess.Write, FileShare.Read, FULL_ZIP_BUFFER_SIZE))
                {
                    byte[] buffer = new byte[FULL_ZIP_BUFFER_SIZE];
                    int read;

                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        fs.Write(buffer, 0, read);
                        existing += read;
                        // The shared array is written by this thread and read by the monitoring
                        // loop through Sum.
                        partProgress[partIndex] = existing;
                    }
                }
            }

            // The length on disk is checked so a stream that ended early fails instead of passing
            // as complete.
            long finalSize = new FileInfo(partPath).Length;

            if (finalSize != expectedPartSize)
                throw new IOException("Morceau incomplet: " + partPath);
        }

        /// <summary>
        /// Streams the file over one connection, resuming from the length of an existing temporary
        /// file; returns true only when the file ends at the expected size, or exists at all when
        /// the size is unknown.
        /// </summary>
        private bool DownloadZipSingleConnectionResume(string url, string tempZip, long remoteSize)
        {
            long existing = 0;

            if (File.Exists(tempZip))
            {
                existing = new FileInfo(tempZip).Length;

                // A temporary file longer than the remote file cannot be a prefix of it, so it is
                // discarded.
                if (remoteSize > 0 && existing > remoteSize)
                {
                    File.Delete(tempZip);
                    existing = 0;
                }
            }

            SizeAlreadyDownloaded = existing;

            HttpWebRequest req = CreateFastRequest(url, "GET");

            // An open-ended Range starting at the bytes already saved.
            if (existing > 0)
                req.AddRange(existing);

            using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
            {
                // A 200 answer to a range request means the server sent the whole file, so the
                // partial file is dropped and writing starts over.
                if (existing > 0 && response.StatusCode == HttpStatusCode.OK)
                {
                    File.Delete(tempZip);
                    existing = 0;
                    SizeAlreadyDownloaded = 0;
                }

                // Append keeps the bytes already saved; Create truncates for a fresh download.
                FileMode mode = existing > 0 ? FileMode.Append : FileMode.Create;

                using (Stream input = response.GetResponseStream())
                using (FileStream fs = new FileStream(tempZip, mode, FileAccess.Write, FileShare.Read, FULL_ZIP_BUFFER_SIZE))
                {
                    byte[] buffer = new byte[FULL_ZIP_BUFFER_SIZE];

                    long doneBytes = existing;
                    long lastBytes = doneBytes;

                    Stopwatch sw = Stopwatch.StartNew();
                    DateTime lastUi = DateTime.Now;

                    int read;

                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        fs.Write(buffer, 0, read);
                        doneBytes += read;
                        SizeAlreadyDownloaded = doneBytes;

                        // UI events are limited to one every 500 ms while SizeAlreadyDownloaded is
                        // updated on every read.
                        if ((DateTime.Now - lastUi).TotalMilliseconds >= 500)
                        {
                            double seconds = Math.Max(sw.Elapsed.TotalSeconds, 0.001);
                            long speed = (long)(((doneBytes - lastBytes) / 1024.0) / seconds);
                            // With an unknown size this stays 0; otherwise it is capped at 99
                            // below until the transfer ends.
                            int v = remoteSize <= 0 ? 0 : (int)Math.Min(100L, (doneBytes * 100L) / remoteSize);

                            DownloadSpeedChanged?.Invoke(new List<string>()
                            {
                                remoteSize.ToString(),
                                Math.Min(99, v).ToString(),
                                speed.ToString(),
                                doneBytes.ToString()
                            }, null);

                            lastBytes = doneBytes;
                            lastUi = DateTime.Now;
                            sw.Restart();
                        }
                    }
                }
            }

            // A false result lets DownloadFullInstallZip try again on a later attempt.
            return File.Exists(tempZip) && (remoteSize <= 0 || new FileInfo(tempZip).Length == remoteSize);
        }
        /// <summary>
        /// Reads each entry with Interlocked.Read so a 64-bit count is read whole while download
        /// threads are writing it.
        /// </summary>
        private long Sum(long[] values)
        {
            long total = 0;

            for (int i = 0; i < values.Length; i++)
                total += Interlocked.Read(ref values[i]);

            return total;
        }

        /// <summary>
        /// Concatenates "&lt;tempZip&gt;.part0" through ".partN-1" in index order into tempZip,
        /// checks the total length, then deletes the parts.
        /// </summary>
        private void CombineZipParts(string tempZip, int connectionCount, long remoteSize, bool reportAssembly = true)
        {
            // The existing file is removed first because the output is opened with CreateNew,
            // which fails if the file exists.
            if (File.Exists(tempZip))
                File.Delete(tempZip);

            long combined = 0;
            // Starting at MinValue makes the first chunk produce a report at once.
            DateTime lastUi = DateTime.MinValue;

            using (FileStream output = new FileStream(tempZip, FileMode.CreateNew, FileAccess.Write, FileShare.None, FULL_ZIP_BUFFER_SIZE))
            {
                byte[] buffer = new byte[FULL_ZIP_BUFFER_SIZE];

                // Order matters: part i holds the range starting at i times the part size.
                for (int i = 0; i < connectionCount; i++)
                {
                    string partPath = tempZip + ".part" + i;

                    using (FileStream input = new FileStream(partPath, FileMode.Open, FileAccess.Read, FileShare.Read, FULL_ZIP_BUFFER_SIZE))
                    {
                        int read;

                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, read);
                            combined += read;

                            // Progress is reported at most every 150 ms and only when
                            // reportAssembly is set.
                            if ((DateTime.Now - lastUi).TotalMilliseconds >= 150)
                            {
                                int v = remoteSize <= 0 ? 0 : (int)Math.Min(100L, (combined * 100L) / remoteSize);

                                if (reportAssembly)
                                {
                                    CheckFileChanged?.Invoke(new List<string>()
                                    {
                                        "Assemblage du fichier",
                                        string.Format("{0} %", v)
                                    }, null);
                                }

                                lastUi = DateTime.Now;
                            }
                        }
                    }
                }
            }

            if (reportAssembly)
            {
                CheckFileChanged?.Invoke(new List<string>()
                {
                    "Assemblage du fichier",
                    "100 %"
                }, null);
            }

            // Part files are removed only after the combined file has the expected length, so a
            // bad assembly can be retried from the parts.
            if (new FileInfo(tempZip).Length != remoteSize)
                throw new IOException("app.zip reconstruit invalide.");

            CleanupZipParts(tempZip, connectionCount);
        }
        /// <summary>
        /// Extracts the whole archive into "__app_extract" beside the game folder, then replaces
        /// the game folder with the archive's "app" folder, or with all extracted content when
        /// there is no "app" folder. The temporary folder is removed even on failure.
        /// </summary>
        private void ExtractFullInstallZip(string zipPath)
        {
            string launcherRoot = GetLauncherRootPath();
            string extractRoot = Path.Combine(launcherRoot, "__app_extract");
            string finalGame = Configuration.PathGame.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // Leftovers from an interrupted extraction are cleared so old files cannot mix into
            // this one.
            if (Directory.Exists(extractRoot))
                Directory.Delete(extractRoot, true);

            Directory.CreateDirectory(extractRoot);

            try
            {
                using (var archive = ZipFile.OpenRead(zipPath))
                {
                    // Directory entries, which have an empty Name, are left out of the count and
                    // the loop.
                    var entries = archive.Entries
                        .Where(x => !string.IsNullOrEmpty(x.Name))
                        .ToList();

                    int totalToExtract = Math.Max(1, entries.Count);
                    int extracted = 0;
                    DateTime lastUi = DateTime.MinValue;

                    CheckFileChanged?.Invoke(new List<string>()
                    {
                        "Extraction des fichiers",
                        string.Format("0/{0} - 0 %", totalToExtract)
                    }, null);

                    foreach (var entry in entries)
                    {
                        // Any entry whose resolved path leaves the extraction folder stops the
                        // extraction with an exception.
                        string destinationPath = Path.GetFullPath(Path.Combine(extractRoot, entry.FullName));
                        string full = Path.GetFullPath(extractRoot);

                        if (!destinationPath.StartsWith(full, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("Zip invalide: chemin dangereux.");

                        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                        entry.ExtractToFile(destinationPath, true);

                        extracted++;
                        int v = (int)Math.Min(100, 100.0 / totalToExtract * extracted);

                        // Reports at most every 80 ms, but always for the last entry so the text
                        // ends at the full count.
                        if ((DateTime.Now - lastUi).TotalMilliseconds >= 80 || extracted == totalToExtract)
                        {
                            CheckFileChanged?.Invoke(new List<string>()
                            {
                                "Extraction des fichiers",
                                string.Format("{0}/{1} - {2} %", extracted, totalToExtract, v)
                            }, null);

                            lastUi = DateTime.Now;
                        }
                    }
                }

                CheckFileChanged?.Invoke(new List<string>()
                {
                    "Finalisation",
                    "0 %"
                }, null);

                // The previous game folder is deleted only after extraction succeeds; from here
                // until the move completes, the game folder does not exist.
                if (Directory.Exists(finalGame))
                    Directory.Delete(finalGame, true);

                // Archives that wrap their content in a top-level "app" folder have that folder
                // moved into place in one step.
                string extractedApp = Path.Combine(extractRoot, "app");

                if (Directory.Exists(extractedApp))
                {
                    Directory.Move(extractedApp, finalGame);
                    CheckFileChanged?.Invoke(new List<string>()
                    {
                        "Finalisation",
                        "100 %"
                    }, null);
                    return;
                }

                // Otherwise every top-level file and folder from the extraction root is moved into
                // a fresh game folder.
                Directory.CreateDirectory(finalGame);
                CopyDirectory(extractRoot, finalGame);

                CheckFileChanged?.Invoke(new List<string>()
                {
                    "Finalisation",
                    "100 %"
                }, null);
            }
            finally
            {
                // Runs on success and failure alike, so the temporary folder never outlives the
                // call unless its deletion itself fails.
                if (Directory.Exists(extractRoot))
                    Directory.Delete(extractRoot, true);
            }
        }

        /// <summary>
        /// Moves rather than copies the top-level files and folders of sourceDir into destDir,
        /// replacing same-named entries; the source is emptied and subfolders move whole.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string destDir)
        {
            Directory.CreateDirectory(destDir);

            foreach (string file in Directory.GetFiles(sourceDir))
            {
                string destFile = Path.Combine(destDir, Path.GetFileName(file));

                if (File.Exists(destFile))
                    File.Delete(destFile);

                File.Move(file, destFile);
            }

            foreach (string directory in Directory.GetDirectories(sourceDir))
            {
                string destDirectory = Path.Combine(destDir, Path.GetFileName(directory));

                if (Directory.Exists(destDirectory))
                    Directory.Delete(destDirectory, true);

                Directory.Move(directory, destDirectory);
            }
        }

        /// <summary>
        /// Deletes a file if present and ignores every error, so cleanup never fails the
        /// surrounding step.
        /// </summary>
        private static void SafeDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes ".part0" through ".part(count-1)"; missing parts are skipped.
        /// </summary>
        private static void CleanupZipParts(string tempZip, int count)
        {
            for (int i = 0; i < count; i++)
                SafeDelete(tempZip + ".part" + i);
        }

        /// <summary>
        /// For an update, defers to GetFilesMissing(true). Otherwise downloads the checksum list,
        /// whose '|'-separated entries hold path=size=md5, and keeps only the files whose local
        /// copy is missing or differs in size or MD5.
        /// </summary>
        private Tuple<FileGame[], string[], int> GetFiles(bool IsUptade)
        {
            string result = string.Empty;

            if (IsUptade)
            {
                return GetFilesMissing(true);
            }

            WebClient w = new WebClient();
            w.Encoding = Encoding.UTF8;
            // The whole list is fetched as one UTF-8 string.
            result = w.DownloadString(Configuration.ChecksumHostName);

            var fileWork = new List<FileGame>();
            // The array is reused: each entry is replaced by its local path, so the second tuple
            // item lists every entry's local path.
            var urls = result.Split('|');

            int indexFilesAlreadyDownload = 0;

            for (int i = 0; i < urls.Length; i++)
            {
                // An empty response splits into one empty entry; this stops before it is parsed.
                if (result.Equals(""))
                    break;

                var filesInfos = urls[i].Split('=');
                string file = filesInfos[0];
                // Plain concatenation, so either PathGame must end with a separator or the listed
                // path must start with one.
                string pathLocalFile = Configuration.PathGame + file;

                if (!IsPathInside(pathLocalFile, Configuration.PathGame))
                    throw new IOException("Chemin invalide: " + file);

                // Written even for files that are already present, so the returned array covers
                // every entry.
                urls[i] = pathLocalFile;

                if (IsUptade)
                {
                    Size += long.Parse(filesInfos[1]);
                }
                else if (File.Exists(pathLocalFile))
                {
                    var fso = new FileSystemObject();
                    long size = (long)fso.GetFile(pathLocalFile.ToString()).Size;

                    string fileHashMd5 = "";

                    using (var md5 = MD5.Create())
                    {
                        using (var stream = File.OpenRead(pathLocalFile))
                        {
                            var hash2 = md5.ComputeHash(stream);
                            fileHashMd5 = BitConverter.ToString(hash2)
                                .Replace("-", "")
                                .ToLowerInvariant();

                            // Both the size and the MD5 must match for the local file to be kept;
                            // its bytes then count as already downloaded.
                            if (filesInfos[1] == size.ToString() && fileHashMd5 == filesInfos[2])
                            {
                                SizeAlreadyDownloaded += long.Parse(filesInfos[1]);
                                indexFilesAlreadyDownload++;
                                continue;
                            }
                        }
                    }
                }

                // The remote URL is DownloadHostName followed by the path with forward slashes; an
                // entry with no MD5 field gets an empty Md5.
                Uri uri = new Uri(Configuration.DownloadHostName + file.Replace("\\", "/"));
                fileWork.Add(new FileGame()
                {
                    PathRemote = uri,
                    PathLocal = pathLocalFile,
                    Size = long.Parse(filesInfos[1]),
                    RelativePath = file.Replace("\\", "/"),
                    Md5 = filesInfos.Length > 2 ? filesInfos[2] : string.Empty
                });
            }

            // The third item is the count of files already in place, which the caller stores in
            // FilesDownloaded.
            return Tuple.Create(fileWork.ToArray(), urls, indexFilesAlreadyDownload);
        }

        /// <summary>
        /// Resets the byte counters, downloads the checksum list, and returns files whose local
        /// copy is missing or whose MD5 differs, comparing only the hash. Each entry must have
        /// path, size and MD5 fields. The second tuple item holds the missing files' sizes and the
        /// third is always 0.
        /// </summary>
        private Tuple<FileGame[], string[], int> GetFilesMissing(bool isUpdate = false)
        {
            SizeAlreadyDownloaded = 0;
            Size = 0;

            WebClient w = new WebClient();
            w.Encoding = Encoding.UTF8;

            string result = w.DownloadString(Configuration.ChecksumHostName);
            var fileWork = new List<FileGame>();
            var urls = result.Split('|');

            // The entry count is fixed before the loop, so the progress text has a stable
            // denominator.
            int minution = urls.Length;
            var fileSizes = new List<string>();

            for (int i = 0; i < minution; i++)
            {
                var filesInfos = urls[i].Split('=');
                string file = filesInfos[0];
                string fileSize = filesInfos[1];
                string fileHashMd5 = filesInfos[2];
                string pathLocalFile = Configuration.PathGame + file;

                if (!IsPathInside(pathLocalFile, Configuration.PathGame))
                    throw new IOException("Chemin invalide: " + file);

                urls[i] = pathLocalFile;

                if (isUpdate == true)
                {
                    // The percent is computed before the entry is checked: entry 5 of 20 shows 25
                    // %, and the last entry shows 95 %.
                    CheckFileChanged?.Invoke(new List<string>()
                    {
                        "Calcul des modifications de la mise à jour",
                        string.Format(" {0}/{1}  -  {2} %", i, minution, (int)(100.0 / minution * i))
                    }, null);
                }
                else
                {
                    CheckFileChanged?.Invoke(new List<string>()
                    {
                        "Vérification des fichiers en cours",
                        string.Format(" {0}/{1}  -  {2} %", i, minution, (int)(100.0 / minution * i))
                    }, null);
                }

                if (File.Exists(pathLocalFile))
                {
                    using (var md5 = MD5.Create())
                    {
                        using (var stream = File.OpenRead(pathLocalFile))
                        {
                            var hash = md5.ComputeHash(stream);
                            string fileHashMd5LocalFile = BitConverter.ToString(hash)
                                .Replace("-", "")
                                .ToLowerInvariant();

                            // The listed hash is lowercased before comparison, so uppercase hex in
                            // the list still matches.
                            if (fileHashMd5.ToLowerInvariant() == fileHashMd5LocalFile)
                                continue;
                        }
                    }
                }

                // Only files needing download add to Size, so Size here is the byte total of
                // missing or changed files.
                Size += long.Parse(filesInfos[1]);
                fileSizes.Add(filesInfos[1]);

                fileWork.Add(new FileGame()
                {
                    PathRemote = new Uri(Configuration.DownloadHostName + file.Replace("\\", "/")),
                    RelativePath = file.Replace("\\", "/"),
                    Md5 = fileHashMd5,
                    PathLocal = pathLocalFile,
                    Size = long.Parse(filesInfos[1])
                });
            }

            // The third item is 0 because files already in place are not counted here.
            return Tuple.Create(fileWork.ToArray(), fileSizes.ToArray(), 0);
        }

        /// <summary>
        /// Forwards a timer tick as a speed event, passing the timer's sender through as the sender
        /// instead of a progress list.
        /// </summary>
        public void SpeedStatsTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            DownloadSpeedChanged?.Invoke(sender, null);
        }

        /// <summary>
        /// Lets other code raise DownloadCompleted; no method shown here calls it.
        /// </summary>
        public void RaiseEventCompleted()
        {
            DownloadCompleted?.Invoke(this, null);
        }
    }
}
