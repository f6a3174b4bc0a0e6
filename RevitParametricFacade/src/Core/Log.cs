/*
 * Appends time-stamped lines to a text file next to the executing assembly, or in the temp folder
 * if that path cannot be built. Every write is serialised by one lock, and failures are swallowed
 * so callers never see an exception. Before each append, a file over 600,000 bytes is renamed to
 * .old, replacing any previous one, or deleted if the rename fails.
 */
using System;
using System.IO;
using System.Reflection;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Timestamped text log beside the add-in assembly (or in the temp folder),
    /// rolled over to a single ".old" file once it passes about 600 KB.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Resolved on first use and cached for the life of the process.
        /// </summary>
        private static string file;
        private static readonly object sync = new object();

        private static string LogFile
        {
            get
            {
                if (file == null)
                {
                    try
                    {
                        file = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".", "pelvatra-log.txt");
                    }
                    catch
                    {
                        file = Path.Combine(Path.GetTempPath(), "pelvatra-log.txt");
                    }
                }
                return file;
            }
        }

        public static void Write(string msg)
        {
            lock (sync)
            {
                try
                {
                    FileInfo info = new FileInfo(LogFile);
                    // Checked on every write; at 600,001 bytes the rollover runs before the new
                    // line is added.
                    if (info.Exists && info.Length > 600000L)
                    {
                        try
                        {
                            File.Delete(LogFile + ".old");
                            File.Move(LogFile, LogFile + ".old");
                        }
                        catch
                        {
                            File.Delete(LogFile);
                        }
                    }
                    // The stamp holds the time of day only, with no date.
                    File.AppendAllText(LogFile, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + msg + Environment.NewLine);
                }
                catch { }
            }
        }
    }
}
