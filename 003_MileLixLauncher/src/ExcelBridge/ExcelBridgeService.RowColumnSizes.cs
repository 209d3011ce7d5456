/*
 * Gets the range through GetRange, then walks its Columns and Rows collections by 1-based index,
 * building one DimensionSizeInfo per dimension with an absolute sheet index and a label. Each
 * per-item COM object is released right after it is read, while the range, sheet, workbook and
 * collection objects are held until the outer finally. A failure on a single item is swallowed so
 * the list keeps its positions, and any other failure is returned in the Error field rather than
 * thrown.
 */
using System;
using System.Drawing;
using System.Globalization;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Interfaces;
using MileLix.ExamEngine.Ooxml;
using Excel = Microsoft.Office.Interop.Excel;

namespace MileLix.Launcher.ExcelBridge
{
    // Reads row and column sizes from the live Excel session through late-bound COM calls.
    public partial class ExcelBridgeService : IExcelBridge
    {
        /// <summary>
        /// Reads the live session's column widths and row heights for the requested range.
        /// At most 256 columns and 1000 rows are read. A dimension whose size or visibility
        /// fails to read is still listed, with the unread values left empty.
        /// </summary>
        public RowColumnSizesInfo GetRowColumnSizes(string worksheet, string range, bool columns, bool rows)
        {
            var results = new RowColumnSizesInfo();
            // Declared outside the try so the finally block can release whichever of these were
            // obtained before a failure.
            dynamic resultSheet = null, resultWorkbook = null, resultRange = null, cols = null, rowsObj = null;
            try
            {
                resultRange = GetRange(worksheet, range, out resultSheet, out resultWorkbook);
                if (resultRange == null) { results.Error = "no active workbook"; return results; }
                if (columns)
                {
                    int firstIndex = (int)resultRange.Column;
                    cols = resultRange.Columns;
                    // COM collections are 1-based, so i runs from 1 to n, and the cap keeps very
                    // wide ranges from producing thousands of entries.
                    int n = Math.Min((int)cols.Count, 256);
                    for (int i = 1; i <= n; i++)
                    {
                        dynamic col = null;
                        // Index is the absolute sheet column: for a range starting at column 3, i
                        // = 1 gives 3 and i = 2 gives 4.
                        var dim = new DimensionSizeInfo { Index = firstIndex + i - 1, Label = A1Range.ColumnName(firstIndex + i - 1) };
                        try
                        {
                            col = cols[i];
                            // TryDouble turns a failed width read into null, so Hidden is still
                            // attempted.
                            dim.Size = TryDouble(() => Convert.ToDouble(col.ColumnWidth));
                            dim.Hidden = TryBool(() => Convert.ToBoolean(col.Hidden));
                        }
                        catch (Exception) { }
                        finally { ComCleanup.Release(col); }
                        // Added outside the try, so an entry is listed even when cols[i] itself
                        // throws.
                        results.Columns.Add(dim);
                    }
                }
                if (rows)
                {
                    int firstIndex = (int)resultRange.Row;
                    rowsObj = resultRange.Rows;
                    int n = Math.Min((int)rowsObj.Count, 1000);
                    for (int i = 1; i <= n; i++)
                    {
                        dynamic row = null;
                        // Labels use the absolute row number in invariant culture, so a range
                        // starting at row 5 yields 5, 6, 7.
                        var dim = new DimensionSizeInfo { Index = firstIndex + i - 1, Label = (firstIndex + i - 1).ToString(CultureInfo.InvariantCulture) };
                        try
                        {
                            row = rowsObj[i];
                            dim.Size = TryDouble(() => Convert.ToDouble(row.RowHeight));
                            dim.Hidden = TryBool(() => Convert.ToBoolean(row.Hidden));
                        }
                        catch (Exception) { }
                        finally { ComCleanup.Release(row); }
                        results.Rows.Add(dim);
                    }
                }
                return results;
            }
            catch (Exception ex) { results.Error = ex.Message; return results; }
            finally
            {
                // Released in reverse order of acquisition: row and column collections, then
                // range, sheet and workbook.
                ComCleanup.Release(rowsObj);
                ComCleanup.Release(cols);
                ComCleanup.Release(resultRange);
                ComCleanup.Release(resultSheet);
                ComCleanup.Release(resultWorkbook);
            }
        }

        /// <summary>
        /// Runs the read and maps any exception to null, letting callers keep partial results.
        /// </summary>
        private static double? TryDouble(Func<double> read) { try { return read(); } catch { return null; } }
    }
}
