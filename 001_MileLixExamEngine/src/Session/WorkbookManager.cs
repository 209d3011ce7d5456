/*
 * Manages a project's working workbook inside a folder the caller supplies, named after the
 * project with either an .xlsm or an .xlsx extension. The other methods all find the file through
 * GetWorkingPath: an existing .xlsm wins, and otherwise the .xlsx path is returned whether or not
 * that file exists. PrepareWorkbook copies a template in and removes the copy with the other
 * extension, so that lookup stays unambiguous. ResetWorkbook deletes the current copy and then
 * prepares it again, and BackupWorkbook copies the current copy into a backups subfolder.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using MileLix.Contracts.Interfaces;

namespace MileLix.ExamEngine.Session
{
    public class WorkbookManager
    {
        public string PrepareWorkbook(string templatePath, string workingDir, string projectId)
        {
            if (string.IsNullOrWhiteSpace(templatePath))
                throw new ArgumentNullException(nameof(templatePath));
            
            if (string.IsNullOrWhiteSpace(workingDir))
                throw new ArgumentNullException(nameof(workingDir));
            
            if (string.IsNullOrWhiteSpace(projectId))
                throw new ArgumentNullException(nameof(projectId));

            if (!File.Exists(templatePath))
                throw new FileNotFoundException("Workbook template not found.", templatePath);

            Directory.CreateDirectory(workingDir);

            string destinationPath = GetWorkingPath(workingDir, projectId);
            // Holds the path GetWorkingPath found before the copy, so a leftover file with the
            // other extension can be deleted afterwards.
            string previousPath = destinationPath;

            // Keep the template's own extension so the working copy is opened as
            // the right kind of workbook (macro-enabled .xlsm vs plain .xlsx).
            // GetWorkingPath defaults to .xlsx when nothing is there yet, so swap
            // it to match the template.
            string templateExt = Path.GetExtension(templatePath);
            // A template with no extension keeps the path that was found, so an existing P1.xlsm
            // would be overwritten with that template's content.
            if (!string.IsNullOrEmpty(templateExt))
            {
                string dir = Path.GetDirectoryName(destinationPath);
                string name = Path.GetFileNameWithoutExtension(destinationPath);
                destinationPath = Path.Combine(dir, name + templateExt);
            }

            // For example, an .xlsx template while P1.xlsm exists: previousPath is P1.xlsm, the
            // copy goes to P1.xlsx, and P1.xlsm is then deleted.
            File.Copy(templatePath, destinationPath, true);

            // Remove a working copy of the other kind so GetWorkingPath returns the new one.
            if (!string.Equals(previousPath, destinationPath, StringComparison.OrdinalIgnoreCase) && File.Exists(previousPath))
                File.Delete(previousPath);

            return destinationPath;
        }

        public string GetWorkingPath(string workingDir, string projectId)
        {
            if (string.IsNullOrWhiteSpace(workingDir))
                throw new ArgumentNullException(nameof(workingDir));
            
            if (string.IsNullOrWhiteSpace(projectId))
                throw new ArgumentNullException(nameof(projectId));

            // Prefer a macro-enabled working copy if one was prepared.
            string xlsmPath = Path.Combine(workingDir, projectId + ".xlsm");
            if (File.Exists(xlsmPath))
                return xlsmPath;

            return Path.Combine(workingDir, projectId + ".xlsx");
        }

        public string ResetWorkbook(string templatePath, string workingDir, string projectId)
        {
            if (string.IsNullOrWhiteSpace(templatePath))
                throw new ArgumentNullException(nameof(templatePath));
            
            if (string.IsNullOrWhiteSpace(workingDir))
                throw new ArgumentNullException(nameof(workingDir));
            
            if (string.IsNullOrWhiteSpace(projectId))
                throw new ArgumentNullException(nameof(projectId));

            // Only the copy that GetWorkingPath finds is deleted. If that file is locked, the
            // method throws InvalidOperationException naming the path, and no new copy is made.
            string workingPath = GetWorkingPath(workingDir, projectId);

            if (File.Exists(workingPath))
            {
                try
                {
                    File.Delete(workingPath);
                }
                catch (IOException ex)
                {
                    throw new InvalidOperationException(
                        $"Could not delete working copy '{workingPath}'. The file may be in use by Excel: {ex.Message}", ex);
                }
            }

            return PrepareWorkbook(templatePath, workingDir, projectId);
        }

        public string BackupWorkbook(string workingDir, string projectId)
        {
            if (string.IsNullOrWhiteSpace(workingDir))
                throw new ArgumentNullException(nameof(workingDir));
            
            if (string.IsNullOrWhiteSpace(projectId))
                throw new ArgumentNullException(nameof(projectId));

            string sourceWorkingPath = GetWorkingPath(workingDir, projectId);

            // With no working copy there is nothing to back up, so null is returned instead of a
            // path.
            if (!File.Exists(sourceWorkingPath))
                return null;

            string backupDir = Path.Combine(workingDir, "backups");
            Directory.CreateDirectory(backupDir);

            // The timestamp is in UTC and counts whole seconds. Because overwrite is off, a second
            // backup of the same project within the same second hits the existing file and comes
            // back as InvalidOperationException.
            string timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
            string extension = Path.GetExtension(sourceWorkingPath);
            
            // For example, project P1 with an .xlsm copy gives backups/P1_<timestamp>.xlsm, which
            // keeps the macro-enabled extension.
            string backupFileName = projectId + "_" + timestamp + extension;
            string backupPath = Path.Combine(backupDir, backupFileName);

            try
            {
                File.Copy(sourceWorkingPath, backupPath, false);
                return backupPath;
            }
            catch (IOException ex)
            {
                throw new InvalidOperationException($"Failed to create backup of workbook: {ex.Message}", ex);
            }
        }
    }
}
