/*
 * Reports where the data block sits on a named sheet of the active Excel workbook and whether that
 * sheet has grouped rows. GetDataRegion turns the result of ScanRegion into A1-style addresses
 * using ColumnLetter. Both methods release every COM object they take in a finally block. They
 * return null or false when no workbook is active or any call throws.
 */
using System;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Interfaces;

namespace MileLix.Launcher.ExcelBridge
{
    public partial class ExcelBridgeService : IExcelBridge
    {
        public DataRegionInfo GetDataRegion(string worksheet)
        {
            // These are declared outside the try so the finally block can release whatever was
            // obtained before a failure.
            dynamic wb = null;
            dynamic ws = null;
            try
            {
                wb = App.ActiveWorkbook;
                if (wb == null) return null;

                ws = GetSheet(wb, worksheet);
                RegionScan scan = ScanRegion(ws);
                if (scan == null) return null;

                string firstCol = ColumnLetter(scan.FirstColumn);
                string lastCol = ColumnLetter(scan.LastColumn);
                // A table shown without its header row starts at its first data row: its HeaderRow
                // is the row above it. A used range without a detected header keeps its first row.
                int tableStartRow = scan.HeaderRow >= 1 && (scan.HeaderDetected || scan.TableName == null)
                    ? scan.HeaderRow : scan.FirstDataRow;

                // DataAddress is null when no row follows the header. For a header in row 1 and
                // data in rows 2..10, the data span is rows 2:10 and the full span is rows 1:10.
                // With only a header (LastRow 1, FirstDataRow 2), DataAddress is null and Math.Max
                // keeps FullAddress at row 1:1, not inverted.
                return new DataRegionInfo
                {
                    Worksheet = worksheet,
                    TableName = scan.TableName,
                    HeaderDetected = scan.HeaderDetected,
                    HeaderRow = scan.HeaderRow,
                    FirstDataRow = scan.FirstDataRow,
                    LastRow = scan.LastRow,
                    FirstColumn = scan.FirstColumn,
                    LastColumn = scan.LastColumn,
                    Headers = scan.Headers,
                    DataAddress = scan.LastRow >= scan.FirstDataRow
                        ? $"{firstCol}{scan.FirstDataRow}:{lastCol}{scan.LastRow}" : null,
                    FullAddress = $"{firstCol}{tableStartRow}:{lastCol}{Math.Max(scan.LastRow, tableStartRow)}",
                };
            }
            catch (Exception) { return null; }
            finally
            {
                // The sheet is released before the workbook it was obtained from.
                ComCleanup.Release(ws);
                ComCleanup.Release(wb);
            }
        }

        public bool HasSubtotals(string worksheet)
        {
            dynamic wb = null, ws = null, range = null, rows = null;
            try
            {
                wb = App.ActiveWorkbook;
                if (wb == null) return false;

                ws = GetSheet(wb, worksheet);
                range = ws.UsedRange;
                rows = range.Rows;
                // Only the first 500 rows of the used range are checked, so grouping further down
                // is not seen.
                int count = Math.Min((int)rows.Count, 500);
                for (int i = 1; i <= count; i++)
                {
                    dynamic r = null;
                    // Outline level 1 is the ungrouped default, so any higher level means the row
                    // is inside a group. A failure on one row is ignored and the scan continues.
                    try { r = rows[i]; if ((int)r.OutlineLevel > 1) return true; }
                    catch { }
                    finally { ComCleanup.Release(r); }
                }
                return false;
            }
            catch (Exception) { return false; }
            finally
            {
                ComCleanup.Release(rows);
                ComCleanup.Release(range);
                ComCleanup.Release(ws);
                ComCleanup.Release(wb);
            }
        }
    }
}
