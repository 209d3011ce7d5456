using System;
using System.Collections.Generic;
using MileLix.Contracts.Interfaces;

namespace MileLix.Launcher.ExcelBridge
{
    /// <summary>
    /// Late-binding bridge into Excel through dynamic dispatch only. Never returns a
    /// COM-wrapped object to the caller; everything is marshalled into plain C# primitives.
    /// </summary>
    public partial class ExcelBridgeService : IExcelBridge
    {
        /// <summary>
        /// Best-effort: activation must come before selecting, because Range.Select only works on
        /// the active sheet.
        /// </summary>
        private static void RestoreSheetAndSelection(dynamic originalSheet, string selectionAddress)
        {
            if (originalSheet == null) return;

            object selObj = null;
            try
            {
                dynamic ws = originalSheet;
                ws.Activate();

                if (!string.IsNullOrEmpty(selectionAddress))
                {
                    dynamic r = ws.Range(selectionAddress);
                    selObj = r;
                    r.Select();
                }
            }
            catch (Exception)
            {
                // best-effort
            }
            finally
            {
                // The selected range is released here; the sheet itself belongs to the caller and
                // is left alone.
                ComCleanup.Release(selObj);
            }
        }

        public object[,] GetRangeValues(string worksheet, string range)
        {
            object sheetObj = null;
            object rangeObj = null;
            object workbookObj = null;

            try
            {
                dynamic r = GetRange(worksheet, range, out sheetObj, out workbookObj);
                rangeObj = r;
                // A missing range yields an empty 0x0 grid rather than null, matching the failure
                // path.
                if (r == null) return new object[0, 0];

                // Value2 is a 2-D array for a multi-cell range and a single scalar (possibly null)
                // for one cell, so both shapes are handled below.
                object val = r.Value2;

                if (val is object[,] twoD)
                {
                    return NormalizeTo0Based(twoD);
                }

                // single-cell
                return new object[,] { { val } };
            }
            catch (Exception)
            {
                return new object[0, 0];
            }
            finally
            {
                // Every COM reference taken here is released even when an exception escapes or an
                // early return runs.
                ComCleanup.Release(rangeObj);
                ComCleanup.Release(sheetObj);
                ComCleanup.Release(workbookObj);
            }
        }

        /// <summary>
        /// Excel returns Array(1..rows, 1..cols) — 1-based. This helper rebuilds
        /// any such array into a 0-based [0..rows-1, 0..cols-1] result.
        /// </summary>
        private static object[,] NormalizeTo0Based(object[,] src)
        {
            // Value2 arrays from Excel are 1-based, so a 2x3 range arrives as [1..2, 1..3];
            // copying with the lower bounds as offsets yields [0..1, 0..2] holding the same
            // values.
            int lb0 = src.GetLowerBound(0);
            int lb1 = src.GetLowerBound(1);
            // A grid that is already 0-based is handed back as the same instance, not a copy.
            if (lb0 == 0 && lb1 == 0) return src; // already 0-based

            int rows = src.GetLength(0);
            int cols = src.GetLength(1);
            object[,] dst = new object[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    dst[r, c] = src[r + lb0, c + lb1];
            return dst;
        }

        /// <summary>
        /// Reads the worksheet names of the active workbook so the caller can resolve names to positions. Keeps in sync with Sheets ordering.
        /// </summary>
        /// <returns>String array ordered by Sheets(i) starting at 1.</returns>
        public string[] GetWorksheetNames()
        {
            object workbookObj = null;
            object sheets = null;

            try
            {
                dynamic workbook = App.ActiveWorkbook;
                workbookObj = workbook;
                
                if (workbook == null) return new string[0];
                
                dynamic sheetCollection = workbook.Sheets;
                sheets = sheetCollection;
                
                var names = new List<string>();
                
                // Iterate by index; skip nulls
                for (int i = 1; i <= sheetCollection.Count; i++)
                {
                    object ws = null;
                    try
                    {
                        dynamic current = sheetCollection[i];
                        ws = current;
                        if (current != null)
                        {
                            names.Add(current.Name);
                        }
                    }
                    finally
                    {
                        // Each sheet is released per iteration so references do not pile up across
                        // large workbooks.
                        ComCleanup.Release(ws);
                    }
                }
                
                return names.ToArray();
            }
            catch (Exception)
            {
                return new string[0];
            }
            finally
            {
                ComCleanup.Release(sheets);
                ComCleanup.Release(workbookObj);
            }
        }

        /// <summary>
        /// Returns the 1-based Excel Sheets index of the named worksheet in the active workbook, or -1 on failure.
        /// </summary>
        public int GetWorksheetPosition(string worksheetName)
        {
            object workbookObj = null;
            object sheet = null;

            try
            {
                dynamic workbook = App.ActiveWorkbook;
                workbookObj = workbook;
                
                dynamic ws = GetSheet(workbook, worksheetName);
                sheet = ws;
                
                // Any failure, including a name that cannot be resolved, lands in the catch and
                // returns -1.
                return ws.Index;
            }
            catch (Exception)
            {
                return -1;
            }
            finally
            {
                ComCleanup.Release(sheet);
                ComCleanup.Release(workbookObj);
            }
        }
    }
}
