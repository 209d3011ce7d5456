using System;
using System.IO;

namespace MileLix.Launcher.Messaging
{
    public partial class LauncherMessageHandler
    {
        // Best-effort readers for the engine's task data (field names: number/title/domain/points/
        // validators); each falls back to a default when a field is missing or of another type.
        private static int TaskNumber(dynamic task, int ti) { try { return (int)task.number; } catch { return ti + 1; } }
        private static string TaskTitle(dynamic task) { try { return (string)task.title ?? "Unknown"; } catch { return "Unknown"; } }
        private static string TaskDomain(dynamic task) { try { return (string)task.domain ?? "Unknown"; } catch { return "Unknown"; } }
        private static int TaskPoints(dynamic task) {
            if (task == null) return 0;
            try { return (int)task.points; } catch { }
            // Used when the task has no points field of its own; validators lacking points add
            // zero, and a validators value that is not an object array gives 0.
            try { int pts = 0; foreach (dynamic g in (object[])task.validators) { try { pts += (int)g.points; } catch { } } return pts; } catch { return 0; }
        }
        /// <summary>
        /// A null session directory yields just the bare file name.
        /// </summary>
        private string WorkingCopyPath(int pi) { return Path.Combine(_sessionDir ?? "", WorkingCopyName(pi)); }

        /// <summary>
        /// Per-project working-copy name under the per-session directory: the project id with
        /// characters illegal in a file name replaced by underscores ("project-N" when empty),
        /// plus the extension of the project's workbookTemplatePath (".xlsx" by default); an id
        /// shared with another project gets the project number appended, keeping working-copy
        /// paths project-unique.
        /// </summary>
        private string WorkingCopyName(int pi) {
            // A cached name is returned as is, with nothing checking it still matches the
            // project's current id or template.
            if (_workingCopyNames.TryGetValue(pi, out string cached) && !string.IsNullOrEmpty(cached)) return cached;
            string templatePath = null;
            try { templatePath = ((dynamic)_projects[pi]).workbookTemplatePath as string; } catch { }
            string ext = string.IsNullOrEmpty(templatePath) ? null : Path.GetExtension(templatePath);
            if (string.IsNullOrEmpty(ext)) ext = ".xlsx";
            string rawId = ProjectId(pi);
            char[] chars = rawId.ToCharArray();
            char[] bad = Path.GetInvalidFileNameChars();
            for (int c = 0; c < chars.Length; c++) if (Array.IndexOf(bad, chars[c]) >= 0) chars[c] = '_';
            string cleaned = new string(chars).Trim();
            // An id made only of spaces trims to empty, e.g. project index 2 becomes "project-3".
            if (string.IsNullOrEmpty(cleaned)) cleaned = string.Format("project-{0}", pi + 1);
            for (int s = 0; s < _projects.Length; s++) {
                if (s == pi) continue;
                // Only the raw id is compared, so two ids that differ only in characters replaced
                // by underscores both map to the same name with no number suffix; duplicate ids
                // compare case-insensitively, e.g. "Budget" and "budget" both get "-N" appended.
                if (string.Equals(ProjectId(s), rawId, StringComparison.OrdinalIgnoreCase)) { cleaned = cleaned + string.Format("-{0}", pi + 1); break; }
            }
            return cleaned + ext;
        }
    }
}
