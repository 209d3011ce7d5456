/*
 * Reads A1-style range addresses from the active Excel workbook through late-bound COM calls. The
 * two public lookups each resolve the sheet with GetSheet and return null when there is no
 * workbook, no data or any exception. Each one releases the COM objects it acquired in its finally
 * block. A private helper searches a Names collection for a sheet-level name and returns its
 * RefersTo text.
 */
using System;
using MileLix.Contracts.Interfaces;

namespace MileLix.Launcher.ExcelBridge
{
    /// <summary>
    /// Реализация <see cref="IExcelBridge"/> через Excel (COM).
    /// </summary>
    public partial class ExcelBridgeService : IExcelBridge
    {
        public string GetTableDataRange(string worksheet, string tableName)
        {
            // Declared outside the try so that finally can release whichever objects were acquired
            // before an early return or an exception.
            dynamic wb = null, ws = null, los = null, lo = null, body = null;
            try
            {
                wb = App.ActiveWorkbook;
                if (wb == null) return null;
                ws = GetSheet(wb, worksheet);
                los = ws.ListObjects;
                lo = los[tableName];
                body = lo.DataBodyRange;
                if (body == null) return null;
                // Address[false, false] yields a relative address without dollar signs, such as
                // "B2:D10".
                return body.Address[false, false];
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                ComCleanup.Release(body);
                ComCleanup.Release(lo);
                ComCleanup.Release(los);
                ComCleanup.Release(ws);
                ComCleanup.Release(wb);
            }
        }

        public string GetColumnRangeByHeader(string worksheet, string headerName)
        {
            dynamic wb = null, ws = null;
            try
            {
                wb = App.ActiveWorkbook;
                if (wb == null) return null;
                ws = GetSheet(wb, worksheet);
                RegionScan info = ScanRegion(ws);
                if (info == null) return null;
                for (int i = 0; i < info.Headers.Count; i++)
                {
                    // Both sides are trimmed and compared case-insensitively, so " Price " matches
                    // "price", and the first matching header wins.
                    if (!string.Equals(info.Headers[i]?.Trim(), headerName?.Trim(), StringComparison.OrdinalIgnoreCase))
                        continue;
                    // A header with no rows beneath it yields null instead of an inverted range.
                    if (info.LastRow < info.FirstDataRow) return null;
                    string letter = ColumnLetter(info.FirstColumn + i);
                    // With letter C, FirstDataRow 5 and LastRow 20 this gives "C5:C20".
                    return string.Format("{0}{1}:{2}{3}", letter, info.FirstDataRow, letter, info.LastRow);
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                ComCleanup.Release(ws);
                ComCleanup.Release(wb);
            }
        }

        private static string FindSheetLevelNameRefersTo(dynamic names, string name)
        {
            // Names carrying a '!' are rejected because only the part after a sheet qualifier is
            // compared.
            if (string.IsNullOrWhiteSpace(name) || name.IndexOf('!') >= 0)
                return null;
            int count = (int)names.Count;
            // COM collections are 1-based, so the index runs from 1 to Count.
            for (int i = 1; i <= count; i++)
            {
                dynamic nm = null;
                try
                {
                    nm = names.Item(i);
                    string n = (string)nm.Name;
                    int bang = n.LastIndexOf('!');
                    if (bang < 0)
                        continue;
                    // Only qualified names such as "Sheet1!Rate" reach this point, and the text
                    // after the last '!' is matched case-insensitively.
                    if (!string.Equals(n.Substring(bang + 1), name.Trim(), StringComparison.OrdinalIgnoreCase))
                        continue;
                    object refersTo = nm.RefersTo;
                    return refersTo == null ? null : refersTo.ToString();
                }
                finally
                {
                    // Each item is released on every iteration, including the one that returns.
                    ComCleanup.Release(nm);
                }
            }
            return null;
        }
    }
}
