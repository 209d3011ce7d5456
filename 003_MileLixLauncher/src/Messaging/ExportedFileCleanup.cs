/*
 * Removes the files that export checks look for when a project is restarted, so those checks
 * cannot pass on files from an earlier attempt. FileNameOf extracts the expected file name from an
 * ExportedFileMatches validator. DeleteExports takes those names and refuses to act unless the
 * project folder is the session folder. It resolves each name with
 * ExportedFileInspector.ResolveInFolder, skips protected session files and deletes the files that
 * exist. Problems with each file are logged and skipped rather than thrown.
 */
using MileLix.ExamEngine.Ooxml;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MileLix.Launcher.Messaging
{
    // Sweep CalveVan leaves behind on Restart: exported files.
    internal static class ExportedFileCleanup
    {
        public const string ValidatorTypeName = "ExportedFileMatches";

        /// <summary>
        /// The type check trims and ignores case, so " exportedfilematches " matches. expected must
        /// be a JObject with a scalar fileName; numbers are formatted with the invariant culture,
        /// so 1.5 gives "1.5". A blank value gives null.
        /// </summary>
        public static string FileNameOf(string validatorType, object expected)
        {
            if (!string.Equals(validatorType?.Trim(), ValidatorTypeName, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            object raw = (expected as JObject)?["fileName"] is JValue value ? value.Value : null;
            if (raw == null)
            {
                return null;
            }
            string text = (raw as IFormattable)?.ToString(null, CultureInfo.InvariantCulture) ?? raw.ToString();
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }

        public static List<string> DeleteExports(
            string folder, string sessionFolder, IEnumerable<string> fileNames,
            IEnumerable<string> protectedNames, Action<string> log)
        {
            var deleted = new List<string>();
            // Blank names are dropped, and names differing only in case, such as "Report.pdf" and
            // "report.PDF", are handled once.
            var names = (fileNames ?? Enumerable.Empty<string>())
                .Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (names.Count == 0)
            {
                return deleted;
            }
            if (!SameFolder(folder, sessionFolder))
            {
                Log(log, "[Restart] Exported files not deleted: the project's folder '" + folder
                    + "' is not the session folder '" + sessionFolder + "'.");
                return deleted;
            }
            var protectedSet = new HashSet<string>(
                (protectedNames ?? Enumerable.Empty<string>()).Where(n => !string.IsNullOrWhiteSpace(n)),
                StringComparer.OrdinalIgnoreCase);
            foreach (string name in names)
            {
                string path;
                try
                {
                    // A null path comes with a reason in why, which goes into the log. An
                    // exception thrown while resolving is logged the same way and skips only that
                    // name.
                    path = ExportedFileInspector.ResolveInFolder(folder, name, out string why);
                    if (path == null)
                    {
                        Log(log, "[Restart] Exported file '" + name + "' not deleted: " + why + ".");
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    Log(log, "[Restart] Exported file '" + name + "' not deleted: " + ex.Message);
                    continue;
                }
                // The resolved file name is checked, not the raw name, so a session file reached
                // through a different spelling is still protected.
                if (protectedSet.Contains(Path.GetFileName(path)))
                {
                    Log(log, "[Restart] '" + name + "' is a session file (a working copy or the session state), never deleted as an export.");
                    continue;
                }
                try
                {
                    // A file that is already gone is skipped silently and is not added to the
                    // returned list.
                    if (!File.Exists(path))
                    {
                        continue;
                    }
                    File.Delete(path);
                    deleted.Add(path);
                    Log(log, "[Restart] Deleted the exported file '" + path + "' (an " + ValidatorTypeName + " check of the project looks for it).");
                }
                catch (Exception ex)
                {
                    Log(log, "[Restart] Could not delete the exported file '" + path + "'; it stays and an export check can still find it: " + ex.Message);
                }
            }
            return deleted;
        }

        /// <summary>
        /// Compares full paths case-insensitively with trailing separators removed, so "C:\Work\"
        /// equals "c:\work". A blank path, or one that GetFullPath rejects, counts as a different
        /// folder.
        /// </summary>
        private static bool SameFolder(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            {
                return false;
            }
            try
            {
                string x = Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string y = Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Exceptions thrown by the log callback are swallowed so that logging cannot stop the
        /// sweep.
        /// </summary>
        private static void Log(Action<string> log, string message)
        {
            try { log?.Invoke(message); } catch { }
        }
    }
}
