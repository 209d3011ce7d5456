/*
 * Checks that a target set of rows or columns carries an outline (grouping) and, optionally, that
 * the group is collapsed or expanded. ValidateCore takes its target from startRow/endRow, from
 * groupRange, or from the rule's target. The first two also demand that the group begins and ends
 * exactly at the target. The direction comes from options or the address shape; when still
 * unknown, both axes are tried. CheckAxis judges the outline levels returned by the bridge and
 * appends notes that become the result's evidence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Validates that rows or columns of a range have been grouped (Data → Group, row/column headers) — and,
    /// when requested, that a given range IS the grouped one so the group starts and ends exactly there.
    /// Expected options: "groupType"/"direction" (rows|columns), "startRow"+"endRow" or "groupRange",
    /// and optional "isCollapsed".
    /// </summary>
    public class GroupingExistsValidator : ValidatorBase
    {
        public override ValidatorType Type
        {
            get { return ValidatorType.GroupingExists; }
        }

        protected override TaskResult ValidateCore(Contracts.Interfaces.IExcelBridge excel, ValidatorRule rule)
        {
            string sheet = rule.Target?.Worksheet;
            // Any value starting with "row" or "col" (case-insensitive) is accepted; other values
            // become null and fall back to inference.
            string direction = NormalizeDirection(FirstAdditionalString(rule.Expected, "groupType", "direction"));
            int? startRow = GetAdditionalNullableInt(rule.Expected, "startRow");
            int? endRow = GetAdditionalNullableInt(rule.Expected, "endRow");
            string groupRange = GetAdditionalString(rule.Expected, "groupRange");
            bool? wantCollapsed = GetAdditionalNullableBool(rule.Expected, "isCollapsed");

            bool exact = false;
            string address = rule.Target?.RangeReference ?? rule.Target?.CellReference;
            // Only a complete pair counts; a lone startRow or endRow is ignored. The pair wins
            // over groupRange and the rule target and yields a whole-row address such as "5:10".
            if (startRow != null && endRow != null)
            {
                address = startRow.Value + ":" + endRow.Value;
                exact = true;
                if (direction == null) direction = "Rows";
            }
            else if (!string.IsNullOrWhiteSpace(groupRange))
            {
                // Unlike startRow/endRow, this path sets no default direction; it is inferred just
                // below.
                address = groupRange;
                exact = true;
            }

            if (string.IsNullOrWhiteSpace(address))
                return Misconfigured(rule, "no target range (rangeReference, groupRange or startRow/endRow) specified.", "Expected a range to be grouped.");
            if (direction == null)
                direction = InferDirection(address);

            string expected = "Expected " + (direction ?? "rows or columns") + " " + Describe(address)
                              + " to be grouped" + (exact ? " exactly (group starts and ends there)." : ".");

            try
            {
                GroupInfo info = excel.GetGroupInfo(sheet, address);
                if (info == null)
                    return CouldNotRead(rule, "the outline levels of " + address + " on '" + sheet + "'", expected);

                var notes = new List<string>();
                bool ok;
                // After normalisation and inference, direction is "Rows", "Columns" or null.
                if (direction == "Rows")
                {
                    ok = CheckAxis("row", info.RowOutlineLevels, info.FirstRow, info.LastRow, exact, notes);
                }
                else if (direction == "Columns")
                {
                    ok = CheckAxis("column", info.ColumnOutlineLevels, info.FirstColumn, info.LastColumn, exact, notes);
                }
                else
                {
                    // Either axis: pass if the target rows or the target columns are grouped.
                    var rows = new List<string>();
                    var cols = new List<string>();
                    bool rowOk = CheckAxis("row", info.RowOutlineLevels, info.FirstRow, info.LastRow, exact, rows);
                    bool colOk = CheckAxis("column", info.ColumnOutlineLevels, info.FirstColumn, info.LastColumn, exact, cols);
                    ok = rowOk || colOk;
                    // Reports the notes of the passing axis, rows first; when both fail, both sets
                    // of notes explain why.
                    notes.AddRange(rowOk ? rows : colOk ? cols : rows.Concat(cols));
                    // Re-pointed at the passing axis so the collapse check reads the matching
                    // hidden flag; null falls back to RowsHidden.
                    direction = rowOk ? "Rows" : colOk ? "Columns" : null; // for hidden check below
                }
                if (!ok)
                    return Fail(rule, string.Join(" ", notes), expected);

                if (wantCollapsed != null)
                {
                    // An unknown (null) hidden state never equals the wanted value, so it is
                    // treated as a mismatch.
                    bool? hidden = direction == "Columns" ? info.ColumnsHidden : info.RowsHidden;
                    if (hidden != wantCollapsed)
                    {
                        string state = hidden == null ? "unknown" : (hidden.Value ? "collapsed" : "expanded");
                        // Half points use integer division, so 5 points award 2; rules under 2
                        // points or without partial credit simply fail.
                        if (rule.AllowPartialCredit && rule.Points >= 2)
                            return Partial(rule, rule.Points / 2, string.Join(" ", notes) + " Group is " + state + ".",
                                           "Expected the group to be " + (wantCollapsed.Value ? "collapsed" : "expanded") + ".");
                        return Fail(rule, string.Join(" ", notes) + " Group is " + state + ".",
                                    "Expected the group to be " + (wantCollapsed.Value ? "collapsed" : "expanded") + ".");
                    }
                }
                return Pass(rule, string.Join(" ", notes));
            }
            catch (Exception e)
            {
                return Fail(rule, "Error checking grouping on " + address + ": " + e.Message, expected);
            }
        }

        /// <summary>
        /// levels holds count+2 entries: the level before the range, one per row or column, then
        /// the level after. Rows 5-7 need at least 5 entries. A level of 1 or lower counts as not
        /// grouped. In exact mode the first and last levels must exceed their outside neighbours.
        /// Example: before=1, levels 2,2,2, after=1 passes, but after=2 means the group continues
        /// past the range and fails.
        /// </summary>
        private static bool CheckAxis(string label, List<int> levels, int first, int last, bool exact, List<string> notes)
        {
            int count = last - first + 1;
            // element 0 is the level of the row/column before the range, then one per row, then the level after
            if (levels == null || count <= 0 || levels.Count < count + 2)
            {
                notes.Add(label + " outline levels could not be read.");
                return false;
            }
            var grouped = levels.Skip(1).Take(count).ToList();
            int before = levels[0];
            int after = levels[count + 1];

            var notGrouped = new List<int>();
            for (int i = 0; i < grouped.Count; i++)
                if (grouped[i] <= 1) notGrouped.Add(first + i);

            string range = label == "row" ? "rows " + first + "-" + last : "columns " + ColumnLetter(first) + "-" + ColumnLetter(last);
            if (notGrouped.Count > 0)
            {
                // At most eight offending rows or columns are listed, followed by "..." when there
                // are more.
                string sample = string.Join(", ", notGrouped.Take(8).Select(i => label == "row" ? i.ToString() : ColumnLetter(i)));
                notes.Add(notGrouped.Count + " of " + count + " " + label + "s in " + range + " are not grouped ("
                          + sample + (notGrouped.Count > 8 ? ", ..." : string.Empty) + ").");
                return false;
            }
            if (exact)
            {
                bool startsExactly = grouped[0] > before;
                bool endsExactly = grouped[grouped.Count - 1] > after;
                if (!startsExactly || !endsExactly)
                {
                    notes.Add(range + " are grouped, but the group does not start and end exactly there "
                              + "(outline levels: before=" + before + ", first=" + grouped[0] + ", last=" + grouped[grouped.Count - 1] + ", after=" + after + ").");
                    return false;
                }
            }
            // Lists each distinct outline level found, so nested groups show as e.g. "2,3".
            notes.Add(range + " are grouped (outline levels " + string.Join(",", grouped.Distinct()) + ").");
            return true;
        }

        private static string NormalizeDirection(string direction)
        {
            if (string.IsNullOrWhiteSpace(direction)) return null;
            string d = direction.Trim().ToLowerInvariant();
            if (d.StartsWith("row")) return "Rows";
            if (d.StartsWith("col")) return "Columns";
            return null;
        }

        private static string InferDirection(string range)
        {
            string r = range.Replace("$", string.Empty).Trim();
            // "5" or "5:10" means rows, and "C" or "C:F" means columns; a cell range such as
            // "B2:D9" returns null.
            if (Regex.IsMatch(r, @"^\d+(:\d+)?$")) return "Rows";
            if (Regex.IsMatch(r, @"^[A-Za-z]{1,3}(:[A-Za-z]{1,3})?$")) return "Columns";
            return null;
        }

        private static string Describe(string range)
        {
            return range.Replace("$", string.Empty);
        }

        private static string ColumnLetter(int col)
        {
            string letter = string.Empty;
            while (col > 0)
            {
                int m = (col - 1) % 26;
                letter = ((char)('A' + m)) + letter;
                col = (col - 1) / 26;
            }
            return letter;
        }
    }
}
