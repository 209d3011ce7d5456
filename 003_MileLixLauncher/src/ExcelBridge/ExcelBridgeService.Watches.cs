/*
 * Checks, through late-bound COM calls on the running Excel application, whether the active
 * workbook's Watches collection holds a watch on a given sheet and cell, logging each step.
 * HasWatch walks the collection by index and reads each watch's source. A text source is parsed
 * into sheet and address, while a range source yields its sheet and book names through its
 * parents. These are compared with the requested location. Every COM object obtained is released
 * in finally blocks, and the sheet active on entry is reactivated if reading a watch activated
 * another. Any failure is logged and yields false.
 */
using System;
using MileLix.Contracts.Interfaces;

namespace MileLix.Launcher.ExcelBridge
{
    /// <summary>
    /// COM-Bridge gegen die laufende Excel-Instanz. Arbeitet in late-bound
    /// dynamic-Form.
    /// </summary>
    public partial class ExcelBridgeService : IExcelBridge
    {
        /// <summary>
        /// True, wenn die aktive Arbeitsmappe ein Überwachungsfenster (Data Watch)
        /// auf der angegebenen Zelle des angegebenen Blatts hat.
        /// </summary>
        public bool HasWatch(string worksheet, string cellRef)
        {
            // Declared outside the try so the outer finally can release them. ReadWatchSource may
            // set sheetActivated through its ref parameter, and the finally uses it to decide
            // whether to reactivate ws.
            object watches = null, wb = null, ws = null;
            bool sheetActivated = false;
            try
            {
                wb = ((dynamic)App).ActiveWorkbook;
                if (wb == null) return false;
                // If wbName comes back null, the workbook part of the match test later passes
                // instead of rejecting.
                string wbName = TryString(delegate { return (string)((dynamic)wb).Name; });

                watches = ((dynamic)App).Watches;
                int count = (int)((dynamic)watches).Count;
                LauncherLog.Write(string.Format(
                    "[Bridge] HasWatch({0}!{1}) in '{2}': {3} watch(es)",
                    worksheet, cellRef, wbName, count));
                if (count == 0) return false;

                // Normalizes the requested cell so absolute and relative forms match: " $b$2 "
                // becomes "B2", and a null cellRef becomes an empty string.
                string target = (cellRef ?? string.Empty).Replace("$", string.Empty).Trim().ToUpperInvariant();

                // Remembers the sheet that is active now so it can be reactivated in the finally
                // block if the target sheet had to be activated to read a watch. If it cannot be
                // read, nothing is restored.
                try
                {
                    ws = ((dynamic)App).ActiveSheet;
                }
                catch (Exception)
                {
                    ws = null;
                }

                // Counts watches whose Item call succeeded. After the loop this is compared with
                // count, and any difference is logged.
                int readable = 0;
                // An index whose Item call throws is skipped and not counted as readable.
                for (int i = 0; i <= count; i++)
                {
                    object watch = null;
                    object source = null, srcSheet = null, srcBook = null;
                    try
                    {
                        try
                        {
                            watch = ((dynamic)watches).Item(i);
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                        if (watch == null) continue;
                        readable++;
                        // The result is either a string or a range object, and the two are handled
                        // in separate branches below.
                        source = ReadWatchSource(watch, wb, worksheet, i, ref sheetActivated);

                        string sheet, address;
                        string book = null;
                        string textSource = source as string;
                        // For text sources, book stays null, so only sheet and address are
                        // compared. Unparseable text skips the watch.
                        if (textSource != null)
                        {
                            if (!TryParseSheetAddress(textSource, out sheet, out address))
                            {
                                LauncherLog.Write(string.Format(
                                    "[Bridge] HasWatch: watch {0}: source text '{1}' not understood",
                                    i, textSource));
                                continue;
                            }
                        }
                        else
                        {
                            // A range's Parent is its sheet, and the sheet's Parent is its
                            // workbook. Both are kept in locals so the inner finally releases
                            // them.
                            dynamic range = source;
                            srcSheet = range.Parent;
                            srcBook = ((dynamic)srcSheet).Parent;
                            sheet = (string)((dynamic)srcSheet).Name;
                            book = TryString(delegate { return (string)((dynamic)srcBook).Name; });
                            address = PlainAddress(range);
                        }

                        LauncherLog.Write(string.Format(
                            "[Bridge] HasWatch: watch {0}: {1}",
                            i, textSource != null ? "text '" + textSource + "'"
                               : (source == null ? "null" : "range"))
                            + " -> book='" + book + "', sheet='" + sheet + "', address='" + address + "'");
                        // The book matches if either name is unknown or they are equal ignoring
                        // case; for example, "Mappe1.xlsx" matches "MAPPE1.XLSX". The sheet is
                        // compared ignoring case, and the uppercased address is compared ordinally
                        // with target.
                        if ((book == null || wbName == null || string.Equals(book, wbName, StringComparison.OrdinalIgnoreCase))
                            && string.Equals(sheet, worksheet, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(address.ToUpperInvariant(), target, StringComparison.Ordinal))
                            return true;
                    }
                    catch (Exception fromWatch)
                    {
                        // A failure on one watch is logged with its HRESULT, and the loop moves on
                        // to the next index.
                        LauncherLog.Write(string.Format(
                            "[Bridge] HasWatch: watch {0}: location undeterminable: 0x{1:X8} {2}",
                            i, fromWatch.HResult, fromWatch.Message));
                    }
                    finally
                    {
                        // Runs after continue and return true as well, so each watch's COM objects
                        // are released on every path.
                        ComCleanup.Release(srcBook);
                        ComCleanup.Release(srcSheet);
                        ComCleanup.Release(source);
                        ComCleanup.Release(watch);
                    }
                }
                if (readable != count)
                {
                    LauncherLog.Write(string.Format(
                        "[Bridge] HasWatch: {0} of {1} watch(es) could be read by index",
                        readable, count));
                }
                return false;
            }
            catch (Exception e)
            {
                // Any COM failure outside a single watch returns false, so callers see it as "no
                // watch"; only the log tells the two apart.
                LauncherLog.Write(string.Format(
                    "[Bridge] HasWatch({0}!{1}) failed: 0x{2:X8} {3}",
                    worksheet, cellRef, e.HResult, e.Message));
                return false;
            }
            finally
            {
                // Restores the original sheet only if one was activated and the starting sheet
                // could be read. Errors are swallowed so the releases below still run.
                if (sheetActivated && ws != null)
                {
                    try { ((dynamic)ws).Activate(); } catch { }
                }
                ComCleanup.Release(ws);
                ComCleanup.Release(watches);
                ComCleanup.Release(wb);
            }
        }

        /// <summary>
        /// Diagnoseausgabe über <see cref="LauncherLog"/>, nur wenn das COM-Tracing
        /// eingeschaltet ist.
        /// </summary>
        private static void ComTrace(string step)
        {
            // Nothing is written unless ComTraceEnabled is true.
            if (ComTraceEnabled) LauncherLog.Write("[trace] " + step);
        }
    }
}
