/*
 * Grades whether a PivotTable groups a source field either by date levels (years, months, days,
 * ...) or into number ranges with a given start, end and step. ValidateCore first checks the
 * expectation itself, returning Misconfigured or NoCheckableExpectation before any workbook
 * access. It then builds the expected description, reads PivotTable definitions through the bridge
 * and narrows them with PivotGrouping.Select. Each candidate is checked into a fresh CheckTally by
 * CheckDateGrouping or CheckNumberGrouping. The first candidate with every check passing wins;
 * otherwise the one with the most passed checks is scored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;

namespace MileLix.ExamEngine.Validators
{
    public class PivotFieldGroupingValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.PivotFieldGrouping;

        // What this validator checks, quoted when none of them is given.
        private const string AcceptedKeys = "fieldName, groupBy, startNum, endNum, groupInterval";

        // Grouping bounds and intervals arrive as decimals; two values are the same when they agree
        // within this tolerance.
        private const double Tolerance = 1e-9;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            string sheetName = rule.Target != null ? rule.Target.Worksheet : null;
            string pivotTableName = rule.Target != null ? rule.Target.PivotTableName : null;

            // Everything this validator knows how to check, read from expected.additional.
            string fieldName = GetAdditionalString(rule.Expected, "fieldName", null);
            List<string> groupBy = GetAdditionalStringList(rule.Expected, "groupBy");

            // groupBy decides the mode: a non-empty list means date grouping, otherwise the three
            // numeric keys describe a number-range grouping.
            bool hasGroupBy = groupBy != null && groupBy.Count > 0;
            bool hasStart = TryGetAdditionalDouble(rule.Expected, "startNum", out double startNum);
            bool hasEnd = TryGetAdditionalDouble(rule.Expected, "endNum", out double endNum);
            bool hasInterval = TryGetAdditionalDouble(rule.Expected, "groupInterval", out double interval);

            if (!hasGroupBy && !hasStart && !hasEnd && !hasInterval)
            {
                // All absent is "not applicable", but a value that cannot be read as a number has to
                // surface, or a misnamed bound would silently be ignored.
                foreach (string key in new[] { "startNum", "endNum", "groupInterval" })
                {
                    // Every has* flag is false here, so a key that is present could not be read as
                    // a number; it is reported before the not-applicable result.
                    if (HasAdditional(rule.Expected, key))
                    {
                        return Misconfigured(rule, "expected." + key + " must be a number.", "Expected numbers for startNum, endNum and groupInterval.");
                    }
                }
                return NoCheckableExpectation(rule, AcceptedKeys);
            }

            if (string.IsNullOrWhiteSpace(sheetName))
            {
                return Misconfigured(rule, "no target worksheet specified.", "Expected target.worksheet: the sheet of the PivotTable.");
            }

            if (string.IsNullOrWhiteSpace(fieldName))
            {
                return Misconfigured(rule, "no expected.fieldName (the source field that is grouped).", "Expected the name of the grouped field.");
            }

            foreach (string key in new[] { "startNum", "endNum", "groupInterval" })
            {
                // One unreadable numeric key makes the whole rule misconfigured; e.g. startNum 0
                // with endNum "abc" stops here instead of checking only the start.
                if (HasAdditional(rule.Expected, key) && !TryGetAdditionalDouble(rule.Expected, key, out double _))
                {
                    return Misconfigured(rule, "expected." + key + " must be a number.", "Expected numbers for startNum, endNum and groupInterval.");
                }
            }

            // The expected grouping, normalized (e.g. days, months, years).
            var expectedLevels = new List<string>();
            if (hasGroupBy)
            {
                foreach (string value in groupBy)
                {
                    // NormalizeLevel keeps letters only, so "2 months" and "Month" both become
                    // months, and duplicates collapse to one entry below.
                    string level = PivotGrouping.NormalizeLevel(value);
                    // range is a number grouping and is refused as a groupBy level, as is any
                    // spelling NormalizeLevel does not know.
                    if (level == null || level == "range")
                    {
                        return Misconfigured(rule, "unknown groupBy level '" + value + "'.", "Expected groupBy levels from seconds, minutes, hours, days, months, quarters, years.");
                    }
                    if (!expectedLevels.Contains(level))
                    {
                        expectedLevels.Add(level);
                    }
                }
                // Canonical order, so the same grouping reads the same however the task lists it.
                expectedLevels = PivotGrouping.DateLevels.Where(expectedLevels.Contains).ToList();

                // Date and number grouping are exclusive: startNum or endNum next to groupBy is
                // refused, while groupInterval is allowed as the Number of days.
                if (hasStart || hasEnd)
                {
                    return Misconfigured(rule, "startNum/endNum describe number ranges; date grouping is checked with groupBy alone.", "Expected either groupBy (dates) or startNum/endNum/groupInterval (numbers).");
                }
                if (hasInterval && !expectedLevels.Contains("days"))
                {
                    return Misconfigured(rule, "groupInterval with groupBy is the number of days and needs \"days\" in groupBy.", "Expected \"days\" in groupBy when groupInterval is given.");
                }
            }

            // Built once and reused by every failing or scored result below; e.g. fieldName Date,
            // groupBy [day, year], groupInterval 7 gives "Expected 'Date' grouped by exactly Years
            // and Days (Number of days: 7)."
            string expectedDescription = hasGroupBy
                ? "Expected '" + fieldName + "' grouped by exactly " + PivotGrouping.Describe(expectedLevels) +
                  (hasInterval ? " (Number of days: " + PivotGrouping.Number(interval) + ")" : string.Empty) + "."
                : "Expected '" + fieldName + "' grouped into number ranges" +
                  (hasStart ? ", starting at " + PivotGrouping.Number(startNum) : string.Empty) +
                  (hasEnd ? ", ending at " + PivotGrouping.Number(endNum) : string.Empty) +
                  (hasInterval ? ", by " + PivotGrouping.Number(interval) : string.Empty) + ".";

            // Read the PivotTable definitions from the saved copy of the workbook.
            List<PivotTableDefinitionInfo> pivots;
            try
            {
                pivots = excel.GetPivotTableDefinitions(sheetName);
            }
            catch (Exception ex)
            {
                return CouldNotRead(rule, "the PivotTables on '" + sheetName + "' (" + ex.Message + ")", expectedDescription);
            }
            // A null list is reported as an unreadable workbook; an empty list is left for Select
            // to explain.
            if (pivots == null)
            {
                return CouldNotRead(rule, "the PivotTables on '" + sheetName + "' (no saved copy of the workbook could be read)", expectedDescription);
            }

            // Select returns null with a reason when the sheet has no PivotTables or none has the
            // requested name, and otherwise a non-empty list, so bestPivot below is always set.
            List<PivotTableDefinitionInfo> candidates = PivotGrouping.Select(pivots, sheetName, pivotTableName, () => excel.GetWorksheetNames(), out string problem);
            if (candidates == null)
            {
                return Fail(rule, problem, expectedDescription);
            }

            // With several PivotTables on the sheet, the first one that matches passes; otherwise the closest is scored.
            CheckTally best = null;
            PivotTableDefinitionInfo bestPivot = null;

            foreach (PivotTableDefinitionInfo pivot in candidates)
            {
                // Each candidate gets its own tally, so the checks of one PivotTable never mix
                // into another's score.
                var check = new CheckTally();
                if (hasGroupBy)
                {
                    CheckDateGrouping(pivot, fieldName, expectedLevels, hasInterval, interval, check);
                }
                else
                {
                    CheckNumberGrouping(pivot, fieldName, hasStart, startNum, hasEnd, endNum, hasInterval, interval, check);
                }

                if (check.AllPassed)
                {
                    return Pass(rule, "PivotTable '" + pivot.Name + "': " + check.Evidence);
                }
                // Only a strictly higher pass count replaces the best, so among ties the earliest
                // candidate is the one reported.
                if (best == null || check.Passed > best.Passed)
                {
                    best = check;
                    bestPivot = pivot;
                }
            }

            string prefix = candidates.Count > 1
                ? string.Format("None of the {0} PivotTables on '{1}' matches; closest is '{2}': ", candidates.Count, sheetName, bestPivot.Name)
                : "PivotTable '" + bestPivot.Name + "': ";

            // Score receives the closest candidate's passed and total checks; e.g. 3 of 4 number
            // checks passed.
            return Score(rule, best.Passed, best.Total, prefix + best.Evidence, expectedDescription);
        }

        /// <summary>
        /// Adds one check for the exact set of date levels and, when groupInterval is given, a
        /// second for the Number of days; a missing source field adds a single failed check
        /// instead.
        /// </summary>
        private static void CheckDateGrouping(
            PivotTableDefinitionInfo pivot,
            string fieldName,
            List<string> levels,
            bool hasInterval,
            double interval,
            CheckTally check)
        {
            PivotCacheFieldInfo source = PivotGrouping.FindSourceField(pivot, fieldName);
            if (source == null)
            {
                check.Add(false, MissingField(pivot, fieldName));
                return;
            }

            List<PivotCacheFieldInfo> actualLevels = PivotGrouping.LevelFields(pivot, source);
            List<string> actual = PivotGrouping.Levels(actualLevels);

            // Both lists are free of duplicates, so equal counts plus containment means the same
            // set; e.g. expected Years and Months against actual Years and Days has equal counts
            // but fails on Days.
            bool grouped = actual.Count == levels.Count && actual.All(levels.Contains);

            string evidence;
            // Evidence cases are tried in order: no levels, a number-range level, the exact set,
            // then any other mix.
            if (actual.Count == 0)
            {
                evidence = "'" + fieldName + "' is not grouped (each date is its own item); expected " +
                    PivotGrouping.Describe(levels) + ".";
            }
            else if (actual.Contains("range"))
            {
                evidence = "'" + fieldName + "' is grouped into number ranges, not by date levels; " +
                    "expected " + PivotGrouping.Describe(levels) + ".";
            }
            else if (grouped)
            {
                evidence = "'" + fieldName + "' is grouped by " + PivotGrouping.Describe(actual) + ".";
            }
            else
            {
                // Partially grouped is common (day + year) and worth naming precisely.
                evidence = "'" + fieldName + "' is grouped by " + PivotGrouping.Describe(actual) +
                    "; expected exactly " + PivotGrouping.Describe(levels) + ".";
            }
            check.Add(grouped, evidence);

            if (hasInterval)
            {
                // The interval is compared against the plain absolute Tolerance, not the scaled
                // tolerance used by Close.
                PivotCacheFieldInfo days = actualLevels.FirstOrDefault(f => PivotGrouping.NormalizeLevel(f.GroupBy) == "days");
                // "Number of days" lives on the Days level.
                bool ok = days != null && days.GroupInterval.HasValue &&
                    Math.Abs(days.GroupInterval.Value - interval) <= Tolerance;

                check.Add(ok, days == null
                    ? "no Days level, so no Number of days (expected " + PivotGrouping.Number(interval) + ")."
                    : "Number of days " + PivotGrouping.Number(days.GroupInterval) + " (expected " + PivotGrouping.Number(interval) + ").");
            }
        }

        /// <summary>
        /// Adds a passing check for the range level, then one check per given bound, so the total
        /// runs from 1 to 4; a missing field or range level adds a single failed check.
        /// </summary>
        private static void CheckNumberGrouping(
            PivotTableDefinitionInfo pivot,
            string fieldName,
            bool hasStart,
            double startNum,
            bool hasEnd,
            double endNum,
            bool hasInterval,
            double interval,
            CheckTally check)
        {
            PivotCacheFieldInfo source = PivotGrouping.FindSourceField(pivot, fieldName);
            if (source == null)
            {
                check.Add(false, MissingField(pivot, fieldName));
                return;
            }

            List<PivotCacheFieldInfo> levelFields = PivotGrouping.LevelFields(pivot, source);
            // Only the first level normalizing to range is used; date levels on the same field are
            // ignored when a range level exists.
            PivotCacheFieldInfo range = levelFields.FirstOrDefault(f => PivotGrouping.NormalizeLevel(f.GroupBy) == "range");

            if (range == null)
            {
                string evidence = levelFields.Count == 0
                    ? "'" + fieldName + "' is not grouped (each value is its own item)."
                    : "'" + fieldName + "' is grouped by " + PivotGrouping.Describe(PivotGrouping.Levels(levelFields)) + ", not into number ranges.";
                check.Add(false, evidence);
                return;
            }

            check.Add(true, "'" + fieldName + "' is grouped into number ranges.");

            if (hasStart)
            {
                check.Add(Close(range.StartNum, startNum), "starting at " + PivotGrouping.Number(range.StartNum) + " (expected " + PivotGrouping.Number(startNum) + ").");
            }
            if (hasEnd)
            {
                check.Add(Close(range.EndNum, endNum), "ending at " + PivotGrouping.Number(range.EndNum) + " (expected " + PivotGrouping.Number(endNum) + ").");
            }
            if (hasInterval)
            {
                check.Add(Close(range.GroupInterval, interval), "by " + PivotGrouping.Number(range.GroupInterval) + " (expected " + PivotGrouping.Number(interval) + ").");
            }
        }

        /// <summary>
        /// The tolerance grows with the expected value: for expected 1000 the allowed gap is 1e-6,
        /// and for expected 0.5 it stays 1e-9. A missing actual value never counts as close.
        /// </summary>
        private static bool Close(double? actual, double expected)
        {
            return actual.HasValue && Math.Abs(actual.Value - expected) <= Tolerance * Math.Max(1.0, Math.Abs(expected));
        }

        /// <summary>
        /// Builds the missing-field message listing the PivotTable's database fields, e.g. "fields:
        /// 'Date', 'Amount'", or none when it has no database fields.
        /// </summary>
        private static string MissingField(PivotTableDefinitionInfo pivot, string fieldName)
        {
            string names = string.Join(", ", pivot.Fields.Where(f => f.IsDatabaseField).Select(f => "'" + f.Name + "'"));
            // Any non-null source type other than worksheet, compared ignoring case, adds a hint
            // that the data may come from a Data Model.
            bool dataModel = pivot.CacheSourceType != null && !string.Equals(pivot.CacheSourceType, "worksheet", StringComparison.OrdinalIgnoreCase);

            return "the PivotTable has no source field '" + fieldName + "' (fields: " + (names.Length > 0 ? names : "none") + ")" +
                (dataModel ? "; its data source is '" + pivot.CacheSourceType + "' (Data Model?), not a worksheet range." : ".");
        }
    }
}
