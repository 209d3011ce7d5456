using System;
using MileLix.Contracts.Interfaces;
using Excel = Microsoft.Office.Interop.Excel;

namespace MileLix.Launcher.ExcelBridge
{
    public partial class ExcelBridgeService : IExcelBridge
    {
        private RegionScan ScanRegion(dynamic ws)
        {
            // Named tables first.
            RegionScan scan = ScanFirstTable(ws);
            if (scan != null) return scan;

            // No table found; read the used range.
            object used = null, rows = null, cols = null, hdrObj = null;
            try
            {
                used = ws.UsedRange;
                rows = ((dynamic)used).Rows;
                cols = ((dynamic)used).Columns;
                // Row and Column are 1-based sheet positions; values is 0-based, so any index into
                // values plus these gives a sheet row or column.
                int firstRow = (int)((dynamic)used).Row;
                int firstCol = (int)((dynamic)used).Column;
                int rowCount = (int)((dynamic)rows).Count;
                int colCount = (int)((dynamic)cols).Count;
                if (rowCount < 1 || colCount < 1) return null;

                // Very large used ranges are only probed at the top to locate the header row.
                bool fullRead = (long)rowCount * colCount <= MaxScanCells;
                object[,] values;
                if (fullRead)
                {
                    values = ToZeroBased(((dynamic)used).Value2);
                }
                else
                {
                    // Find the header row inside a bounded window.
                    int probeRows = Math.Min(rowCount, 30);
                    hdrObj = ws.Range[string.Format("{0}{1}:{2}{3}",
                                                    ColumnLetter(firstCol), firstRow,
                                                    ColumnLetter(firstCol + colCount - 1), firstRow + probeRows - 1)];
                    values = ToZeroBased(((dynamic)hdrObj).Value2);
                }
                if (values == null || values.Length == 0) return null;

                scan = new RegionScan();

                // Only the first 15 rows, or fewer if the sheet is shorter, can be taken as the
                // header.
                int scanRows = Math.Min(15, values.GetLength(0));
                int width = values.GetLength(1);
                int best = 0;
                for (int r = 0; r < scanRows; r++)
                    best = Math.Max(best, CountNonEmpty(values, r, width));

                // "Half the populated cells" only says *some* header-like row, so a title on the
                // sheet's very first row would qualify. Require a candidate to carry at least two
                // populated columns (one for a single column source) and only text cells.
                int need = Math.Max(width == 1 ? 1 : 2, (int)Math.Ceiling(best * 0.5));
                int headerIdx = -1;
                for (int r = 0; r < scanRows; r++)
                {
                    if (CountNonEmpty(values, r, width) >= need && AllNonEmptyAreText(values, r, width))
                    {
                        headerIdx = r;
                        break;
                    }
                }

                scan.HeaderDetected = headerIdx >= 0;
                // If no header is found, row 0 stands in for the header and every used column is
                // kept.
                if (headerIdx < 0) headerIdx = 0;

                scan.HeaderRow = firstRow + headerIdx;
                scan.FirstDataRow = scan.HeaderRow + 1;

                int first = -1, last = -1;
                if (scan.HeaderDetected)
                {
                    for (int c = 0; c < width; c++)
                    {
                        if (!IsBlank(values[headerIdx, c]))
                        {
                            if (first < 0) first = c;
                            last = c;
                        }
                    }
                }
                // A header row that holds no values falls back to the full used width.
                if (first < 0) { first = 0; last = width - 1; }

                scan.FirstColumn = firstCol + first;
                scan.LastColumn = firstCol + last;

                if (fullRead)
                {
                    // UsedRange can be a stale oversized box left behind after content is deleted;
                    // walk up from the bottom edge until a row has data near the header.
                    int dataLast = headerIdx;
                    int rowsInValues = values.GetLength(0);
                    // If no row below the header has data, LastRow equals HeaderRow, so
                    // FirstDataRow lies past LastRow.
                    for (int r = rowsInValues - 1; r > headerIdx; r--)
                    {
                        bool rowHasData = false;
                        // Only the header's column span is checked, so data outside it does not
                        // extend the region.
                        for (int c = first; c <= last && !rowHasData; c++)
                            rowHasData = !IsBlank(values[r, c]);
                        if (rowHasData) { dataLast = r; break; }
                    }
                    scan.LastRow = firstRow + dataLast;
                }
                else
                {
                    // The data bottom cannot be inferred from a bounded probe; keep the whole
                    // used range as the bound.
                    scan.LastRow = firstRow + rowCount - 1;
                }

                for (int c = first; c <= last; c++)
                    scan.Headers.Add(CellText(values[headerIdx, c]));

                return scan;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                // Released in reverse order of acquisition. Each is null if acquiring it failed,
                // and hdrObj is set only on the bounded path.
                ComCleanup.Release(hdrObj);
                ComCleanup.Release(cols);
                ComCleanup.Release(rows);
                ComCleanup.Release(used);
            }
        }
    }
}
