/*
 * Reports the sort state of a worksheet through late-bound Excel Interop calls and maps SUBTOTAL
 * function numbers to function names. GetSortState checks three sources in order: the sheet's
 * first table, its AutoFilter, then the sheet's own Sort. It returns the first non-null result
 * from ReadSortFields. Every COM reference it obtains is released in its finally block.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Excel = Microsoft.Office.Interop.Excel;
using MileLix.Contracts.Interfaces;
using MileLix.Contracts.DTOs;

namespace MileLix.Launcher.ExcelBridge
{
    /// <summary>
    /// Implements IExcelBridge on top of Excel Interop.
    ///
    /// Each method guards against stale COM object references (e.g. after the user closes
    /// the target workbook or quits Excel) so the C# server never crashes with an
    /// "RCW has been separated from its underlying COM object" exception.
    /// </summary>
    public partial class ExcelBridgeService : IExcelBridge
    {
        // ── SUBTOTAL function number → function name mapping ─────

        private static string MapSubtotalFunction(int funcNum)
        {
            // funcNum values >100 map to the same function as funcNum - 100
            int normalized = funcNum > 100 ? funcNum - 100 : funcNum;
            // Worked case: 109 becomes 9 and returns "Sum", the same result as 9 itself.
            switch (normalized)
            {
                case 1:  return "Average";
                case 2:  return "CountNumbers";
                case 3:  return "Count";
                case 4:  return "Max";
                case 5:  return "Min";
                case 6:  return "Product";
                case 7:  return "StdDev";
                case 8:  return "StdDevp";
                case 9:  return "Sum";
                case 10: return "Var";
                case 11: return "Varp";
                // Unmapped numbers are returned as invariant-culture digits of the original
                // funcNum, not the normalized one, so 112 yields "112".
                default: return funcNum.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        // ── Sort state reader ────────────────────────────────────────

        public SortInfo GetSortState(string worksheet)
        {
            // Each reference starts as null so the finally block can pass all of them to
            // ComCleanup.Release, including any that were never assigned when an earlier step
            // returns or throws.
            dynamic wb = null;
            dynamic ws = null;
            dynamic listobjects = null;
            dynamic lo = null;
            dynamic sort = null;
            dynamic fields = null;
            dynamic autoFilter = null;
            dynamic afSort = null;
            dynamic afFields = null;
            dynamic sortObject = null;
            dynamic sortFields = null;
            try
            {
                wb = ((dynamic)App).ActiveWorkbook;
                // No active workbook gives the same null result as a failed read.
                if (wb == null) return null;

                ws = GetSheet(wb, worksheet);

                listobjects = ws.ListObjects;
                if (listobjects.Count > 0)
                {
                    // Excel collections are 1-based, and only the first table on the sheet is
                    // examined.
                    lo = listobjects[1];
                    sort = lo.Sort;
                    fields = sort.SortFields;
                    dynamic loResult = ReadSortFields(fields, ws);
                    // A null result here lets the AutoFilter and sheet-level sources be tried
                    // next.
                    if (loResult != null)
                    {
                        return loResult;
                    }
                }

                // A failed read of AutoFilterMode comes back as null, and GetValueOrDefault treats
                // that as false, so the AutoFilter is skipped.
                if (TryBool(() => (bool)ws.AutoFilterMode).GetValueOrDefault())
                {
                    autoFilter = ws.AutoFilter;
                    afSort = autoFilter.Sort;
                    afFields = afSort.SortFields;
                    dynamic afResult = ReadSortFields(afFields, ws);
                    if (afResult != null)
                    {
                        return afResult;
                    }
                }

                sortObject = ws.Sort;
                sortFields = sortObject.SortFields;
                // This is the last fallback, and its result is returned as is, even when null.
                return ReadSortFields(sortFields, ws);
            }
            catch (Exception)
            {
                // Any exception, such as one from a stale COM reference, returns null, so callers
                // cannot tell a failure from having no sort state.
                return null;
            }
            finally
            {
                // Each child object is released before the object it came from, ending with the
                // worksheet and then the workbook.
                ComCleanup.Release(afFields);
                ComCleanup.Release(afSort);
                ComCleanup.Release(autoFilter);
                ComCleanup.Release(sortFields);
                ComCleanup.Release(sortObject);
                ComCleanup.Release(fields);
                ComCleanup.Release(sort);
                ComCleanup.Release(lo);
                ComCleanup.Release(listobjects);
                ComCleanup.Release(ws);
                ComCleanup.Release(wb);
            }
        }
    }
}
