/*
 * Reads the conditional-format rules on a worksheet range through Excel COM and returns one
 * ConditionalFormatInfo per rule. The active sheet and active cell are sampled once, and their
 * values are copied onto every rule. Each rule's AppliesTo area is intersected with the target
 * range to decide whether it covers the whole target. UniqueOrDuplicateValues rules are collected
 * with their Priority, and both lists then go to two file-based passes after the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Interfaces;

namespace MileLix.Launcher.ExcelBridge
{
    public partial class ExcelBridgeService : IExcelBridge
    {
        /// <summary>
        /// Null means the range or its rule collection could not be read, or an unexpected
        /// exception occurred. An empty list means the range has no rules.
        /// </summary>
        public List<ConditionalFormatInfo> GetConditionalFormats(string worksheet, string range)
        {
            object sheet = null;
            dynamic target = null;
            dynamic formatConditions = null;
            object workbook = null;

            try
            {
                // Trace breadcrumbs bracket range acquisition and FormatConditions.Count so a
                // fault names the API step it came from.
                ComTrace("CF " + worksheet + "!" + range + ": range");
                target = GetRange(worksheet, range, out sheet, out workbook);

                // The sheet and workbook out values are still released by the outer finally on
                // this early return.
                if (target == null) return null;

                int count;
                try
                {
                    ComTrace("CF: FormatConditions");
                    formatConditions = target.FormatConditions;
                    count = (int)formatConditions.Count;
                    ComTrace("CF: " + count + " rule(s)");
                }
                catch (Exception)
                {
                    // Returning null here, rather than an empty list, lets callers tell "no rules"
                    // apart from "could not read".
                    return null;
                }

                var results = new List<ConditionalFormatInfo>();
                if (count == 0) return results;

                // Resolved ONCE before the per-rule loop: sheet / cell state does not change
                // between rules.
                bool? sheetIsActive = null;
                int? activeCellRow = null;
                int? activeCellColumn = null;
                dynamic activeSheet = null;
                dynamic activeCell = null;

                try
                {
                    try
                    {
                        activeSheet = App.ActiveSheet;
                        if (activeSheet != null)
                        {
                            // The name match ignores case. The value stays null, meaning unknown,
                            // when there is no active sheet.
                            sheetIsActive = string.Equals((string)activeSheet.Name,
                                worksheet, StringComparison.OrdinalIgnoreCase);
                        }

                        activeCell = App.ActiveCell;
                        if (activeCell != null)
                        {
                            activeCellRow = (int)activeCell.Row;
                            activeCellColumn = (int)activeCell.Column;
                        }
                    }
                    catch
                    {
                        // Leave the columns null (unknown) on any failure.
                    }
                }
                finally
                {
                    // These are released even when reading Name, Row or Column throws, because the
                    // inner catch swallows the error.
                    ComCleanup.Release(activeCell);
                    ComCleanup.Release(activeSheet);
                }

                double targetCount = 0d;
                try
                {
                    // CountLarge is tried first and Count is the fallback. If both fail,
                    // targetCount stays 0, and every intersecting rule below then gets
                    // CoversTarget false.
                    targetCount = Convert.ToDouble(target.CountLarge);
                }
                catch
                {
                    try
                    {
                        targetCount = Convert.ToDouble(target.Count);
                    }
                    catch
                    {
                    }
                }

                // Pairs each UniqueOrDuplicateValues rule with its Priority, which is null when
                // unreadable, in collection order.
                var uniqueOrDuplicateOrder = new List<KeyValuePair<ConditionalFormatInfo, int?>>();

                // FormatConditions is indexed from 1, so the loop runs from 1 to count inclusive.
                for (int i = 1; i <= count; i++)
                {
                    object fc = null;
                    dynamic appliesRange = null;
                    dynamic targetRange = null;

                    try
                    {
                        ComTrace("CF rule " + i + ": item");
                        fc = formatConditions[i];

                        // The same info instance goes into both uniqueOrDuplicateOrder and
                        // results, so changes made through the pair list also show in results.
                        ConditionalFormatInfo info = ReadFormatCondition(fc, range);

                        if (string.Equals(info.Type, "UniqueOrDuplicateValues", StringComparison.Ordinal))
                        {
                            dynamic dynRule = fc;
                            ComTrace("CF rule " + i + ": Priority");
                            uniqueOrDuplicateOrder.Add(
                                new KeyValuePair<ConditionalFormatInfo, int?>(info,
                                    TryInt(() => (int)dynRule.Priority)));
                        }

                        info.SheetIsActive = sheetIsActive;
                        info.ActiveCellRow = activeCellRow;
                        info.ActiveCellColumn = activeCellColumn;
                        try
                        {
                            dynamic rule = fc;
                            ComTrace("CF rule " + i + ": AppliesTo");
                            appliesRange = rule.AppliesTo;
                            info.AppliesTo = PlainAddress(appliesRange);
                            info.AppliesToRow = (int)appliesRange.Row;
                            info.AppliesToColumn = (int)appliesRange.Column;

                            ComTrace("CF rule " + i + ": Intersect");
                            // Intersect yields nothing when AppliesTo and the target do not
                            // overlap, which marks the rule as not covering the target.
                            targetRange = App.Intersect(appliesRange, target);
                            if (targetRange == null)
                            {
                                info.CoversTarget = false;
                            }
                            else
                            {
                                double area;
                                try
                                {
                                    area = Convert.ToDouble(targetRange.CountLarge);
                                }
                                catch
                                {
                                    area = Convert.ToDouble(targetRange.Count);
                                }
                                // Coverage is true only when the overlap contains every target
                                // cell. The counts are doubles, so they are compared within 0.5.
                                // For a target of A1:B3 (6 cells), AppliesTo A1:A10 overlaps in 3
                                // cells and gives false, while A1:C10 overlaps in 6 cells and
                                // gives true.
                                info.CoversTarget = targetCount > 0 &&
                                    Math.Abs(area - targetCount) < 0.5;
                            }
                        }
                        catch (Exception)
                        {
                            // A failure while reading AppliesTo or intersecting leaves coverage
                            // unknown. The rule is still added with the fields it already has.
                            info.CoversTarget = null;
                        }

                        results.Add(info);
                    }
                    catch (Exception)
                    {
                        // A rule that cannot be read is kept as an "Unreadable" entry, so results
                        // still holds one entry per index.
                        results.Add(new ConditionalFormatInfo
                        {
                            Range = range,
                            Type = "Unreadable"
                        });
                    }
                    finally
                    {
                        // Per-rule objects are released on every iteration, in reverse order of
                        // acquisition.
                        ComCleanup.Release(targetRange);
                        ComCleanup.Release(appliesRange);
                        ComCleanup.Release(fc);
                    }
                }

                // These passes run only after all COM reads have finished, and they receive the
                // worksheet name.
                ResolveUniqueOrDuplicateFromFile(worksheet, uniqueOrDuplicateOrder);
                AnchorExpressionFormulasFromFile(worksheet, results);

                return results;
            }
            catch (Exception)
            {
                // Any other exception is reported as null, the same as a failed read.
                return null;
            }
            finally
            {
                // Release runs on every exit path, including the early null returns. It releases
                // each rule's objects first, then the collection, range, sheet and workbook.
                ComCleanup.Release(formatConditions);
                ComCleanup.Release(target);
                ComCleanup.Release(sheet);
                ComCleanup.Release(workbook);
            }
        }
    }
}
