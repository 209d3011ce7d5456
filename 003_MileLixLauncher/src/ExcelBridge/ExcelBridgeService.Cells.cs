/*
 * Reads one cell's raw value, formula or number format from a named sheet of the active Excel
 * workbook through late-bound COM calls. Each public reader resolves the workbook, sheet and range
 * through GetRange and reads a single property. It then releases the range, sheet and workbook in
 * a finally block. It returns null when no workbook is active or any COM call throws, so callers
 * never see an exception from these reads.
 */
using System;
using MileLix.Contracts.Interfaces;

namespace MileLix.Launcher.ExcelBridge
{
    public partial class ExcelBridgeService : IExcelBridge
    {
        private dynamic GetRange(string worksheet, string cellRef, out dynamic ws, out dynamic wb)
        {
            // wb and ws are written before any call that can throw, so the caller's finally block
            // can release whatever was obtained even when GetSheet or Range fails.
            wb = App.ActiveWorkbook;
            ws = null;

            if (wb == null)
            {
                return null;
            }

            ws = GetSheet(wb, worksheet);
            return ws.Range[cellRef];
        }

        private static dynamic GetSheet(dynamic wb, string name)
        {
            dynamic sheets = null;
            try
            {
                sheets = wb.Sheets;
                // The sheet is indexed by name; the returned sheet stays usable after the Sheets
                // collection is released in the finally block.
                return sheets[name];
            }
            finally
            {
                ComCleanup.Release(sheets);
            }
        }

        private static string PlainAddress(dynamic rng)
        {
            // Strips absolute markers, so "$B$3" becomes "B3".
            return ((string)rng.Address).Replace("$", string.Empty);
        }

        /// <summary>
        /// Turns a throwing COM read into null instead of an exception; TryInt and TryString follow
        /// the same pattern.
        /// </summary>
        private static bool? TryBool(Func<bool> read)
        {
            try
            {
                return read();
            }
            catch
            {
                return null;
            }
        }

        private static int? TryInt(Func<int> read)
        {
            try
            {
                return read();
            }
            catch
            {
                return null;
            }
        }

        private static string TryString(Func<string> read)
        {
            try
            {
                return read();
            }
            catch
            {
                return null;
            }
        }

        public object GetCellValue(string worksheet, string cellRef)
        {
            dynamic ws = null;
            dynamic rng = null;
            dynamic wb = null;

            try
            {
                rng = GetRange(worksheet, cellRef, out ws, out wb);
                if (rng == null)
                {
                    return null;
                }

                // Value2 gives the underlying value, so dates come back as serial numbers rather
                // than DateTime.
                return rng.Value2;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                ComCleanup.Release(rng);
                ComCleanup.Release(ws);
                ComCleanup.Release(wb);
            }
        }

        public string GetCellFormula(string worksheet, string cellRef)
        {
            dynamic ws = null;
            dynamic rng = null;
            dynamic wb = null;

            try
            {
                rng = GetRange(worksheet, cellRef, out ws, out wb);
                if (rng == null)
                {
                    return null;
                }

                dynamic formula = null;
                // A throwing or non-string Formula2 read falls back to the Formula property.
                try { formula = rng.Formula2; } catch { formula = null; }
                if (!(formula is string))
                {
                    formula = rng.Formula;
                }

                string f = formula as string;
                // Only text beginning with "=" counts as a formula; a constant cell such as "42"
                // yields null.
                if (f != null && f.StartsWith("="))
                {
                    return f;
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                ComCleanup.Release(rng);
                ComCleanup.Release(ws);
                ComCleanup.Release(wb);
            }
        }

        public string GetNumberFormat(string worksheet, string cellRef)
        {
            dynamic ws = null;
            dynamic rng = null;
            dynamic wb = null;

            try
            {
                rng = GetRange(worksheet, cellRef, out ws, out wb);
                if (rng == null)
                {
                    return null;
                }

                // Any non-string NumberFormat result becomes null through the as cast.
                return rng.NumberFormat as string;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                ComCleanup.Release(rng);
                ComCleanup.Release(ws);
                ComCleanup.Release(wb);
            }
        }
    }
}
