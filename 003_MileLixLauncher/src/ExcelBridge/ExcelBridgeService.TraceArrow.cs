/*
 * Decides whether an Excel cell has a trace arrow toward its precedents or its dependents by
 * following the first arrow with NavigateArrow and checking whether Excel lands somewhere other
 * than the source cell. The user's active sheet and selection address are recorded first and put
 * back in the finally block, because following the arrow moves the active sheet. Every COM object
 * taken along the way is then released.
 */
using System;
using MileLix.Contracts.Interfaces;
using MileLix.Launcher;
using Microsoft.Office.Interop.Excel;
using Environment = System.Environment;

namespace MileLix.Launcher.ExcelBridge
{
    public partial class ExcelBridgeService : IExcelBridge
    {
        /// <summary>
        /// Returns true only when the arrow leads away from the cell. It returns false when the
        /// range can't be resolved, when NavigateArrow returns null or throws, or when it lands
        /// back on the source.
        /// </summary>
        private bool HasTraceArrow(string worksheet, string cellRef, bool towardPrecedent)
        {
            dynamic sheet = null;
            dynamic rng = null;
            dynamic workbook = null;
            dynamic originalSheet = null;
            dynamic originalSelection = null;
            dynamic target = null;
            dynamic targetSheet = null;
            string originalAddress = null;
            try
            {
                rng = GetRange(worksheet, cellRef, out sheet, out workbook);
                if (rng == null)
                {
                    return false;
                }

                // Capturing and activating is best effort: any failure here is swallowed so the
                // probe still runs, and restoring simply has less to work with.
                try
                {
                    originalSheet = App.ActiveSheet;
                    originalSelection = App.Selection;
                    originalAddress = TryString(() => (string)originalSelection.Address);
                    // Sheet names are compared case-insensitively, so the requested sheet is
                    // activated only when a different sheet is active.
                    if (!string.Equals(originalSheet != null ? TryString(() => (string)originalSheet.Name) : null, worksheet, StringComparison.OrdinalIgnoreCase))
                    {
                        sheet.Activate();
                    }
                }
                catch (Exception)
                {
                }

                // Asks for arrow number 1 and link number 1, which is enough to tell whether any
                // arrow exists in this direction.
                target = rng.NavigateArrow(towardPrecedent, 1, 1);
                if (target == null)
                {
                    return false;
                }

                targetSheet = target.Worksheet;

                string landingSheet = TryString(() => (string)targetSheet.Name);
                string landingAddress = TryString(() => (string)target.Address);
                string sourceAddress = TryString(() => (string)rng.Address);
                // For example, probing Sheet1!A1 with no precedents lands on Sheet1 at A1's own
                // address. onSource is then true and the method returns false.
                bool onSource = string.Equals(landingSheet, worksheet, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(landingAddress, sourceAddress, StringComparison.OrdinalIgnoreCase);
                LauncherLog.Write("[Bridge] TraceArrow " + worksheet + "!" + cellRef + " (" + (towardPrecedent ? "precedents" : "dependents") + "): NavigateArrow -> " + landingSheet + "!" + landingAddress + (onSource ? " (the cell itself: no arrow this way)" : ""));

                return !onSource;
            }
            catch (Exception ex)
            {
                // Excel's errors are treated as "no arrow" and logged with their HResult in eight
                // hex digits.
                LauncherLog.Write("[Bridge] TraceArrow " + worksheet + "!" + cellRef + " (" + (towardPrecedent ? "precedents" : "dependents") + "): " + string.Format("no arrow (0x{0:X8} {1})", ex.HResult, ex.Message));
                return false;
            }
            finally
            {
                // NavigateArrow() activates the referenced sheet; put the user's sheet and cell back.
                RestoreSheetAndSelection(originalSheet, originalAddress);

                ComCleanup.Release(targetSheet);
                ComCleanup.Release(target);
                ComCleanup.Release(originalSelection);
                ComCleanup.Release(originalSheet);
                ComCleanup.Release(rng);
                ComCleanup.Release(sheet);
                ComCleanup.Release(workbook);
            }
        }
    }
}
