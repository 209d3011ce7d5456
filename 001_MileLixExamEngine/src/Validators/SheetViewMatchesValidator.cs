/*
 * Turns the rule's expected keys into a list of small check delegates, each paired with a readable
 * sentence, and runs them against the sheet view read from the workbook. The same Parse routine
 * runs afresh in three places: CheckRule uses it to reject a bad configuration, DescribeExpected
 * to build the expected text, and Evaluate to run the checks. Nothing parsed is kept between
 * calls. Frozen and split panes are worked out from the pane state, the split amounts and the
 * top-left cell. Helpers turn these into row and column counts, a freeze cell and a description
 * for messages.
 */
using System;
using System.Collections.Generic;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.ExamEngine.Ooxml;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Checks how a worksheet is displayed — the view (normal, page layout, page break preview),
    /// whether formulas are shown, gridlines, headings, the zoom — and whether its window is frozen
    /// into panes or split into several panes.
    /// </summary>
    public class SheetViewMatchesValidator : WorksheetLayoutValidatorBase
    {
        /// <summary>
        /// Shared by AcceptedKeys and the no-expectation report. The misconfiguration hint in
        /// CheckRule spells the same keys out separately, so both lists must be changed together.
        /// </summary>
        private const string Keys = "view, showFormulas, showGridlines, showHeadings, zoom, "
                                   + "freezePanes, frozenRows, frozenColumns, freezeAt, split, splitPanes";

        public override ValidatorType Type => ValidatorType.SheetViewMatches;

        protected override string AcceptedKeys => Keys;

        // A chart sheet has a single plot view, not cell panes.
        protected override bool AllowsChartSheets => false;

        /// <summary>
        /// Only the configuration is checked here. A parse problem becomes a misconfigured result,
        /// a rule with none of the keys becomes a no-expectation result, and null is returned
        /// otherwise.
        /// </summary>
        protected override TaskResult CheckRule(ValidatorRule rule)
        {
            ValidatorExpected e = rule.Expected;
            List<Action<SheetViewInfo, CheckTally>> checks;
            List<string> described;
            string problem = Parse(e, out checks, out described);
            if (problem != null)
            {
                return Misconfigured(rule, problem,
                    "Expected sheet view keys: view, showFormulas, showGridlines, showHeadings, "
                    + "zoom, freezePanes, frozenRows, frozenColumns, freezeAt, split, splitPanes.");
            }
            return checks.Count == 0 ? NoCheckableExpectation(rule, Keys) : null;
        }

        protected override string DescribeExpected(ValidatorRule rule)
        {
            List<Action<SheetViewInfo, CheckTally>> checks;
            List<string> described;
            // The returned problem is ignored here, so the description lists whatever checks Parse
            // managed to read before it returned.
            Parse(rule.Expected, out checks, out described);
            return "Expected the view of '" + rule.Target?.Worksheet + "': " + String.Join("; ", described) + ".";
        }

        protected override void Evaluate(ValidatorRule rule, WorksheetLayoutInfo layout, CheckTally check)
        {
            List<Action<SheetViewInfo, CheckTally>> checks;
            List<string> described;
            Parse(rule.Expected, out checks, out described);
            // Each check calls the tally's Add once, with a pass flag and a message that states
            // both the found and the expected value.
            foreach (Action<SheetViewInfo, CheckTally> each in checks)
            {
                each(layout.View, check);
            }
        }

        /// <summary>
        /// Reads the expectation into a list of checks, or reports why it could not be understood
        /// (<paramref name="described"/> collects the same checks as sentences, for messages).
        /// </summary>
        private static string Parse(ValidatorExpected e, out List<Action<SheetViewInfo, CheckTally>> checks,
                                    out List<string> described)
        {
            checks = new List<Action<SheetViewInfo, CheckTally>>();
            described = new List<string>();
            string problem = null;

            object raw = GetAdditionalRaw(e, "view");
            if (raw != null)
            {
                string want;
                // The raw value is normalized by ExpectationText.Key and compared with the
                // lowercase spellings below. It is then mapped back to the spelling used in
                // messages, and the check compares it case-insensitively with the view read from
                // the file.
                string key = ExpectationText.Key(ValueToString(raw));
                if (key == "normal") want = "normal";
                else if (key == "pagelayout") want = "pageLayout";
                else if (key == "pagebreakpreview") want = "pageBreakPreview";
                else return "expected.view must be \"normal\", \"pageLayout\" or \"pageBreakPreview\", got '" + ValueToString(raw) + "'.";
                described.Add(want + " view");
                // Each block declares its own want inside the if, so every lambda captures a
                // separate value. The shared flag variable is read before the lambda is built, so
                // reusing it for the next key does not change earlier checks.
                checks.Add((v, t) => t.Add(String.Equals(v.View, want, StringComparison.OrdinalIgnoreCase),
                    v.View + " view (expected " + want + ")."));
            }

            bool? flag;
            // TryBoolKey records a bad value in problem but parsing continues, so the first bad
            // key's message is the one returned.
            if (TryBoolKey(e, "showFormulas", out flag, ref problem))
            {
                bool want = flag.Value;
                described.Add(want ? "formulas shown" : "formula results shown");
                checks.Add((v, t) => t.Add(v.ShowFormulas == want,
                    "Show Formulas " + (v.ShowFormulas ? "on" : "off") + " (expected " + (want ? "on" : "off") + ")."));
            }
            if (TryBoolKey(e, "showGridlines", out flag, ref problem))
            {
                bool want = flag.Value;
                described.Add(want ? "gridlines shown" : "gridlines hidden");
                checks.Add((v, t) => t.Add(v.ShowGridLines == want,
                    "gridlines " + (v.ShowGridLines ? "shown" : "hidden") + " (expected " + (want ? "shown" : "hidden") + ")."));
            }
            if (TryBoolKey(e, "showHeadings", out flag, ref problem))
            {
                bool want = flag.Value;
                described.Add(want ? "headings shown" : "headings hidden");
                checks.Add((v, t) => t.Add(v.ShowHeadings == want,
                    "headings " + (v.ShowHeadings ? "shown" : "hidden") + " (expected " + (want ? "shown" : "hidden") + ")."));
            }

            int zoom;
            // Zoom is accepted only within the 10 to 400 range given to TryIntKey. The check needs
            // exact equality with ZoomScale.
            if (TryIntKey(e, "zoom", 10, 400, out zoom, ref problem))
            {
                described.Add("zoom " + zoom + "%");
                checks.Add((v, t) => t.Add(v.ZoomScale == zoom,
                    "zoom " + v.ZoomScale + "% (expected " + zoom + "%)."));
            }

            if (TryBoolKey(e, "freezePanes", out flag, ref problem))
            {
                bool want = flag.Value;
                described.Add(want ? "panes frozen" : "panes not frozen");
                checks.Add((v, t) => t.Add(IsFrozen(v) == want,
                    DescribePanes(v) + " (expected " + (want ? "frozen panes" : "no frozen panes") + ")."));
            }

            int rows;
            // This is a count rather than a cell: 0 means no frozen rows. A frozen view whose
            // top-left cell is not in row 1 also reads as 0 (see FrozenTopRows).
            if (TryIntKey(e, "frozenRows", 0, A1Range.MaxRow, out rows, ref problem))
            {
                described.Add(rows + " top row(s) frozen");
                checks.Add((v, t) =>
                {
                    int have = FrozenTopRows(v);
                    t.Add(have == rows, DescribePanes(v) + ": " + have + " top row(s) frozen (expected " + rows + ").");
                });
            }
            int cols;
            if (TryIntKey(e, "frozenColumns", 0, A1Range.MaxColumn, out cols, ref problem))
            {
                described.Add(cols + " left column(s) frozen");
                checks.Add((v, t) =>
                {
                    int have = FrozenLeftColumns(v);
                    t.Add(have == cols, DescribePanes(v) + ": " + have + " left column(s) frozen (expected " + cols + ").");
                });
            }

            object rawFreezeAt = GetAdditionalRaw(e, "freezeAt");
            if (rawFreezeAt != null)
            {
                int frow, fcolumn;
                string text = ValueToString(rawFreezeAt);
                // The cell is re-rendered with CellName so the expected text has the same form as
                // FreezeCell's result. An unfrozen view gives null, which never equals it.
                if (!A1Range.TryCell(text, out frow, out fcolumn))
                {
                    return "expected.freezeAt must be a cell such as \"B2\", got '" + text + "'.";
                }
                string want = A1Range.CellName(frow, fcolumn);
                described.Add("panes frozen at " + want);
                checks.Add((v, t) =>
                {
                    string have = FreezeCell(v);
                    t.Add(have == want, DescribePanes(v) + " (expected panes frozen at " + want + ").");
                });
            }

            // Kept so that splitPanes, read next, can reject an expectation of both split false
            // and a pane count. This is why split has to be parsed first.
            bool? split = null;
            if (TryBoolKey(e, "split", out flag, ref problem))
            {
                bool want = flag.Value;
                split = want;
                described.Add(want ? "window split" : "window not split");
                checks.Add((v, t) => t.Add(IsSplit(v) == want,
                    DescribePanes(v) + " (expected " + (want ? "a split window" : "no split") + ")."));
            }
            int panes;
            if (TryIntKey(e, "splitPanes", 2, 4, out panes, ref problem))
            {
                // 3 lies inside the 2 to 4 range TryIntKey allows, but SplitPaneCount yields only
                // 0, 2 or 4.
                if (panes == 3)
                {
                    return "expected.splitPanes must be 2 (split one way) or 4 (split both ways), got '3'.";
                }
                if (split == false)
                {
                    return "expected.splitPanes contradicts expected.split false (leave one of them out).";
                }
                described.Add("window split into " + panes + " panes");
                checks.Add((v, t) =>
                {
                    int have = SplitPaneCount(v);
                    // When the window is not split, have is 0 and the message falls back to the
                    // general pane description, for example a frozen-pane summary.
                    t.Add(have == panes,
                        have > 0
                            ? "window split into " + have + " panes (" + DescribeSplit(v) + ") (expected " + panes + " panes)."
                            : DescribePanes(v) + " (expected the window split into " + panes + " panes).");
                });
            }

            // Here problem can be non-null only through TryBoolKey or TryIntKey. The direct
            // returns for view, freezeAt and splitPanes exit before any later keys are read.
            return problem;
        }

        /// <summary>How many panes a split window has — 2 for a split one way, 4 for both — or 0 when unsplit.</summary>
        private static int SplitPaneCount(SheetViewInfo v)
        {
            // Example: a split state with XSplit 0 and YSplit 1500 gives 2 panes, and both amounts
            // positive gives 4.
            if (!IsSplit(v))
            {
                return 0;
            }
            return v.XSplit > 0 && v.YSplit > 0 ? 4 : 2;
        }

        private static string DescribeSplit(SheetViewInfo v)
        {
            if (v.XSplit > 0 && v.YSplit > 0)
            {
                return "split both ways";
            }
            // This is reached only for a split window, so at least one amount is positive. A
            // YSplit alone divides top from bottom.
            return v.YSplit > 0 ? "a horizontal split: top and bottom panes" : "a vertical split: left and right panes";
        }

        private static bool IsFrozen(SheetViewInfo v)
        {
            // frozenSplit counts as frozen as well, so such a view satisfies freezePanes true.
            return String.Equals(v.PaneState, "frozen", StringComparison.OrdinalIgnoreCase)
                || String.Equals(v.PaneState, "frozenSplit", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSplit(SheetViewInfo v)
        {
            // A split state with both amounts zero counts as not split.
            return String.Equals(v.PaneState, "split", StringComparison.OrdinalIgnoreCase)
                && (v.XSplit > 0 || v.YSplit > 0);
        }

        private static void TopLeft(SheetViewInfo v, out int row, out int column)
        {
            // A missing or unreadable top-left cell is taken as A1, so the frozen area is counted
            // from the first row and column.
            if (!A1Range.TryCell(v.TopLeftCell, out row, out column))
            {
                row = 1;
                column = 1;
            }
        }

        private static int FrozenTopRows(SheetViewInfo v)
        {
            // Example: state frozen, YSplit 1 and top-left A1 give 1. The same pane with top-left
            // A5 gives 0, because the frozen rows no longer start at row 1.
            if (!IsFrozen(v) || v.YSplit < 1)
            {
                return 0;
            }
            int top, left;
            TopLeft(v, out top, out left);
            return top == 1 ? (int)Math.Round(v.YSplit) : 0;
        }

        private static int FrozenLeftColumns(SheetViewInfo v)
        {
            // Mirrors FrozenTopRows for columns: XSplit 2 with the top-left cell in column A gives
            // 2.
            if (!IsFrozen(v) || v.XSplit < 1)
            {
                return 0;
            }
            int top, left;
            TopLeft(v, out top, out left);
            return left == 1 ? (int)Math.Round(v.XSplit) : 0;
        }

        private static string FreezeCell(SheetViewInfo v)
        {
            // The freeze cell is the first cell below and to the right of the frozen area:
            // top-left A1 with YSplit 1 and XSplit 2 gives C2.
            if (!IsFrozen(v))
            {
                return null;
            }
            int top, left;
            TopLeft(v, out top, out left);
            return A1Range.CellName(top + (int)Math.Round(v.YSplit), left + (int)Math.Round(v.XSplit));
        }

        private static string DescribePanes(SheetViewInfo v)
        {
            if (IsFrozen(v))
            {
                int top, left;
                TopLeft(v, out top, out left);
                // Example: top-left A1 with YSplit 1 and XSplit 2 gives last frozen row 1 and last
                // frozen column 2. This reads as "panes frozen at C2 (row 1, columns A-B)".
                int lastFrozenRow = top + (int)Math.Round(v.YSplit) - 1;
                int lastFrozenColumn = left + (int)Math.Round(v.XSplit) - 1;
                string rows = v.YSplit < 1 ? "no rows"
                    : (lastFrozenRow == top ? "row " + top : "rows " + top + "-" + lastFrozenRow);
                string columns = v.XSplit < 1 ? "no columns"
                    : (lastFrozenColumn == left ? "column " + A1Range.ColumnName(left)
                                                : "columns " + A1Range.ColumnName(left) + "-" + A1Range.ColumnName(lastFrozenColumn));
                return "panes frozen at " + FreezeCell(v) + " (" + rows + ", " + columns + ")";
            }
            // A split window is named only in general terms here; DescribeSplit supplies its
            // direction.
            if (IsSplit(v))
            {
                return "window split into panes";
            }
            return "no frozen or split panes";
        }
    }
}
