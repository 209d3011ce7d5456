using System;
using System.Collections.Generic;
using System.Globalization;
using MileLix.Contracts.DTOs;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using MileLix.Contracts.Interfaces;

namespace MileLix.Launcher.ExcelBridge
{
    public partial class ExcelBridgeService : IExcelBridge
    {
        /// <summary>
        /// Stabilește tipul real (Duplicate sau Unique) al regulilor de format condiționat primite,
        /// citindu-l dintr-o copie salvată a workbook-ului; toate celelalte proprietăți rămân
        /// preluate din modelul de obiecte.
        /// </summary>
        private void ResolveUniqueOrDuplicateFromFile(string worksheet, List<KeyValuePair<ConditionalFormatInfo, int?>> rules)
        {
            if (rules == null || rules.Count == 0)
                return;

            string error;
            var path = SaveTemporaryCopy(out error);
            if (path == null)
            {
                LauncherLog.Write("[Bridge] CF on '" + worksheet + "': Duplicate or Unique not known (no saved copy: " + error + ")");
                return;
            }
            try
            {
                const string unique = "uniqueValues";
                const string duplicate = "duplicateValues";
                // Only Duplicate/Unique rules from the file take part. Other rule types on the
                // same range would otherwise change the count and the uniform-type check.
                var copyRules = MileLix.ExamEngine.Ooxml.ConditionalFormatXmlReader.ReadRules(path, worksheet)
                    .Where(f => f.Type == duplicate || f.Type == unique).ToList();

                foreach (var pair in rules)
                {
                    var rule = pair.Key;
                    var key = MileLix.ExamEngine.Ooxml.ConditionalFormatXmlReader.NormalizeSqref(rule.AppliesTo);
                    // An empty normalized range matches nothing. Rules without a range therefore
                    // always end up in the "not found" log.
                    var sameRange = key.Length == 0
                        ? new List<MileLix.ExamEngine.Ooxml.ConditionalFormatXmlReader.FileRule>()
                        : copyRules.Where(f => MileLix.ExamEngine.Ooxml.ConditionalFormatXmlReader.NormalizeSqref(f.Sqref) == key).ToList();
                    // A rule is matched by priority first. Without a priority, or with no match,
                    // it falls back to the first rule on the range only when every rule there has
                    // the same type, so the answer is the same whichever one is picked.
                    var r = pair.Value != null ? sameRange.FirstOrDefault(f => f.Priority == pair.Value.Value) : null;
                    if (r == null && sameRange.Count > 0 && sameRange.All(f => f.Type == sameRange[0].Type))
                        r = sameRange[0];
                    if (r == null)
                    {
                        LauncherLog.Write("[Bridge] CF rule on " + (rule.AppliesTo ?? "?") + " (priority " +
                            (pair.Value != null ? pair.Value.Value.ToString(CultureInfo.InvariantCulture) : "?") +
                            "): " + string.Format("Duplicate or Unique not found in the saved copy ({0} Duplicate/Unique rule(s) on that range)", sameRange.Count));
                        continue;
                    }
                    // The file's "duplicateValues" maps to "DuplicateValues"; anything else here
                    // can only be "uniqueValues".
                    rule.Type = r.Type == duplicate ? "DuplicateValues" : "UniqueValues";
                    LauncherLog.Write(string.Format("[Bridge] CF rule on {0}: {1} (from the saved copy, priority {2})", rule.AppliesTo, rule.Type, r.Priority));
                }
                return;
            }
            catch (Exception fileException)
            {
                LauncherLog.Write("[Bridge] CF on '" + worksheet + "': Duplicate or Unique not known (saved copy unreadable: " + fileException.Message + ")");
            }
            finally
            {
                // This runs on success, on failure and on early return, so a non-shared copy is
                // always deleted once it has been read.
                ReleaseTemporaryCopy(path);
            }
        }

        /// <summary>
        /// Pentru regulile Expression preia formula din copia salvată a workbook-ului, atunci când
        /// pe intervalul regulii copia are o singură formulă.
        /// </summary>
        private void AnchorExpressionFormulasFromFile(string worksheet, List<ConditionalFormatInfo> rules)
        {
            // Without any Expression rule no copy is saved, since a save costs time.
            if (rules == null || !rules.Any(r => string.Equals(r.Type, "Expression", StringComparison.OrdinalIgnoreCase)))
                return;

            string error;
            var path = SaveTemporaryCopy(out error);
            // Unlike the Duplicate/Unique path, a failed save here is silent, and the formulas
            // from the object model stay.
            if (path == null)
                return;
            try
            {
                var copyRules = MileLix.ExamEngine.Ooxml.ConditionalFormatXmlReader.ReadExpressionRules(path, worksheet);
                foreach (var rule in rules)
                {
                    if (!string.Equals(rule.Type, "Expression", StringComparison.OrdinalIgnoreCase) || String.IsNullOrEmpty(rule.AppliesTo))
                        continue;
                    var key = MileLix.ExamEngine.Ooxml.ConditionalFormatXmlReader.NormalizeSqref(rule.AppliesTo);
                    // O singură formulă în copie pe interval: e cea a regulii. Mai multe
                    // formule: nu se știe care e cea a regulii curente - rămâne cea deja luată
                    // din modelul de obiecte.
                    var sameRange = copyRules.Where(f => MileLix.ExamEngine.Ooxml.ConditionalFormatXmlReader.NormalizeSqref(f.Sqref) == key).ToList();
                    // When there are zero or several formulas on the range, the rule keeps Value1
                    // from the object model and FormulaFromFile stays unchanged.
                    if (sameRange.Count == 1)
                    {
                        rule.Value1 = sameRange[0].Formula;
                        rule.FormulaFromFile = true;
                    }
                }
            }
            catch (Exception)
            {
                // copia nu se lasă citită: rămâne ce s-a luat din modelul de obiecte
            }
            finally
            {
                ReleaseTemporaryCopy(path);
            }
        }

        /// <summary>
        /// Salvează pe disc o copie temporară a workbook-ului deschis cu SaveCopyAs(). Într-un
        /// scop de partajare activ refolosește copia partajată, dacă workbook-ul nu s-a schimbat.
        /// null cu motivul dacă nu se lasă.
        /// </summary>
        private string SaveTemporaryCopy(out string error)
        {
            error = null;
            dynamic wb = null;
            try
            {
                wb = GetProjectWorkbook();
                if (wb == null) { error = ProjectWorkbookMissing(); return null; }
                var name = TryString(() => (string)wb.Name);

                string fullName = null; DateTime? mtime = null; bool reusable = false;
                // Only a workbook that Excel reports as saved, with a readable file time and a
                // name, can reuse or become the shared copy. Unsaved edits are not in the file on
                // disk, so a copy made earlier could be stale.
                if (_sharedCopyScopes > 0)
                {
                    var saved = TryBool(() => (bool)wb.Saved) == true;
                    fullName = TryString(() => (string)wb.FullName);
                    mtime = FileWriteTimeUtc(fullName);
                    reusable = saved && mtime != null && !string.IsNullOrEmpty(name);
                    var scope = _sharedCopy;
                    // A reuse needs the same name, the same full path (case-insensitive) and the
                    // same last-write time as when the shared copy was saved. A save in between
                    // changes the file time and forces a fresh copy.
                    if (reusable && scope != null && string.Equals(scope.WorkbookName, name, StringComparison.Ordinal)
                        && string.Equals(scope.FullName, fullName, StringComparison.OrdinalIgnoreCase)
                        && scope.FileTimeUtc == mtime && File.Exists(scope.Path))
                    {
                        SavedCopiesReused++;
                        return scope.Path;
                    }
                }

                // Obligatoriu extensia fișierului de la sursă: Excel alege formatul copiei
                // după ea.
                var ext = Path.GetExtension(name ?? string.Empty);
                // A name without an extension falls back to the workbook's FileFormat. An
                // unreadable format counts as xlOpenXMLWorkbook, and any format other than
                // xlExcel8 or macro-enabled is saved as .xlsx.
                if (String.IsNullOrEmpty(ext))
                {
                    var format = TryInt(() => (int)wb.FileFormat) ?? (int)Excel.XlFileFormat.xlOpenXMLWorkbook;
                    ext = format == (int)Excel.XlFileFormat.xlExcel8 ? ".xls"
                        : format == (int)Excel.XlFileFormat.xlOpenXMLWorkbookMacroEnabled ? ".xlsm"
                        : ".xlsx";
                }
                // A fresh GUID in the file name keeps concurrent or leftover copies in the temp
                // folder from colliding.
                var path = Path.Combine(Path.GetTempPath(),
                    "certready-check-" + Guid.NewGuid().ToString("N") + ext);
                var sw = Stopwatch.StartNew();
                wb.SaveCopyAs(path);
                sw.Stop(); SavedCopiesMade++;
                PerfLog.Write("savedCopy.save", sw.Elapsed.TotalMilliseconds, "kb=" + FileKb(path));
                // Inside a sharing scope, a new copy always replaces the previous shared one, and
                // that old copy is deleted. The new copy is kept only if it passed the reuse
                // checks; otherwise the caller's release deletes it.
                if (_sharedCopyScopes > 0)
                {
                    DropSharedCopy();
                    if (reusable)
                        _sharedCopy = new SharedCopy { Path = path, WorkbookName = name,
                            FullName = fullName, FileTimeUtc = mtime };
                }
                return path;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
            finally
            {
                // The workbook COM reference is released on every path, including the early
                // returns.
                ComCleanup.Release(wb);
            }
        }

        /// <summary>Șterge copia temporară — dar nu și una partajată, pe care o ține un
        /// <see cref="ShareSavedCopies"/>.</summary>
        private void ReleaseTemporaryCopy(string path)
        {
            var scope = _sharedCopy;
            // The shared copy belongs to the open scope, so it is left on disk here. It is deleted
            // by DropSharedCopy.
            if (scope != null && string.Equals(scope.Path, path, StringComparison.OrdinalIgnoreCase))
                return;
            DeleteQuietly(path);
        }

        /// <summary>Deschide un scop în care copiile salvate ale workbook-ului se partajează
        /// între lecturi; fără scop nicio copie nu se ține minte.</summary>
        public IDisposable ShareSavedCopies()
        {
            // This counter is only ever raised here. While it is above zero, SaveTemporaryCopy
            // keeps track of a shared copy.
            _sharedCopyScopes++;
            return new SharedCopyScope(this);
        }

        /// <summary>Șterge copia partajată aflată, dacă e una.</summary>
        private void DropSharedCopy()
        {
            var scope = _sharedCopy;
            _sharedCopy = null;
            if (scope != null) DeleteQuietly(scope.Path);
        }

        private static DateTime? FileWriteTimeUtc(string path)
        {
            // A missing or unreadable file gives null, and null makes the copy not reusable.
            try { return string.IsNullOrEmpty(path) || !File.Exists(path) ? (DateTime?)null : File.GetLastWriteTimeUtc(path); }
            catch { return null; }
        }

        /// <summary>Câte copii de evaluare s-au salvat și câte s-au reutilizat din cele partajate.</summary>
        public int SavedCopiesMade { get; private set; }
        public int SavedCopiesReused { get; private set; }

        private static string FileKb(string path)
        {
            // Integer division truncates, so a 1500-byte file logs as 1 KB. A failure logs "-".
            try { return (new FileInfo(path).Length / 1024L).ToString(CultureInfo.InvariantCulture); }
            catch { return "-"; }
        }

        private static void DeleteQuietly(string path)
        {
            // Delete errors such as a locked file are swallowed, so cleanup never hides the
            // caller's result.
            try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); }
            catch (Exception) { }
        }

        /// <summary>Intervalul AutoRecover al Excel; -1 dacă nu se poate citi.</summary>
        public int GetAutoRecoverInterval()
        {
            dynamic ar = null;
            try
            {
                ar = ((dynamic)App).AutoRecover;
                // An unreadable AutoRecover setting throws, and the catch turns that into the
                // documented -1.
                return (int)ar.Time;
            }
            catch (Exception)
            {
                return -1;
            }
            finally
            {
                ComCleanup.Release(ar);
            }
        }
    }
}
