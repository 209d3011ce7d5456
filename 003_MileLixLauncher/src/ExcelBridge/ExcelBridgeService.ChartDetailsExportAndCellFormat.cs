/*
 * Reads three kinds of information about the candidate's workbook: chart details from the XML of a
 * saved copy, a file exported beside the workbook, and format properties of a live range. The two
 * COM-based methods release the COM objects they obtain in finally blocks. They also report
 * failures through an Error field on the returned object instead of throwing.
 */
namespace MileLix.Launcher.ExcelBridge {
    using System.Collections.Generic;
    using System;
    using System.IO;
    using System.Linq;
    using MileLix.Contracts.DTOs;
    using MileLix.Contracts.Interfaces;
    using MileLix.ExamEngine.Ooxml;

    public partial class ExcelBridgeService : IExcelBridge {
        public List<ChartDetailInfo> GetChartDetails(string worksheet) {
            // The label names this call for ReadFromSavedCopy, and the reader receives the copy
            // together with the worksheet name.
            return ReadFromSavedCopy(
                "GetChartDetails(" + worksheet + ")",
                copy => ChartDetailXmlReader.Read(copy, worksheet)
            );
        }


        /// <summary>
        /// Inspects a file the candidate exported into the project workbook's folder.
        /// </summary>
        public ExportedFileInfo GetExportedFile(string fileName) {
            // FileName is set first so every early-return error still names the requested file.
            ExportedFileInfo info = new ExportedFileInfo { FileName = fileName };
            // trusting the bare name would let fileName="..\\..\\autoexec.bat" escape the workbook's folder
            if (!ExportedFileInspector.IsPlainFileName(fileName)) {
                info.Error = "not a plain file name";
                return info;
            }

            string folder;
            dynamic workbook = null;
            try {
                workbook = this.GetProjectWorkbook();
                if (workbook == null) {
                    info.Error = ProjectWorkbookMissing();
                    return info;
                }
                // The path is read inside the try so the workbook reference is released before any
                // file work; an unsaved workbook yields an empty path, handled below.
                folder = (string)workbook.Path;
            } catch (Exception ex) {
                info.Error = "the workbook's folder: " + ex.Message;
                return info;
            } finally {
                ComCleanup.Release(workbook);
            }
            if (string.IsNullOrWhiteSpace(folder)) {
                info.Error = "the workbook has not been saved to a folder";
                return info;
            }

            try {
                string whyNot;
                // A null result comes with the reason in whyNot.
                string path = ExportedFileInspector.ResolveInFolder(folder, fileName, out whyNot);
                if (path == null) {
                    info.Error = whyNot;
                    // The folder is normalised here, so "C:\Exams\" is reported as "C:\Exams"; the
                    // catch below reports it unchanged.
                    info.Folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    return info;
                }
                // On success the inspector's own result is returned, not the info built above.
                return ExportedFileInspector.Inspect(path);
            } catch (Exception ex) {
                info.Error = ex.Message;
                info.Folder = folder;
                return info;
            }
        }


        /// <summary>
        /// Reads the requested format properties of a range in the open workbook; a failure on one
        /// property is recorded for that property alone.
        /// </summary>
        public CellFormatInfo GetCellFormat(string worksheet, string range, IList<string> properties) {
            CellFormatInfo info = new CellFormatInfo { Address = range };

            dynamic rng = null, workbook = null;
            object sheet = null;
            try {
                // The sheet and workbook come back as out parameters only so the finally block can
                // release them.
                rng = this.GetRange(worksheet, range, out sheet, out workbook);
                if (rng == null) { info.Error = "no active workbook"; return info; }

                info.Address = PlainAddress(rng);
                // CountLarge is used for ranges too large for Count, and a failed read leaves
                // CellCount at 0.
                info.CellCount = TryLong(() => Convert.ToInt64(rng.CountLarge)).GetValueOrDefault();

                // A null list yields no values, and names differing only in case, such as "Bold"
                // and "bold", are read once.
                foreach (string property in (properties ?? new List<string>()).Distinct(StringComparer.OrdinalIgnoreCase)) {
                    try {
                        string raw = this.ReadFormatProperty(workbook, rng, property);
                        // Null means the name is not recognised, and the error is recorded for
                        // that property alone.
                        if (raw == null) { info.Errors[property] = "unknown property"; continue; }
                        info.Values[property] = raw;
                    } catch (Exception ex) {
                        info.Errors[property] = ex.Message;
                    }
                }

                return info;
            } catch (Exception ex) {
                info.Error = ex.Message;
                return info;
            } finally {
                ComCleanup.Release(rng);
                ComCleanup.Release(sheet);
                ComCleanup.Release(workbook);
            }
        }

        /// <summary>
        /// Any exception from the delegate becomes null.
        /// </summary>
        private static long? TryLong(Func<long> read) {
            try { return read(); } catch { return null; }
        }
    }
}
