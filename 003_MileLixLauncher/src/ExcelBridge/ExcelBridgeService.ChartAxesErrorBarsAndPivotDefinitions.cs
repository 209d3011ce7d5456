/*
 * Reads chart and workbook details for the Excel bridge through two routes. Header text and axis
 * info come from live COM objects, each released in a finally block whether or not the read
 * succeeds. Error bars and pivot definitions are parsed from the OOXML of a temporary saved copy,
 * which is released afterwards. Any failure on either route returns null rather than throwing.
 */
using System;
using System.Windows.Forms;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Interfaces;

namespace MileLix.Launcher.ExcelBridge
{
    /// <summary>
    /// Implements IExcelBridge using COM Interop to drive a running Excel instance.
    /// </summary>
    public partial class ExcelBridgeService : IExcelBridge
    {
        // ---------- Header detection ----------

        /// <summary>
        /// Returns the text of the cell directly above the first cell of the
        /// given range reference, or null if the range is at row 1, the
        /// reference can't be resolved, or the cell above is empty.
        /// </summary>
        private static string ReadHeaderAbove(dynamic wb, string reference)
        {
            string sheetName, cellAddress;
            if (!TryParseSheetAddress(reference, out sheetName, out cellAddress))
                return null;

            // Multi-range references (comma-separated) — use the first segment.
            int firstComma = cellAddress.IndexOf(',');
            // Only the first area of a multi-area address is used, so "A2:A10,C2:C10" becomes
            // "A2:A10" and the header is taken from above A2.
            if (firstComma >= 0) cellAddress = cellAddress.Substring(0, firstComma);

            dynamic targetSheet = null;
            dynamic firstCell = null;
            dynamic cells = null;
            dynamic aboveCell = null;
            try
            {
                targetSheet = GetSheet(wb, sheetName);
                firstCell = targetSheet.Range[cellAddress];
                int row = (int)firstCell.Row;
                int col = (int)firstCell.Column;
                // A range starting on row 1 has no cell above it, so no header is possible.
                if (row <= 1) return null;

                cells = targetSheet.Cells;
                // Reads from the same column, one row up: a first cell at row 5, column 3 gives
                // cells[4, 3], which is C4.
                aboveCell = cells[row - 1, col];
                object val = aboveCell.Value2;
                // Value2 is converted with the invariant culture and trimmed, so numbers format
                // the same on every locale and whitespace-only cells count as empty.
                string text = val != null ? Convert.ToString(val, System.Globalization.CultureInfo.InvariantCulture).Trim() : null;
                return string.IsNullOrEmpty(text) ? null : text;
            }
            catch
            {
                return null;
            }
            finally
            {
                // Release runs in reverse order of acquisition; objects never assigned are still
                // null here.
                ComCleanup.Release(aboveCell);
                ComCleanup.Release(cells);
                ComCleanup.Release(firstCell);
                ComCleanup.Release(targetSheet);
            }
        }

        // ---------- Chart axis inspection ----------

        private AxisInfo ReadAxis(dynamic chart, int type, int group)
        {
            dynamic axis = null;
            dynamic title = null;
            try
            {
                axis = chart.Axes(type, group);
                if (axis == null) return null;
                // HasTitle is read through TryBool, so a failed read gives null instead of
                // aborting the whole axis read.
                bool? hasTitle = TryBool(() => axis.HasTitle);
                string titleText = null;
                if (hasTitle == true)
                {
                    // A failure reading the title text is swallowed, so the axis is still
                    // reported, just with a null Title.
                    try { title = axis.AxisTitle; titleText = title.Text; } catch { }
                }
                // Any axis type other than xlCategory is labelled "Value". IsVisible is set to
                // true whenever the axis object could be obtained.
                return new AxisInfo
                {
                    Type = type == (int)Microsoft.Office.Interop.Excel.XlAxisType.xlCategory ? "Category" : "Value",
                    IsVisible = true,
                    HasTitle = hasTitle,
                    Title = titleText
                };
            }
            catch { return null; }
            finally
            {
                ComCleanup.Release(title);
                ComCleanup.Release(axis);
            }
        }

        // ---------- Error bars / pivot tables ----------

        /// <summary>
        /// Reads error-bar settings from a temporary saved copy of the workbook.
        /// </summary>
        public System.Collections.Generic.List<ErrorBarInfo> GetChartErrorBars(string worksheet)
        {
            string copyError;
            var savedPath = SaveTemporaryCopy(out copyError);
            // With no temporary copy to read there is nothing to parse, so the method returns null
            // at once.
            if (savedPath == null) return null;

            try
            {
                return MileLix.ExamEngine.Ooxml.ChartXmlReader.ReadErrorBars(savedPath, worksheet);
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                // The copy is released on success and on failure alike.
                ReleaseTemporaryCopy(savedPath);
            }
        }

        /// <summary>
        /// Works the same way as GetChartErrorBars, but parses pivot table definitions for the
        /// worksheet from the saved copy.
        /// </summary>
        public System.Collections.Generic.List<PivotTableDefinitionInfo> GetPivotTableDefinitions(string worksheet)
        {
            string copyError;
            var savedPath = SaveTemporaryCopy(out copyError);
            if (savedPath == null) return null;

            try
            {
                return MileLix.ExamEngine.Ooxml.PivotTableXmlReader.ReadPivotTables(savedPath, worksheet);
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                ReleaseTemporaryCopy(savedPath);
            }
        }
    }
}
