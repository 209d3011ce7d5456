using System;
using System.Collections.Generic;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;
using MileLix.ExamEngine.Ooxml;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Verifies that sparklines exist where the task asked for them, and - when
    /// the expectation says so - that they are the right kind and that each one
    /// plots the right data.
    ///
    /// <code>
    /// "validator": {
    ///   "type": "SparklineExists",
    ///   "target":   { "worksheet": "Sales", "cellReference": "N2:N6" },
    ///   "expected": {
    ///     "sparklineType": "Line",          // optional: Line, Column or WinLoss
    ///     "sourceData":    "B2:M6",         // optional: the plotted range
    ///     "showMarkers":   true,            // optional: any of showMarkers,
    ///     "showHigh":      true,            //           showHigh, showLow,
    ///     "showFirst":     false,           //           showFirst, showLast,
    ///     "showLast":      false,           //           showNegative
    ///   }
    /// }
    /// </code>
    ///
    /// The sparklines are read from a saved copy of the workbook.
    /// </summary>
    public class SparklineExistsValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.SparklineExists;

        /// <summary>The sparkline switches the expectation can name.</summary>
        private static readonly string[] Flags =
        {
            "showMarkers", "showHigh", "showLow", "showFirst", "showLast", "showNegative"
        };

        /// <summary>
        /// Any key outside the first five falls to ShowNegative, so callers must pass only names
        /// from Flags.
        /// </summary>
        private static bool Flag(SparklineInfo s, string key)
        {
            switch (key)
            {
                case "showMarkers":  return s.ShowMarkers;
                case "showHigh":     return s.ShowHigh;
                case "showLow":      return s.ShowLow;
                case "showFirst":    return s.ShowFirst;
                case "showLast":     return s.ShowLast;
                default:             return s.ShowNegative;
            }
        }

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            var sheet = rule.Target?.Worksheet;
            // CellReference wins over RangeReference when both are given.
            var cell = rule.Target?.CellReference ?? rule.Target?.RangeReference;
            var location = A1Range.Parse(cell);
            // Whole-column or whole-row targets are rejected because the cell-by-cell search below
            // would walk a million rows.
            if (string.IsNullOrWhiteSpace(sheet) || location == null || location.IsWholeColumns || location.IsWholeRows)
            {
                return Misconfigured(rule,
                    $"the target needs a worksheet and the sparkline cell(s) (got '{cell}').",
                    "Expected target.cellReference, e.g. \"N2\".");
            }
            // A sparkline is one cell; tolerate a generous block, not a sheet.
            if ((long)(location.Row2 - location.Row1 + 1) * (location.Column2 - location.Column1 + 1) > 500L)
            {
                return Misconfigured(rule, $"the target {location.Address} has more than 500 cells.",
                    "Expected the sparkline cells.");
            }

            var expectedType = GetAdditionalString(rule.Expected, "sparklineType");
            string wantType = null;
            if (!string.IsNullOrWhiteSpace(expectedType))
            {
                var key = ExpectationText.Key(expectedType);
                // "stacked" is accepted as another spelling of WinLoss; any other text is a rule
                // error, not a failing answer.
                wantType = key == "line" ? "Line"
                         : key == "column" ? "Column"
                         : key == "winloss" || key == "stacked" ? "WinLoss"
                         : null;
                if (wantType == null)
                    return Misconfigured(rule,
                        $"unknown expected.sparklineType '{expectedType}' (use Line, Column or WinLoss).",
                        "Expected Line, Column or WinLoss.");
            }

            var expectedSource = GetAdditionalString(rule.Expected, "sourceData");
            A1Range wantSource = null;
            if (!string.IsNullOrWhiteSpace(expectedSource))
            {
                wantSource = A1Range.Parse(expectedSource);
                if (wantSource == null)
                    return Misconfigured(rule, $"expected.sourceData '{expectedSource}' is not a range.",
                        "Expected a range such as \"B2:M2\".");
            }

            // The switches the expectation names, each to an exact value, so
            // "markers on" and "markers off" are different answers.
            var flags = new List<KeyValuePair<string, bool>>();
            foreach (var key in Flags)
            {
                // Only switches the expectation names are checked; an absent key means "either
                // value", while a present key that is not a boolean makes the rule misconfigured.
                if (!HasAdditional(rule.Expected, key)) continue;
                var want = GetAdditionalNullableBool(rule.Expected, key);
                if (want == null)
                    return Misconfigured(rule, $"expected.{key} must be true or false.",
                        "Expected true or false.");
                flags.Add(new KeyValuePair<string, bool>(key, want.Value));
            }

            // The noun is pluralised unless the target is one cell, e.g. "Expected Line sparklines
            // in N2:N6 on 'Sales'".
            var expectedDesc = $"Expected {wantType ?? "a"} sparkline{(location.IsSingleCell ? "" : "s")}" +
                $" in {location.Address} on '{sheet}'" +
                (wantSource != null ? $" showing {expectedSource.Trim()}" : "") + ".";

            List<SparklineInfo> sparklines;
            try { sparklines = excel.GetSparklines(sheet); }
            catch (Exception ex)
            {
                return CouldNotRead(rule,
                    $"the sparklines of '{sheet}' ({ex.Message})", expectedDesc);
            }
            // A null list means no saved copy could be read, which differs from an empty list (the
            // sheet has no sparklines) and is reported as unreadable rather than as a wrong
            // answer.
            if (sparklines == null)
            {
                return CouldNotRead(rule,
                    $"the sparklines of '{sheet}' (no saved copy of the workbook could be read)",
                    expectedDesc);
            }

            var found = new List<SparklineInfo>();
            // Every cell of the target must hold a sparkline; the first empty cell fails the whole
            // task at once, so type, data and switches are never scored for a partial answer.
            for (var row = location.Row1; row <= location.Row2; row++)
            {
                for (var col = location.Column1; col <= location.Column2; col++)
                {
                    // A sparkline's location may itself be a range, so containment is tested
                    // rather than equality; one sparkline covering several cells is added once per
                    // cell it covers.
                    var sparkline = sparklines.FirstOrDefault(s =>
                    {
                        var at = A1Range.Parse(s.Location);
                        return at != null && at.Contains(row, col);
                    });
                    if (sparkline == null)
                    {
                        // At most six distinct locations are listed to keep the message short.
                        var having = sparklines.Count == 0 ? "the sheet has none"
                            : "sparklines are in " + string.Join(", ",
                                sparklines.Select(x => x.Location).Distinct().Take(6));
                        return Fail(rule,
                            $"No sparkline in {A1Range.CellName(row, col)} on '{sheet}' ({having}).",
                            expectedDesc);
                    }
                    found.Add(sparkline);
                }
            }

            var tally = new CheckTally();
            // Presence is always one passed check, so a correct placement with a wrong type scores
            // 1 of 2.
            tally.Add(true, $"{found.Count} sparkline cell(s) in {location.Address}.");

            if (wantType != null)
            {
                // Only the first mismatch is reported, but any single wrong sparkline fails the
                // type check.
                var wrong = found.FirstOrDefault(s =>
                    !string.Equals(s.SparklineType, wantType, StringComparison.OrdinalIgnoreCase));
                tally.Add(wrong == null, wrong == null
                    ? $"type {wantType}."
                    : $"{wrong.Location} is a {wrong.SparklineType} sparkline (expected {wantType}).");
            }

            if (wantSource != null)
            {
                var wrong = found.FirstOrDefault(s => !SourceMatches(s, wantSource, sheet));
                // A range covering several sparklines passes when it tiles the
                // block in order (B2:M6 across N2:N6, one row each), even if no
                // single sparkline plots it all.
                var tiled = wrong == null ? null : TiledInOrder(found, location, wantSource, sheet);
                // The data check passes if every sparkline plots the range itself or, failing
                // that, if together they tile it row by row or column by column.
                tally.Add(wrong == null || tiled != null, wrong == null
                    ? $"data range {expectedSource.Trim()}."
                    : tiled != null
                        ? $"data range {expectedSource.Trim()}, {tiled}."
                        : $"{wrong.Location} shows " +
                          $"{wrong.SourceData}{(wrong.GroupSourceData != null ? " (group " + wrong.GroupSourceData + ")" : "")} " +
                          $"(expected {expectedSource.Trim()}).");
            }

            foreach (var want in flags)
            {
                // Each named switch is its own check, so three wrong switches cost three points.
                var wrong = found.FirstOrDefault(s => Flag(s, want.Key) != want.Value);
                tally.Add(wrong == null, wrong == null
                    ? $"{want.Key} {(want.Value ? "on" : "off")}."
                    : $"{wrong.Location}: {want.Key} {(Flag(wrong, want.Key) ? "on" : "off")} " +
                      $"(expected {(want.Value ? "on" : "off")}).");
            }

            return Score(rule, tally.Passed, tally.Total, tally.Evidence, expectedDesc);
        }

        /// <summary>
        /// Whether the found sparklines together plot exactly <paramref name="block"/>, one
        /// per cell, in order: N2:N6 for five rows of B:M. Returns the note to report, or
        /// null when they do not tile it (or when they are not a clean line of cells).
        /// </summary>
        private static string TiledInOrder(List<SparklineInfo> cells, A1Range location,
                                           A1Range block, string worksheet)
        {
            // Tiling needs at least two sparklines; a block starting at row or column 0 is treated
            // as not a cell range, e.g. a whole-column reference.
            if (cells.Count < 2 || block.FirstRow == 0 || block.FirstColumn == 0) return null;

            // The sparklines must themselves read as one line of cells.
            var inLine = location.Column1 == location.Column2 || location.Row1 == location.Row2;
            // A two-dimensional target has no single reading order, so tiling is not attempted.
            if (!inLine) return null;

            var rows = block.Row2 - block.Row1 + 1;
            var cols = block.Column2 - block.Column1 + 1;
            // A block with no sheet is taken to mean the target worksheet.
            var wantSheet = block.Sheet ?? worksheet;

            // Part i of B2:M6 by rows is B(2+i):M(2+i), so the third sparkline must plot B4:M4.
            Func<int, string> rowPart = i =>
                A1Range.CellName(block.Row1 + i, block.Column1) + ":" +
                A1Range.CellName(block.Row1 + i, block.Column2);
            Func<int, string> columnPart = i =>
                A1Range.CellName(block.Row1, block.Column1 + i) + ":" +
                A1Range.CellName(block.Row2, block.Column1 + i);

            // Rows are tried before columns; for a square block both can fit, and the row reading
            // is reported.
            if (rows == cells.Count && Every(cells, rowPart, wantSheet, worksheet))
                return $"one row per sparkline ({cells.Count} sparklines, {Groups(cells)} group(s))";
            if (cols == cells.Count && Every(cells, columnPart, wantSheet, worksheet))
                return $"one column per sparkline ({cells.Count} sparklines, {Groups(cells)} group(s))";
            return null;
        }

        private static bool Every(List<SparklineInfo> cells, Func<int, string> part,
                                  string wantSheet, string worksheet)
        {
            // Sparklines are matched to parts by their position in the found list, which follows
            // the target cells top to bottom, left to right.
            for (var i = 0; i < cells.Count; i++)
            {
                var got = A1Range.Parse(cells[i].SourceData);
                var want = A1Range.Parse(part(i));
                if (got == null || want == null || !got.SameArea(want)) return false;
                var gotSheet = got.Sheet ?? worksheet;
                if (!string.Equals(gotSheet, wantSheet, StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }

        /// <summary>How many distinct sparkline groups the cells belong to.</summary>
        private static int Groups(List<SparklineInfo> cells)
        {
            // A sparkline outside any group counts as a group of its own through its location.
            return cells.Select(c => c.GroupLocation ?? c.Location)
                        .Distinct(StringComparer.OrdinalIgnoreCase).Count();
        }

        /// <summary>
        /// Whether a sparkline plots the wanted range. A sparkline reports its
        /// own <c>SourceData</c> and, when it is one of a group, the group's
        /// <c>GroupSourceData</c>; either can hold the range, and a reference
        /// with no sheet is taken to mean the sparkline's own sheet.
        /// </summary>
        private static bool SourceMatches(SparklineInfo s, A1Range want, string worksheet)
        {
            // Either the sparkline's own range or its group's range may match, so one group range
            // such as B2:M6 can satisfy a whole block.
            foreach (var candidate in new[] { s.SourceData, s.GroupSourceData })
            {
                var got = A1Range.Parse(candidate);
                if (got == null || !got.SameArea(want)) continue;
                var gotSheet = got.Sheet ?? worksheet;
                var wantSheet = want.Sheet ?? worksheet;
                if (string.Equals(gotSheet, wantSheet, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
