using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Interfaces;
using MileLix.ExamEngine.Ooxml;
using MileLix.ExamEngine.Scoring;
using Newtonsoft.Json.Linq;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Conditional formatting validator family.
    /// Every conditional-formatting rule applying to the target range is
    /// checked against the provided <c>expected</c> keys, each one
    /// independently; the first rule satisfying all of them passes.
    ///
    /// expected is <see cref="ValidatorExpected"/>; expected.operator is
    /// compared after canonicalising both sides; expected.threshold/value1/
    /// value and expected.minimum are compared against value1,
    /// expected.maximum/value2 against value2, numerically with tolerance
    /// (text falls back to string equality); expected.text compares the
    /// text of text rules with the wrapping quotes stripped.
    /// expected.fontColor and expected.fillColor (bar colour for data bars)
    /// compare colours with tolerance.
    /// </summary>
    public abstract class ConditionalFormatValidatorBase : ValidatorBase
    {
        // Keys a rule may set; listed back when a rule sets none of them.
        protected const string AcceptedKeys =
            "conditionalFormatType, fontColor, fillColor, operator, threshold, value, value1, minimum, value2, maximum, text, formula, formulaPattern, rank, percent, colorScaleType, iconSetType, thresholds, columnName";

        // ------- target resolution ---------------------------------------

        protected string ResolveRange(IExcelBridge excel, ValidatorRule rule, out string error)
        {
            error = null;
            string worksheet = rule.Target?.Worksheet;
            // An explicit range wins over a cell reference. Either one bypasses column lookup
            // entirely.
            string range = rule.Target?.RangeReference ?? rule.Target?.CellReference;
            if (!string.IsNullOrWhiteSpace(range)) return range;

            string columnName = GetAdditionalString(rule.Expected, "columnName");
            if (string.IsNullOrWhiteSpace(columnName))
            {
                error = "no target range, cell or columnName specified.";
                return null;
            }

            string tableName = rule.Target?.TableName;
            if (!string.IsNullOrWhiteSpace(tableName))
                range = excel.GetTableColumnRange(worksheet, tableName, columnName);

            // Without a usable Target.TableName, fall back to the sheet's
            // table when it has a column of that name.
            if (string.IsNullOrWhiteSpace(range))
            {
                TableInfo table = excel.GetTableInfo(worksheet);
                // The column-name match is trimmed and case-insensitive, and only the single table
                // reported for the worksheet is consulted.
                if (table?.ColumnNames != null && table.ColumnNames.Any(c => string.Equals(c?.Trim(), columnName.Trim(), System.StringComparison.OrdinalIgnoreCase)))
                    range = excel.GetTableColumnRange(worksheet, table.Name, columnName);
            }

            // The last resort is a header lookup on the sheet. A null result sets the "column"
            // error that Evaluate turns into a failed check.
            if (string.IsNullOrWhiteSpace(range))
                range = excel.GetColumnRangeByHeader(worksheet, columnName);
            if (string.IsNullOrWhiteSpace(range))
                error = "column '" + columnName + "' not found on '" + worksheet + "'.";
            return range;
        }

        // ------- the engine ------------------------------------------------

        protected TaskResult Evaluate(IExcelBridge excel, ValidatorRule rule, bool allowExistenceOnly)
        {
            string rangeError;
            string range = ResolveRange(excel, rule, out rangeError);
            string sheet = rule.Target?.Worksheet;
            if (range == null)
            {
                // Only a "column … not found" error counts as a student failure. A missing target
                // or columnName is a task configuration error.
                if (rangeError == null || !rangeError.StartsWith("column"))
                    return Misconfigured(rule, rangeError, "Expected a target range for the conditional format.");
                return Fail(rule, rangeError, "Expected conditional formatting on that column.");
            }

            string unknownType = ParseType(rule, out Expectation exp);
            if (unknownType != null) return Misconfigured(rule, unknownType, "Expected a known conditional format type.");
            string unknownOperator = ValidateOperator(rule);
            if (unknownOperator != null) return Misconfigured(rule, unknownOperator, "Expected a known comparison operator.");

            bool exact = false;
            // When exactRange is present but is not a boolean, the rule is misconfigured rather
            // than treated as false.
            if (HasAdditional(rule.Expected, "exactRange"))
            {
                bool? rawExact = GetAdditionalNullableBool(rule.Expected, "exactRange");
                if (!rawExact.HasValue)
                    return Misconfigured(rule, "expected.exactRange must be true or false.", "Expected exactRange: true.");
                exact = rawExact.Value;
            }

            // An existence-only rule (no expected key at all) is graded by
            // the rule's address alone, when the caller allows it.
            bool hasExpectation = exp.Type != null
                                  || AcceptedKeys.Split(',').Select(k => k.Trim())
                                      .Where(k => k != "conditionalFormatType" && k != "columnName")
                                      .Any(k => HasAdditional(rule.Expected, k))
                                  || !string.IsNullOrEmpty(rule.Expected?.FontColor)
                                  || !string.IsNullOrEmpty(rule.Expected?.FillColor)
                                  || !string.IsNullOrEmpty(rule.Expected?.Formula)
                                  || !string.IsNullOrEmpty(rule.Expected?.FormulaPattern)
                                  || rule.Expected?.Value != null;
            if (!hasExpectation && !allowExistenceOnly)
                return NoCheckableExpectation(rule, AcceptedKeys);

            string expectedDesc = "Expected a conditional format on " + range
                                  + (exp.Type != null ? " of type " + exp.Type : string.Empty)
                                  + (exact ? " applying to exactly " + NormalizeAddress(range) : string.Empty) + ": "
                                  + (rule.Description ?? "see task");

            List<ConditionalFormatInfo> rules;
            try { rules = excel.GetConditionalFormats(sheet, range); }
            catch (System.Exception e) { return CouldNotRead(rule, "conditional formats on " + range + " (" + e.Message + ")", expectedDesc); }
            if (rules == null) return CouldNotRead(rule, "conditional formats on " + range, expectedDesc);
            if (rules.Count == 0)
                return Fail(rule, "No conditional formatting rules apply to " + range + " on '" + sheet + "'.", expectedDesc);

            // Every rule applying to the range is a candidate; the first
            // that satisfies every expected key wins. Otherwise the rule
            // with the most passed checks is scored.
            CheckTally best = null;
            int bestIndex = 0;
            for (int i = 0; i < rules.Count; i++)
            {
                ConditionalFormatInfo cf = rules[i];
                CheckTally check = new CheckTally();
                EvaluateRule(rule, exp, cf, range, exact, check);
                // Rules are tried in the reader's order. The first full match passes immediately
                // and later rules are not examined.
                if (check.AllPassed)
                    return Pass(rule, string.Format("Rule {0} of {1} ({2}, applies to {3}) matches: {4}",
                        i + 1, rules.Count, cf.Type, cf.AppliesTo ?? range, check.Evidence));
                // Only a strictly higher pass count replaces the best rule, so on a tie the
                // earliest rule is scored.
                if (best == null || check.Passed > best.Passed)
                {
                    best = check;
                    bestIndex = i;
                }
            }
            ConditionalFormatInfo bestRule = rules[bestIndex];
            string evidence = (rules.Count > 1
                                   ? string.Format("None of the {0} rules on {1} matches; closest is ", rules.Count, range)
                                   : "Rule ")
                + bestRule.Type + " (applies to " + (bestRule.AppliesTo ?? "?") + "): " + best.Evidence;
            return Score(rule, best.Passed, best.Total, evidence, expectedDesc);
        }

        /// <summary>
        /// Run every provided expected key of <paramref name="rule"/>
        /// against <paramref name="cf"/>, independently. Always
        /// accumulates — never returns early on a miss.
        /// </summary>
        private void EvaluateRule(ValidatorRule rule, Expectation exp, ConditionalFormatInfo cf, string range,
                                  bool exact, CheckTally check)
        {
            var e = rule.Expected;
            if (exact)
            {
                string resolved = NormalizeAddress(range);
                // SameCells yields null when either side is not an A1 range. That is reported
                // separately from a plain mismatch but still fails.
                bool? sameCells = !string.IsNullOrWhiteSpace(cf.AppliesTo) ? A1Range.SameCells(cf.AppliesTo, range) : (bool?)null;
                check.Add(sameCells == true,
                    sameCells == true
                        ? "rule applies to exactly " + resolved + "."
                        : string.IsNullOrWhiteSpace(cf.AppliesTo)
                            ? "rule range (AppliesTo) could not be read."
                            : !sameCells.HasValue
                                ? "rule applies to " + cf.AppliesTo + " (expected exactly " + resolved + "; one of the two is not an A1 range)."
                                : "rule applies to " + cf.AppliesTo + " (expected exactly " + resolved + ").");
            }
            else
            {
                // CoversTarget == null means the reader could not tell
                // whether AppliesTo covers the resolved range — reported as
                // unreadable, not as "does not cover".
                check.Add(cf.CoversTarget == true,
                    cf.CoversTarget == true
                        ? "applies to " + cf.AppliesTo + " (covers " + range + ")."
                        : cf.CoversTarget == false
                            ? "applies to " + cf.AppliesTo + ", which does not cover all of " + range + "."
                            : "rule range (AppliesTo) could not be read.");
            }

            if (exp.Type != null)
                check.Add(string.Equals(cf.Type, exp.Type, System.StringComparison.OrdinalIgnoreCase),
                          "type " + cf.Type + " (expected " + exp.Type + ").");
            if (exp.TextOperator != null)
                check.Add(string.Equals(cf.TextOperator, exp.TextOperator, System.StringComparison.OrdinalIgnoreCase),
                          "text operator " + (cf.TextOperator ?? "(none)") + " (expected " + exp.TextOperator + ").");
            if (exp.AboveBelow != null)
                check.Add(string.Equals(cf.AboveBelow, exp.AboveBelow, System.StringComparison.OrdinalIgnoreCase),
                          "above/below " + (cf.AboveBelow ?? "(unreadable)") + " (expected " + exp.AboveBelow + ").");

            string op = GetAdditionalString(rule.Expected, "operator");
            if (!string.IsNullOrWhiteSpace(op))
                check.Add(ComparisonOperators.Normalize(cf.Operator) == ComparisonOperators.Normalize(op),
                          "operator " + (cf.Operator ?? "(none)") + " (expected " + op + ").");

            // value / threshold / value1 and minimum address value1;
            // maximum and value2 address value2.
            object value1 = GetAdditionalRaw(rule.Expected, "threshold") ?? GetAdditionalRaw(rule.Expected, "value1") ?? rule.Expected?.Value;
            object minimum = GetAdditionalRaw(rule.Expected, "minimum");
            object value2 = GetAdditionalRaw(rule.Expected, "maximum") ?? GetAdditionalRaw(rule.Expected, "value2");
            if (value1 != null) CheckValue(check, "value", cf.Value1, value1);
            if (minimum != null) CheckValue(check, "minimum", cf.Value1, minimum);
            if (value2 != null) CheckValue(check, "maximum", cf.Value2, value2);

            string text = GetAdditionalString(rule.Expected, "text");
            if (text != null)
            {
                // TextString rules carry their text directly; other types
                // hold it in value1.
                string actualRaw = string.Equals(cf.Type, "TextString", System.StringComparison.OrdinalIgnoreCase)
                                       ? cf.Text
                                       : Unquote(ValueToString(cf.Value1));
                check.Add(actualRaw != null && string.Equals(actualRaw.Trim(), text.Trim(), System.StringComparison.OrdinalIgnoreCase),
                          "text '" + (actualRaw ?? "(none)") + "' (expected '" + text + "').");
            }

            if (!string.IsNullOrEmpty(e?.Formula) || !string.IsNullOrEmpty(e?.FormulaPattern))
                CheckFormula(e, cf, check);

            if (!string.IsNullOrEmpty(e?.FontColor))
                check.Add(ColorsMatch(cf.FontColor, e.FontColor, isDataBar: false),
                          "font color " + (cf.FontColor ?? "(none)") + " (expected " + e.FontColor + ").");
            // Data bars keep their colour in the bar colour, every other
            // type in the fill.
            if (!string.IsNullOrEmpty(e?.FillColor))
            {
                bool isDataBar = string.Equals(cf.Type, "DataBar", System.StringComparison.OrdinalIgnoreCase);
                string fillActual = isDataBar ? cf.DataBarColor : cf.FillColor;
                check.Add(ColorsMatch(fillActual, e.FillColor, isDataBar: isDataBar),
                          (isDataBar ? "bar" : "fill") + " color " + (fillActual ?? "(none)") + " (expected " + e.FillColor + ").");
            }

            int? rank = GetAdditionalNullableInt(rule.Expected, "rank");
            if (rank != null) check.Add(cf.Rank == rank, "rank " + (cf.Rank?.ToString() ?? "(none)") + " (expected " + rank + ").");
            bool? percent = GetAdditionalNullableBool(rule.Expected, "percent");
            if (percent != null) check.Add(cf.Percent == percent, "percent " + (cf.Percent?.ToString() ?? "(none)") + " (expected " + percent + ").");

            // colorScaleType is the number of stops of the color scale
            // (2 or 3, "2Point"/"3Point"); it says nothing about which
            // colors the stops use, which is colorScaleColors below.
            string csType = GetAdditionalString(rule.Expected, "colorScaleType");
            if (!string.IsNullOrWhiteSpace(csType))
            {
                // "3" is tested before "2", so any type string containing a 3 means three stops. A
                // string with neither digit yields null and always fails the check.
                int? count = csType.Contains("3") ? 3 : csType.Contains("2") ? 2 : (int?)null;
                check.Add(count.HasValue && cf.ColorScaleCriteriaCount == count,
                          "color scale with " + (cf.ColorScaleCriteriaCount?.ToString() ?? "?") + " colors (expected " + csType + ").");
            }

            // Each criterion's color is matched by hue family
            // (ColorFamily), not exact hex.
            List<string> expectedColors = GetAdditionalStringList(rule.Expected, "colorScaleColors");
            if (expectedColors != null && expectedColors.Count > 0)
            {
                List<string> actualColors = cf.ColorScaleColors;
                bool colorsOk = actualColors != null && actualColors.Count == expectedColors.Count;
                // The comparison is positional, lowest to highest. The loop stops at the first
                // family mismatch, and a count mismatch fails without comparing any colours.
                for (int i = 0; colorsOk && i < expectedColors.Count; i++)
                    colorsOk = string.Equals(ColorFamily(actualColors[i]), expectedColors[i].Trim(), System.StringComparison.OrdinalIgnoreCase);
                string actualDesc = actualColors == null ? "(could not read colors)" : string.Join(" → ", actualColors.Select(c => ColorFamily(c) + " " + c));
                check.Add(colorsOk, "color scale colors " + actualDesc + " (expected " + string.Join(" → ", expectedColors) + ", lowest to highest).");
            }

            string iconSetType = GetAdditionalString(rule.Expected, "iconSetType");
            if (!string.IsNullOrWhiteSpace(iconSetType))
                check.Add(IconSetMatches(cf.IconSetType, iconSetType),
                          "icon set " + (cf.IconSetType ?? "(none)") + " (expected " + iconSetType + ").");

            JArray iconThresholds = GetAdditionalRaw(rule.Expected, "thresholds") as JArray;
            if (iconThresholds != null) CheckIconThresholds(cf, iconThresholds, check);
        }

        // ------- value comparison -------------------------------------------

        private static void CheckValue(CheckTally check, string label, object actualRaw, object expectedRaw)
        {
            string actual = Unquote(ValueToString(actualRaw));
            bool ok = ValueMatches(actualRaw, expectedRaw);
            check.Add(ok, label + " " + (actual ?? "(none)") + " (expected " + ValueToString(expectedRaw) + ").");
        }

        /// <summary>
        /// Numeric comparison with tolerance when both sides parse as
        /// numbers; string equality for text (case-insensitive, outer
        /// whitespace only).
        /// </summary>
        protected static bool ValueMatches(object actualRaw, object expectedRaw)
        {
            string a = Unquote(ValueToString(actualRaw));
            if (TryToDouble(a, out double av) && TryToDouble(expectedRaw, out double ev))
                return System.Math.Abs(av - ev) <= 1e-9 * System.Math.Max(1, System.Math.Abs(ev));
            // If either side is not numeric, the comparison falls back to case-insensitive text
            // with the quotes stripped. Unquote(null) is null, so a null expected raw value would
            // throw on Trim here.
            return a != null && string.Equals(a.Trim(), Unquote(ValueToString(expectedRaw)).Trim(),
                                              System.StringComparison.OrdinalIgnoreCase);
        }

        protected static string DisplayValue(object raw) => Unquote(ValueToString(raw));

        /// <summary>
        /// Strips a leading "=" and the outer quotes of a text value,
        /// unescaping doubled quotes.
        /// </summary>
        private static string Unquote(string s)
        {
            if (s == null) return null;
            string t = s.Trim();
            // A leading "=" is stripped before the quotes, so ="abc" yields abc and "a""b" yields
            // a"b.
            if (t.StartsWith("=")) t = t.Substring(1).Trim();
            if (t.Length >= 2 && t[0] == '"' && t[t.Length - 1] == '"')
                t = t.Substring(1, t.Length - 2).Replace("\"\"", "\"");
            return t;
        }

        private static void CheckFormula(ValidatorExpected e, ConditionalFormatInfo cf, CheckTally check)
        {
            string actual = ValueToString(cf.Value1);
            // A missing formula fails once, with no attempt at a pattern match.
            if (string.IsNullOrWhiteSpace(actual))
            {
                check.Add(false, "rule has no formula (expected " + (e.Formula ?? e.FormulaPattern) + ").");
                return;
            }

            bool ok = false;
            string how = null;
            if (!string.IsNullOrEmpty(e.Formula))
            {
                // CF rule formulas are relative to the rule range's
                // top-left cell, so the expected formula is matched up to a
                // row/column offset, which must fit the rule's anchor.
                if (MileLix.ExamEngine.Scoring.RelativeFormulaComparer.TryMatch(actual, e.Formula, out int? dr, out int? dc))
                {
                    bool ruleTopLeftParsed = TryTopLeft(cf.Range, out int topRow, out int topCol);
                    bool formulaFromFile = cf.FormulaFromFile == true;
                    // Without a reliable anchor (active sheet with a known
                    // active cell and a known rule address) the offset is
                    // accepted as is, unless the formula came from the file.
                    bool anchorUnknown = !formulaFromFile && (cf.SheetIsActive != true || cf.ActiveCellRow == null || cf.AppliesToRow == null);
                    // The offset base prefers the parsed top-left of cf.Range. Otherwise it uses
                    // AppliesToRow/Column, and failing that 0, so an unknown base compares the
                    // offset against the absolute anchor.
                    int baseRow = ruleTopLeftParsed ? topRow : cf.AppliesToRow ?? 0;
                    int baseCol = ruleTopLeftParsed ? topCol : cf.AppliesToColumn ?? 0;

                    // A null dr or dc means the comparer found no row or column shift to check on
                    // that axis, so that axis always fits. The anchor must still be known, though.
                    bool AnchoredAt(int? anchorRow, int? anchorCol) =>
                        anchorRow != null && anchorCol != null &&
                        (dr == null || dr.Value == anchorRow.Value - baseRow) &&
                        (dc == null || dc.Value == anchorCol.Value - baseCol);

                    // The formula passes in three cases. First, its offset fits the rule's own
                    // AppliesTo anchor. Second, the formula was not read from the file, the anchor
                    // is reliable, and the offset fits the active cell instead. Third, the anchor
                    // is unreliable, in which case any offset is accepted.
                    if (AnchoredAt(cf.AppliesToRow, cf.AppliesToColumn) || (!formulaFromFile && !anchorUnknown && AnchoredAt(cf.ActiveCellRow, cf.ActiveCellColumn)) || anchorUnknown)
                    {
                        ok = true;
                        how = "equivalent to the expected formula";
                    }
                }

                // Textual equivalence, checked after the offset match and
                // skipped when the expected formula holds an absolute
                // reference ($).
                if (!ok && e.Formula.IndexOf('$') < 0
                    && MileLix.ExamEngine.Scoring.FormulaEquivalence.AreEquivalent(actual, e.Formula))
                {
                    ok = true;
                    how = "equivalent to the expected formula";
                }
            }

            if (!ok && !string.IsNullOrEmpty(e.FormulaPattern))
            {
                try
                {
                    if (Regex.IsMatch(actual, e.FormulaPattern, RegexOptions.IgnoreCase))
                    {
                        ok = true;
                        how = "matches the expected pattern";
                    }
                }
                catch (System.ArgumentException)
                {
                    // An unparseable pattern just fails this check.
                }
            }

            check.Add(ok, ok ? "formula " + actual + " " + (how) + "."
                : "formula " + actual + " (expected " + (e.Formula ?? e.FormulaPattern) + ").");
        }

        // ------- icon sets -------------------------------------------------

        /// <summary>
        /// Each threshold is a lower-bound criterion. Compared as a
        /// sequence: count, then each criterion's operator (ge vs gt),
        /// value, and valueType (which must be Number).
        /// </summary>
        private static void CheckIconThresholds(ConditionalFormatInfo cf, JArray thresholds, CheckTally check)
        {
            if (cf.IconCriteria == null)
            {
                check.Add(false, "icon set thresholds could not be read.");
                return;
            }
            // Only ge/gt expected criteria count; expected ones are ordered
            // by value and actual ones by index, both descending.
            var expected = thresholds.OfType<JObject>()
                .Select(t => new { Op = ComparisonOperators.Normalize(t["operator"]?.ToString()), Value = t["value"] })
                .Where(t => t.Op == "ge" || t.Op == "gt")
                .Select(t => { TryToDouble(t.Value, out double v); return new { t.Op, Value = v }; })
                .OrderByDescending(t => t.Value).ToList();
            var actual = cf.IconCriteria.OrderByDescending(c => c.Index).ToList();
            bool ok = expected.Count == actual.Count;
            for (int i = 0; ok && i < expected.Count; i++)
                ok = ComparisonOperators.Normalize(actual[i].Operator) == expected[i].Op
                    && TryToDouble(actual[i].Value, out double av)
                    && System.Math.Abs(av - expected[i].Value) < 1e-9
                    && string.Equals(actual[i].ValueType, "Number", System.StringComparison.OrdinalIgnoreCase);
            check.Add(ok, "icon thresholds [" + string.Join(", ", actual.Select(c => c.Operator + c.Value + " (" + c.ValueType + ")")) + "] (expected ["
                + string.Join(", ", expected.Select(e => (e.Op == "ge" ? ">=" : ">") + e.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + " (Number)")) + "]).");
        }
        // ------- helpers ----------------------------------------------------

        /// <summary>
        /// Top-left cell of a range reference ("B2", "A1:B2", "A1,B5",
        /// "Sheet1!$B$2:$B$13" with the sheet qualifier and any anchors
        /// stripped) as 1-based row/column numbers; false when no cell
        /// address can be read.
        /// </summary>
        internal static bool TryTopLeft(string range, out int row, out int col)
        {
            row = col = 0;
            if (string.IsNullOrWhiteSpace(range))
                return false;
            string a1 = range.Replace("$", string.Empty).Trim().ToUpperInvariant();
            int bang = a1.LastIndexOf('!');
            if (bang >= 0) a1 = a1.Substring(bang + 1);
            // Only the first cell matters: cut at the first range, union
            // or intersection separator.
            int cut = a1.IndexOfAny(new[] { ':', ',', ' ' });
            if (cut >= 0) a1 = a1.Substring(0, cut);
            int k = 0;
            while (k < a1.Length && a1[k] >= 'A' && a1[k] <= 'Z') { col = col * 26 + (a1[k] - '@'); ++k; }
            // Column letters are base-26 with no zero digit: 'A' - '@' is 1, so "AB" gives 1*26 +
            // 2 = 28. The first non-letter ends the column part.
            return k > 0 && k < a1.Length
                && int.TryParse(a1.Substring(k), System.Globalization.NumberStyles.None,
                                System.Globalization.CultureInfo.InvariantCulture, out row) && row > 0;
        }

        /// <summary>
        /// Dominant hue family of a "#RRGGBB"-style hex color ("unknown"
        /// for anything else): near-black/near-white/greyscale count as
        /// achromatic, everything else by hue angle. Used for
        /// colorScaleColors.
        /// </summary>
        internal static string ColorFamily(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return "unknown";
            string t = hex.Trim().TrimStart('#');
            if (t.Length != 6 || !int.TryParse(t, System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out int rgb)) return "unknown";
            double r = ((rgb >> 16) & 0xFF) / 255.0, g = ((rgb >> 8) & 0xFF) / 255.0, b = (rgb & 0xFF) / 255.0;
            double max = System.Math.Max(r, System.Math.Max(g, b)), min = System.Math.Min(r, System.Math.Min(g, b));
            double d = max - min;
            // A channel spread under 0.12 (about 30 of 255) counts as achromatic. For example,
            // #F0F0F0 has max 0.94 and gives "white", and #808080 gives "gray".
            if (d < 0.12) return max > 0.9 ? "white" : max < 0.15 ? "black" : "gray";
            double h;
            // This is the standard RGB-to-hue conversion. For #FF8000, r is max, (g-b)/d = 0.502,
            // so the hue is about 30 and the family is "orange".
            if (max == r) h = 60 * (((g - b) / d) % 6);
            else if (max == g) h = 60 * ((b - r) / d + 2);
            else h = 60 * ((r - g) / d + 4);
            if (h < 0) h += 360;
            if (h < 15 || h >= 345) return "red";
            if (h < 40) return "orange";
            if (h < 70) return "yellow";
            if (h < 170) return "green";
            if (h < 260) return "blue";
            return "purple";
        }

        /// <summary>
        /// Icon set names compared as alphanumeric-only, lower-cased
        /// strings after dropping a leading "xl"; an actual name that is
        /// the expected one plus a trailing number also matches.
        /// </summary>
        private static bool IconSetMatches(string actual, string expected)
        {
            if (string.IsNullOrWhiteSpace(actual)) return false;
            string norm(string s) => new string(s.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
            string a = norm(actual), e = norm(expected);
            // The "xl" prefix is dropped from both sides after normalising, so "xl3Arrows" and "3
            // Arrows" both become "3arrows".
            if (a.StartsWith("xl")) a = a.Substring(2);
            if (e.StartsWith("xl")) e = e.Substring(2);
            if (a == e) return true;
            // "3TrafficLights1" satisfies an expected "3TrafficLights".
            if (a.StartsWith(e)) return a.Substring(e.Length).All(char.IsDigit);
            return false;
        }

        /// <summary>
        /// Color comparison: a hex expected color matches when every
        /// channel is within 8. A color name matches, for data bars, the
        /// ribbon preset the actual color is close to, and otherwise the
        /// actual color's hue family.
        /// </summary>
        private static bool ColorsMatch(string actual, string expected, bool isDataBar)
        {
            if (string.IsNullOrEmpty(actual) || string.IsNullOrEmpty(expected)) return false;
            if (!TryParseHex(actual, out int ar, out int ag, out int ab)) return false;
            if (TryParseHex(expected, out int er, out int eg, out int eb))
            {
                // A hex expected colour ignores the data-bar presets and requires every channel
                // within 8. For example, #638EC6 matches #6B96CE but not #6C8EC6.
                return System.Math.Abs(ar - er) <= 8 && System.Math.Abs(ag - eg) <= 8 && System.Math.Abs(ab - eb) <= 8;
            }
            string name = new string(expected.Where(char.IsLetter).ToArray()).ToLowerInvariant();
            if (isDataBar)
            {
                // An actual color within 12 per channel of a preset is
                // that preset.
                foreach (var kv in DataBarPresets)
                {
                    TryParseHex(kv.Value, out int pr, out int pg, out int pb);
                    if (System.Math.Abs(ar - pr) <= 12 && System.Math.Abs(ag - pg) <= 12
                        && System.Math.Abs(ab - pb) <= 12)
                        return string.Equals(kv.Key, name, System.StringComparison.OrdinalIgnoreCase);
                }
            }
            string family = ColorFamily(ar, ag, ab);
            // The names "lightblue" and "cyan" accept either the blue or the cyan family. Any
            // other name must equal the family exactly, so "grey" never matches "gray".
            return name == "lightblue" || name == "cyan" ? family == "blue" || family == "cyan" : family == name;
        }

        private static bool TryParseHex(string s, out int r, out int g, out int b)
        {
            r = g = b = 0;
            string t = (s ?? string.Empty).Trim().TrimStart('#');
            if (t.Length != 6) return false;
            if (!int.TryParse(t, System.Globalization.NumberStyles.HexNumber,
                              System.Globalization.CultureInfo.InvariantCulture, out int rgb))
                return false;
            r = (rgb >> 16) & 0xFF;
            g = (rgb >> 8) & 0xFF;
            b = rgb & 0xFF;
            return true;
        }

        /// <summary>
        /// Hue-family bucket for an rgb color: achromatic first (near
        /// black, low saturation), then hue sector (0-360 angle,
        /// red/orange/yellow/green/cyan/blue/purple/pink).
        /// </summary>
        private static string ColorFamily(int r, int g, int b)
        {
            double r1 = r / 255.0, g1 = g / 255.0, b1 = b / 255.0;
            double max = System.Math.Max(r1, System.Math.Max(g1, b1));
            double min = System.Math.Min(r1, System.Math.Min(g1, b1));
            double d = max - min;
            if (max < 0.20) return "black";
            // Saturation is d/max; the max(…, 1e-9) only guards division by zero, which cannot
            // reach here because max is at least 0.20.
            if (d / System.Math.Max(max, 1e-9) < 0.25) return max > 0.85 ? "white" : "gray";
            double hue;
            if (max == r1) hue = 60 * (((g1 - b1) / d) % 6);
            else if (max == g1) hue = 60 * ((b1 - r1) / d + 2);
            else hue = 60 * ((r1 - g1) / d + 4);
            if (hue < 0) hue += 360;
            if (hue < 15 || hue >= 345) return "red";
            if (hue < 45) return "orange";
            if (hue < 70) return "yellow";
            if (hue < 170) return "green";
            if (hue < 195) return "cyan";
            if (hue < 255) return "blue";
            if (hue < 320) return "purple";
            return "pink";
        }

        /// <summary>
        /// Returns an error message for an unknown expected.operator, or
        /// null.
        /// </summary>
        protected string ValidateOperator(ValidatorRule rule)
        {
            string op = GetAdditionalString(rule.Expected, "operator");
            if (!string.IsNullOrWhiteSpace(op) && !ComparisonOperators.IsKnown(op))
                return "unknown operator '" + op + "'.";
            return null;
        }

        /// <summary>
        /// Maps expected.conditionalFormatType (friendly aliases or the
        /// reader's own type names, with an optional "xl" prefix) to the
        /// type, text operator and above/below setting the rule must have.
        /// Returns an error message for an unknown type, or null.
        /// </summary>
        protected string ParseType(ValidatorRule rule, out Expectation exp)
        {
            exp = new Expectation();
            string t = rule.Expected?.ConditionalFormatType;
            if (string.IsNullOrWhiteSpace(t)) return null;
            // Letters and digits are kept and lower-cased, so "Cell Is", "cell-is" and "xlCellIs"
            // all become "cellis".
            string key = new string(t.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
            if (key.StartsWith("xl")) key = key.Substring(2);
            // percent only affects the plain top/bottom aliases. The explicit "…percent" aliases
            // are percent types even when percent is false.
            bool percent = GetAdditionalNullableBool(rule.Expected, "percent") ?? false;
            switch (key)
            {
                case "cellis":
                case "cellvalue":
                    exp.Type = "CellValue";
                    break;
                case "expression":
                case "formula":
                    exp.Type = "Expression";
                    break;
                case "top10":
                case "top":
                case "topn":
                case "topitems":
                    exp.Type = percent ? "Top10Percent" : "Top10";
                    break;
                case "toppercent":
                case "top10percent":
                    exp.Type = "Top10Percent";
                    break;
                case "bottom":
                case "bottomn":
                case "bottom10":
                case "bottomitems":
                    exp.Type = percent ? "Bottom10Percent" : "Bottom10";
                    break;
                case "bottom10percent":
                case "bottompercent":
                    exp.Type = "Bottom10Percent";
                    break;
                case "duplicate":
                case "duplicates":
                case "duplicatevalues":
                    exp.Type = "DuplicateValues";
                    break;
                case "unique":
                case "uniquevalues":
                    exp.Type = "UniqueValues";
                    break;
                case "databar":
                case "databars":
                    exp.Type = "DataBar";
                    break;
                case "colorscale":
                case "colourscale":
                case "colorscales":
                    exp.Type = "ColorScale";
                    break;
                case "iconset":
                case "iconsets":
                    exp.Type = "IconSet";
                    break;
                case "textstring":
                case "text":
                    exp.Type = "TextString";
                    break;
                case "textcontains":
                case "containstext":
                    exp.Type = "TextString";
                    exp.TextOperator = "Contains";
                    break;
                case "textdoesnotcontain":
                case "doesnotcontaintext":
                    exp.Type = "TextString";
                    exp.TextOperator = "DoesNotContain";
                    break;
                case "beginswith":
                case "textbeginswith":
                    exp.Type = "TextString";
                    exp.TextOperator = "BeginsWith";
                    break;
                case "endswith":
                case "textendswith":
                    exp.Type = "TextString";
                    exp.TextOperator = "EndsWith";
                    break;
                case "aboveaverage":
                    exp.Type = "AboveAverage";
                    exp.AboveBelow = "AboveAverage";
                    break;
                // Both averages share the AboveAverage type; the direction is checked through
                // AboveBelow.
                case "belowaverage":
                    exp.Type = "AboveAverage";
                    exp.AboveBelow = "BelowAverage";
                    break;
                case "blanks":
                case "blankscondition":
                    exp.Type = "BlanksCondition";
                    break;
                case "noblanks":
                case "noblankscondition":
                    exp.Type = "NoBlanksCondition";
                    break;
                case "errors":
                case "errorscondition":
                    exp.Type = "ErrorsCondition";
                    break;
                case "noerrors":
                case "noerrorscondition":
                    exp.Type = "NoErrorsCondition";
                    break;
                case "timeperiod":
                case "datesoccurring":
                    exp.Type = "TimePeriod";
                    break;
                default:
                    return "unknown conditionalFormatType '" + t + "'.";
            }
            return null;
        }

        protected sealed class Expectation
        {
            public string Type;
            public string TextOperator;
            public string AboveBelow;
        }

        /// <summary>
        /// Fixed bar colors per ribbon preset name.
        /// </summary>
        private static readonly Dictionary<string, string> DataBarPresets =
            new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                {"blue", "#638EC6"},
                {"green", "#63C384"},
                {"red", "#FF555A"},
                {"orange", "#FFB628"},
                {"lightblue", "#008AEF"},
                {"purple", "#D6007B"}
            };
    }
}
