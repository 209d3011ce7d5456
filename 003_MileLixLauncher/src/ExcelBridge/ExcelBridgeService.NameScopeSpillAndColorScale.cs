/*
 * Reads workbook details from Excel through late-bound reflection calls on App: which scope a
 * defined name belongs to, the spill range of a dynamic-array cell, and the colors of a
 * color-scale format turned into #RRGGBB strings. Each public method fetches COM objects one step
 * at a time and releases the ones it holds through ComCleanup.Release in finally blocks. Each
 * public method catches any exception and returns null, so callers get "unknown" rather than an
 * error. MapConditionOperator turns numeric condition operator codes into names.
 */
using MileLix.Contracts.Interfaces;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;

namespace MileLix.Launcher.ExcelBridge
{
    public partial class ExcelBridgeService : IExcelBridge
    {
        // named range workbook-level ли е или local (minimum Named range support).
        public string GetNamedRangeScope(string name)
        {
            // These are declared before the try so that the finally block can release them after
            // an early return or an exception.
            object wb = null;
            object namesColl = null;
            try
            {
                wb = App?.GetType().InvokeMember("ActiveWorkbook",
                    System.Reflection.BindingFlags.GetProperty, null, App, null);
                // With no active workbook or a blank name the result is null; a workbook fetched
                // before that check is still released in finally.
                if (wb == null || string.IsNullOrWhiteSpace(name)) return null;
                namesColl = wb.GetType().InvokeMember("Names",
                    System.Reflection.BindingFlags.GetProperty, null, wb, null);
                int count = (int)namesColl.GetType().InvokeMember("Count",
                    System.Reflection.BindingFlags.GetProperty, null, namesColl, null);
                string firstSheetScope = null;
                // The Names collection is 1-based. A workbook-level match returns at once, but a
                // sheet-level match only stores the first sheet and the loop keeps going; for
                // names "Sheet1!Total" then "Total", the result is "Workbook".
                for (int i = 1; i <= count; i++)
                {
                    object nm = null;
                    try
                    {
                        nm = namesColl.GetType().InvokeMember("Item",
                            System.Reflection.BindingFlags.GetProperty, null, namesColl, new object[] { i });
                        string full = (string)nm.GetType().InvokeMember("Name",
                            System.Reflection.BindingFlags.GetProperty, null, nm, null);
                        // Excel named range name pattern is Sheet!Name или Name.
                        int bang = full.LastIndexOf('!');
                        // Splitting at the last '!' leaves only the bare name, which is matched
                        // against the trimmed argument, ignoring case.
                        string bare = bang >= 0 ? full.Substring(bang + 1) : full;
                        if (!string.Equals(bare, name.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                        if (bang < 0) return "Workbook";
                        string rawSheet = full.Substring(0, bang);
                        // A quoted sheet prefix loses its outer quotes and its doubled apostrophes
                        // collapse, so 'Bob''s' becomes Bob's.
                        if (rawSheet.Length >= 2 && rawSheet[0] == '\'' && rawSheet[rawSheet.Length - 1] == '\'')
                            rawSheet = rawSheet.Substring(1, rawSheet.Length - 2).Replace("''", "'");
                        if (firstSheetScope == null) firstSheetScope = rawSheet;
                    }
                    finally { ComCleanup.Release(nm); }
                }
                // Null here means no defined name matched; otherwise this is the first matching
                // sheet's name.
                return firstSheetScope;
            }
            catch (Exception) { return null; } // съдържайте total interop risk -> ambiguity fallback
            finally
            {
                ComCleanup.Release(namesColl);
                ComCleanup.Release(wb);
            }
        }

        // dynamic array scope — SpillRange actual call chain.
        // За single-cell (non-spilled) формулa throws -> null (въз failure -> unknown).
        public string GetSpillRange(string worksheet, string cellRef)
        {
            object ws = null, rng = null, wb = null, spilled = null;
            try
            {
                // GetRange also hands back the worksheet and workbook so the finally block can
                // release them.
                rng = GetRange(worksheet, cellRef, out ws, out wb);
                if (rng == null) return null;
                // For a cell that does not spill, Excel can throw here; the catch turns that into
                // null.
                spilled = rng.GetType().InvokeMember("SpillingToRange",
                    System.Reflection.BindingFlags.GetProperty, null, rng, null);
                if (spilled == null) return null;
                return PlainAddress(spilled);
            }
            catch (Exception) { return null; }
            finally { ComCleanup.Release(spilled); ComCleanup.Release(rng); ComCleanup.Release(ws); ComCleanup.Release(wb); }
        }

        /// <summary>
        /// Codes 1 to 8 follow Excel's XlFormatConditionOperator values; any other code comes back
        /// as its decimal text, so 9 gives "9".
        /// </summary>
        private static string MapConditionOperator(int operatorValue)
        {
            switch (operatorValue)
            {
                case 1: return "Between";
                case 2: return "NotBetween";
                case 3: return "Equal";
                case 4: return "NotEqual";
                case 5: return "Greater";
                case 6: return "Less";
                case 7: return "GreaterEqual";
                case 8: return "LessEqual";
                default: return operatorValue.ToString();
            }
        }

        // Colors на ColorScale criteria move extraction.
        // Criteria.Item(i).FormatColor.Color returns BGR Long (диапазон &HBBGGRR).
        private static List<string> ReadColorScaleColors(object criteria, int count)
        {
            // If any criterion fails, the partial list is dropped and null is returned, so callers
            // get either every color in criterion order or none.
            var list = new List<string>();
            for (int i = 1; i <= count; i++)
            {
                object criterion = null, fmt = null;
                try
                {
                    criterion = criteria.GetType().InvokeMember("Item",
                        System.Reflection.BindingFlags.GetProperty, null, criteria, new object[] { i });
                    fmt = criterion.GetType().InvokeMember("FormatColor",
                        System.Reflection.BindingFlags.GetProperty, null, criterion, null);
                    object colObj = fmt.GetType().InvokeMember("Color",
                        System.Reflection.BindingFlags.GetProperty, null, fmt, null);
                    if (colObj == null) return null; // неуспех -> unreadable move (без invented colors)
                    // Convert.ToInt64 takes whatever numeric type COM returns, and the 24-bit mask
                    // drops the high bits before the cast to int.
                    list.Add(ColorToHex((int)(Convert.ToInt64(colObj) & 0xFFFFFF)));
                }
                catch (Exception) { return null; } // total interop risk -> unreadable format move
                finally { ComCleanup.Release(fmt); ComCleanup.Release(criterion); }
            }
            return list;
        }

        // VBA Color is &HBBGGRR; normalize to Web #RRGGBB.
        private static string ColorToHex(int oleColor)
        {
            // The low byte is red and the high byte is blue: 0x804020 gives r=0x20, g=0x40,
            // b=0x80, so the result is "#204080".
            int r = oleColor & 0xFF;
            int g = (oleColor >> 8) & 0xFF;
            int b = (oleColor >> 16) & 0xFF;
            return $"#{r:X2}{g:X2}{b:X2}";
        }
    }
}
