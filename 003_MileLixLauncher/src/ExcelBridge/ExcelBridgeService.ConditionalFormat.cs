/*
 * Reads cell number formats and conditional-format rules from an Excel range through late-bound
 * COM objects. GetNumberFormatSegments returns a single segment when the whole range reports one
 * format; otherwise it walks the columns, adding one segment for each uniform column and vertical
 * runs of equal format for mixed columns, within a cell budget. The two conditional-format methods
 * both filter the list from GetConditionalFormats by type, matching case-insensitively or through
 * CfTypesEquivalent. Each COM object obtained here is handed to ComCleanup.Release in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Interfaces;

namespace MileLix.Launcher.ExcelBridge
{
    public partial class ExcelBridgeService : IExcelBridge
    {
        public List<NumberFormatSegment> GetNumberFormatSegments(string worksheet, string range, int maxCells)
        {
            // These start as null so the outer finally can release whichever objects were obtained
            // before any exception.
            dynamic ws = null;
            dynamic wb = null;
            dynamic sel = null;
            dynamic rows = null;
            dynamic cols = null;

            try
            {
                sel = GetRange(worksheet, range, out ws, out wb);
                // A missing range yields null rather than an empty list; the finally block still
                // runs.
                if (sel == null) return null;

                rows = sel.Rows;
                cols = sel.Columns;
                int rc = (int)rows.Count;
                int cc = (int)cols.Count;

                var list = new List<NumberFormatSegment>();

                // Fast path: single cell or uniform range — ask once
                string rangeNf = sel.NumberFormat as string;
                // A non-string NumberFormat, as Excel reports for a range of mixed formats, gives
                // null here and falls through to the per-column walk.
                if (rangeNf != null)
                {
                    list.Add(new NumberFormatSegment
                    {
                        Address = PlainAddress(sel),
                        NumberFormat = rangeNf,
                        RowOffset = 0,
                        ColumnOffset = 0,
                        RowCount = rc,
                        ColumnCount = cc
                    });
                    return list;
                }

                // Mixed per-cell: run-length segments by column then row.
                // NumberFormat is read per cell; this loop is read-only.
                int limit = Math.Max(1, maxCells);

                // The budget is at least one even when maxCells is zero or negative. A uniform
                // column costs one and each cell read costs one, so maxCells 5 on a three-row
                // range with a uniform first column and a mixed second column spends 1 + 3 and
                // leaves 1. Once the budget is spent, the rest of the range is left out of the
                // result.
                for (int col = 1; col <= cc && limit > 0; col++)
                {
                    dynamic colRange = null;
                    dynamic colCells = null;
                    try
                    {
                        colRange = cols[col];

                        string colNf = colRange.NumberFormat as string;
                        if (colNf != null)
                        {
                            list.Add(new NumberFormatSegment
                            {
                                Address = PlainAddress(colRange),
                                NumberFormat = colNf,
                                RowOffset = 0,
                                ColumnOffset = col - 1,
                                RowCount = rc,
                                ColumnCount = 1
                            });
                            limit--;
                            continue;
                        }

                        colCells = colRange.Cells;

                        // Mixed within column: vertical run-length
                        NumberFormatSegment current = null;
                        // The budget is also decremented on the continue path, because the
                        // decrement sits in the loop header.
                        for (int row = 1; row <= rc && limit > 0; row++, limit--)
                        {
                            dynamic cell = null;
                            try
                            {
                                cell = colCells[row, 1];
                                // A non-string format becomes the empty string so that such cells
                                // still form runs with one another.
                                string nf = cell.NumberFormat as string ?? string.Empty;

                                // If rows 1–3 hold "0.00" and row 4 holds "@", this makes one
                                // segment with RowOffset 0 and RowCount 3, then a new one at
                                // RowOffset 3. The segment keeps the address of its first cell
                                // while RowCount grows.
                                if (current != null && current.NumberFormat == nf)
                                {
                                    current.RowCount++;
                                    continue;
                                }

                                current = new NumberFormatSegment
                                {
                                    Address = PlainAddress(cell),
                                    NumberFormat = nf,
                                    RowOffset = row - 1,
                                    ColumnOffset = col - 1,
                                    RowCount = 1,
                                    ColumnCount = 1
                                };
                                list.Add(current);
                            }
                            finally
                            {
                                // Each cell is released on every iteration, including those that
                                // extend a run.
                                ComCleanup.Release(cell);
                            }
                        }
                    }
                    finally
                    {
                        ComCleanup.Release(colCells);
                        ComCleanup.Release(colRange);
                    }
                }

                return list;
            }
            catch (Exception)
            {
                // Any COM or binding failure returns null and discards segments already collected.
                return null;
            }
            finally
            {
                ComCleanup.Release(cols);
                ComCleanup.Release(rows);
                ComCleanup.Release(sel);
                ComCleanup.Release(ws);
                ComCleanup.Release(wb);
            }
        }

        public bool HasConditionalFormat(string worksheet, string range, string formatType)
        {
            var list = GetConditionalFormats(worksheet, range);
            if (list == null || list.Count == 0) return false;
            // A null or empty type asks whether any conditional format exists.
            if (string.IsNullOrEmpty(formatType)) return true;

            return list.Any(r => string.Equals(r.Type, formatType, StringComparison.OrdinalIgnoreCase)
                              || CfTypesEquivalent(r.Type, formatType));
        }

        public ConditionalFormatInfo GetConditionalFormat(string worksheet, string range, string formatType = null)
        {
            var list = GetConditionalFormats(worksheet, range);
            if (list == null || list.Count == 0) return null;
            // With no type given, the first rule in the list is returned.
            if (string.IsNullOrEmpty(formatType)) return list[0];
            // Returns null when no rule matches the requested type.
            return list.FirstOrDefault(r => string.Equals(r.Type, formatType, StringComparison.OrdinalIgnoreCase)
                                         || CfTypesEquivalent(r.Type, formatType));
        }
    }
}
