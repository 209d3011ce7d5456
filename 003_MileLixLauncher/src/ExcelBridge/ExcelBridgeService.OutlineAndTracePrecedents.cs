/*
 * Reads Excel outline (grouping) levels through COM for a worksheet range and reports whether the
 * range sits in a row or column group and whether it is collapsed; the file also exposes a
 * trace-precedents check. GetGroupInfo resolves the range, sizes its grid, and calls
 * ReadOutlineLevels once per direction to get per-line levels padded with one neighbour on each
 * side. It then uses the first in-range level to choose a direction and its hidden flag. Every COM
 * object it obtains is released in finally blocks, whether the call succeeds or fails.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MileLix.Contracts.DTOs;

namespace MileLix.Launcher.ExcelBridge
{
    public partial class ExcelBridgeService : MileLix.Contracts.Interfaces.IExcelBridge
    {
        /// <summary>
        /// 取得範圍所屬的群組資訊（支援巢狀群組）。
        /// 回傳 GroupInfo（范圍位置、方向、折疊狀態）或 null（非群組）。
        /// </summary>
        public GroupInfo GetGroupInfo(string worksheet, string range)
        {
            // Filled through the out parameters of ReadOutlineLevels; they only matter when a
            // level list comes back.
            bool allRowsHidden = false;
            bool allColsHidden = false;

            // Declared outside the try so the finally block can release whatever was acquired
            // before a failure.
            dynamic ws = null, wb = null, targetRange = null, rowsObj = null, colsObj = null;

            try
            {
                targetRange = GetRange(worksheet, range, out ws, out wb);
                // Returning here still runs the finally block, so ws and wb are released too.
                if (targetRange == null) return null;

                // 抓取行/列的完整網格範圍 (利用 Excel 的 Row, Column, Rows.Count, Columns.Count)
                rowsObj = targetRange.Rows;
                colsObj = targetRange.Columns;

                // Example: a range starting at row 5 with 3 rows gives FirstRow 5 and LastRow 5 +
                // 3 - 1 = 7.
                int firstRowIdx = (int)targetRange.Row;
                int firstColIdx = (int)targetRange.Column;
                int rCount = (int)rowsObj.Count;
                int cCount = (int)colsObj.Count;

                string address = (string)targetRange.Address;
                // Matches whole-row addresses such as "$3:$5"; the next pattern matches
                // whole-column addresses such as "$A:$C", with up to three letters.
                bool isRowsFull = System.Text.RegularExpressions.Regex.IsMatch(address, @"^\$?\d+:\$?\d+$");
                bool isColsFull = System.Text.RegularExpressions.Regex.IsMatch(address, @"^\$?[A-Za-z]{1,3}:\$?[A-Za-z]{1,3}$");

                GroupInfo info = new GroupInfo
                {
                    Range = range,
                    FirstRow = firstRowIdx,
                    LastRow = firstRowIdx + rCount - 1,
                    FirstColumn = firstColIdx,
                    LastColumn = firstColIdx + cCount - 1
                };

                // 讀取行階層 (針對具體行、或是選取範圍包含行)
                if (!isColsFull && rCount <= MaxOutlineLines)
                {
                    // Skipped for whole-column selections and when the row count exceeds
                    // MaxOutlineLines, which bounds how many per-line COM reads are made.
                    info.RowOutlineLevels = ReadOutlineLevels(ws, true, firstRowIdx, rCount, out allRowsHidden);
                    // RowsHidden stays null when the read failed, so callers can tell "unknown"
                    // from "not hidden".
                    info.RowsHidden = info.RowOutlineLevels != null ? (bool?)allRowsHidden : null;
                }

                // 讀取列階層 (針對具體列、或是選取範圍包含列)
                if (!isRowsFull && cCount <= MaxOutlineLines)
                {
                    info.ColumnOutlineLevels = ReadOutlineLevels(ws, false, firstColIdx, cCount, out allColsHidden);
                    info.ColumnsHidden = info.ColumnOutlineLevels != null ? (bool?)allColsHidden : null;
                }

                // Neither direction could be read, so the range is reported as not grouped.
                if (info.RowOutlineLevels == null && info.ColumnOutlineLevels == null)
                    return null;

                // 決定主要的關係方向
                if (info.RowOutlineLevels != null && info.RowOutlineLevels.Count > 1 && info.RowOutlineLevels[1] > 1)
                {
                    // Index 1 is the range's first line, because index 0 holds the line before it;
                    // rows win when both directions qualify.
                    info.Direction = "Rows";
                    // A failed hidden read counts as expanded.
                    info.IsCollapsed = info.RowsHidden ?? false;
                }
                else if (info.ColumnOutlineLevels != null && info.ColumnOutlineLevels.Count > 1 && info.ColumnOutlineLevels[1] > 1)
                {
                    info.Direction = "Columns";
                    info.IsCollapsed = info.ColumnsHidden ?? false;
                }

                // If no first line has a level above 1, Direction and IsCollapsed are left
                // unassigned, but the info is still returned.
                return info;
            }
            catch (Exception)
            {
                // Any COM or cast failure is reported the same way as "no group".
                return null;
            }
            finally
            {
                ComCleanup.Release(colsObj);
                ComCleanup.Release(rowsObj);
                ComCleanup.Release(targetRange);
                ComCleanup.Release(ws);
                ComCleanup.Release(wb);
            }
        }

        /// <summary>
        /// 輔助函式：一次從 Excel 讀取行或列的階層記錄與隱藏狀態（在 List 中保持行列索引對齊）。
        /// </summary>
        private static List<int> ReadOutlineLevels(dynamic ws, bool rows, int first, int count, out bool allHidden)
        {
            // Starts true and is cleared by the first visible line inside the range.
            allHidden = true;
            int max = rows ? MileLix.ExamEngine.Ooxml.A1Range.MaxRow : MileLix.ExamEngine.Ooxml.A1Range.MaxColumn;
            dynamic lines = null;
            try
            {
                lines = rows ? ws.Rows : ws.Columns;
                // 擴大讀取 [first - 1, first + count]，包含前一行與後一行，以利於後續判斷相鄰的群組區段
                var levels = new List<int>(count + 2);
                for (int i = first - 1; i <= first + count; i++)
                {
                    if (i < 1 || i > max)
                    {
                        // 越界的補位 0，保持索引與 List[0] 為 first - 1 的一一對應
                        levels.Add(0);
                    }
                    else
                    {
                        dynamic row = null;
                        try
                        {
                            row = lines[i];
                            levels.Add((int)row.OutlineLevel);
                            // Neighbour lines contribute levels only, never to the hidden check.
                            if (i >= first && i < first + count && !(bool)row.Hidden)
                                allHidden = false;
                        }
                        finally { ComCleanup.Release(row); }
                    }
                }
                return levels;
            }
            catch (Exception) { return null; }
            finally { ComCleanup.Release(lines); }
        }

        /// <summary>
        /// 偵測該儲存格是否有「顯示引用關係」(Trace Precedents) 箭頭紀錄。
        /// </summary>
        public bool HasTracePrecedents(string worksheet, string cellRef)
        {
            // Delegates to HasTraceArrow, passing true as its third argument.
            return HasTraceArrow(worksheet, cellRef, true);
        }
    }
}
