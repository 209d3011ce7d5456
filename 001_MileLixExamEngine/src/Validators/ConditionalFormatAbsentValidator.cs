/*
 * Passes when no conditional-formatting rule on the target range matches the expected type,
 * operator and first value, or, with rulesCleared, when no rule at all is left. ValidateCore
 * checks the expectation and the target in turn and builds the expected description. It then hands
 * off to CheckRules, which reads the rules through the bridge and tries Matches on each one;
 * Matches relies on TypeMatches and the two type-name helpers. When valuesKept is given, the
 * CheckRules result goes through GateOnValues, which reads the range's values and fails the check
 * if any cell differs from the kept grid.
 */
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
    /// Checks that a conditional-formatting rule of a given kind NO LONGER applies to a
    /// range: for "remove every rule with operator greater than 10". The inverse of
    /// ConditionalFormatExistsValidator: no rule on the range may match.
    /// <para>
    /// conditionalFormatType narrows by the rule's type (with its text operator and
    /// above/below setting), operator (gt, lt, ge, le, eq, ne or what Excel writes:
    /// greaterThan, lessOrEqual, ...) only matches CellValue rules, and value1 matches
    /// CellValue and Expression rules. A rule that cannot be read makes the check
    /// inconclusive unless another rule already matches.
    /// </para>
    /// <para>
    /// "rulesCleared": true asks that no rule of any type remains on the range; it cannot be
    /// combined with type, operator or value1. valuesKept (a two-dimensional array of the
    /// values the task began with, as on RangeValues) demands the cells still carry those
    /// values - Excel's Clear All removes values and rules in one go, Clear Rules from
    /// Selected Cells removes only the rules.
    /// </para>
    /// </summary>
    public class ConditionalFormatAbsentValidator : ConditionalFormatValidatorBase
    {
        /// <summary>
        /// Named in the NoCheckableExpectation message when none of these keys is set.
        /// </summary>
        private const string AbsentKeys =
            "conditionalFormatType, operator, value1, rulesCleared (+ valuesKept)";

        public override ValidatorType Type => ValidatorType.ConditionalFormatAbsent;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            var worksheet = rule.Target?.Worksheet;
            // A single cellReference serves as the range when no rangeReference is given.
            var range = rule.Target?.RangeReference ?? rule.Target?.CellReference;
            // The is { } pattern fires only when ParseType returns a problem text. On success, exp
            // carries the type, text operator and above/below setting that Matches and the
            // description use.
            if (ParseType(rule, out var exp) is { } typeProblem)
            {
                return Misconfigured(rule, typeProblem, "Expected a known conditional format type.");
            }
            if (ValidateOperator(rule) is { } opProblem)
            {
                return Misconfigured(rule, opProblem, "Expected a known comparison operator.");
            }
            // The operator keeps its given spelling for the messages and is only normalised when
            // compared in Matches. A blank operator counts as not set.
            var op = GetAdditionalString(rule.Expected, "operator");
            if (string.IsNullOrWhiteSpace(op))
            {
                op = null;
            }
            var value1 = GetAdditionalRaw(rule.Expected, "value1");
            var rulesCleared = false;
            // rulesCleared accepts only true: false, or a value that is not a boolean, is reported
            // as misconfigured. It also excludes the per-rule filters, since it already covers
            // every rule.
            if (HasAdditional(rule.Expected, "rulesCleared"))
            {
                if (GetAdditionalNullableBool(rule.Expected, "rulesCleared") != true)
                {
                    return Misconfigured(rule, "expected.rulesCleared must be true (leave it out otherwise).",
                        "Expected rulesCleared: true.");
                }
                if (exp.Type != null || op != null || value1 != null)
                {
                    return Misconfigured(rule,
                        "expected.rulesCleared (no rule of any type) cannot be combined with " +
                        "conditionalFormatType, operator or value1.",
                        "Expected either rulesCleared or the properties of the rule that must be gone.");
                }
                rulesCleared = true;
            }
            // At least one filter or rulesCleared is needed, because valuesKept on its own does
            // not check the rules.
            if (exp.Type == null && op == null && value1 == null && !rulesCleared)
            {
                return NoCheckableExpectation(rule, AbsentKeys);
            }
            if (string.IsNullOrWhiteSpace(worksheet))
            {
                return Misconfigured(rule, "no target worksheet specified.", "Expected target.worksheet.");
            }
            if (string.IsNullOrWhiteSpace(range))
            {
                return Misconfigured(rule, "no target rangeReference specified.",
                    "Expected target.rangeReference: the range the rule must no longer apply to.");
            }
            var valuesKept = GetAdditionalRaw(rule.Expected, "valuesKept");
            A1Range keptRange = null;
            object[,] keptGrid = null;
            // valuesKept needs a bounded range, because the kept grid must have exactly one entry
            // per cell.
            if (valuesKept != null)
            {
                keptRange = A1Range.Parse(range);
                if (keptRange == null || keptRange.IsWholeColumns || keptRange.IsWholeRows)
                {
                    return Misconfigured(rule,
                        "expected.valuesKept needs a target range such as \"C4:C28\" (got '" + range + "').",
                        "Expected a bounded target range.");
                }
                // For C4:C28 this gives 25 rows and 1 column, so valuesKept must be a 25-by-1
                // grid. ExpectedGrid returns null with a problem text when it cannot build that
                // shape.
                var rows = keptRange.Row2 - keptRange.Row1 + 1;
                var columns = keptRange.Column2 - keptRange.Column1 + 1;
                keptGrid = RangeValuesMatchesValidator.ExpectedGrid(valuesKept, rows, columns, out var problem);
                if (keptGrid == null)
                {
                    return Misconfigured(rule, "expected.valuesKept: " + problem,
                        string.Format("Expected {0} row(s) of {1} value(s) for {2}.", rows, columns, keptRange.Address));
                }
            }

            // With type CellValue, operator gt and value1 10, this reads "rule of type CellValue
            // with operator gt and value 10". An above/below setting is shown in place of the type
            // name, and a text operator is added in parentheses.
            var what = rulesCleared ? "rule of any type" :
                "rule" + (exp.Type != null ? " of type " + (exp.AboveBelow ?? exp.Type) +
                    (exp.TextOperator != null ? " (" + exp.TextOperator + ")" : string.Empty) : string.Empty) +
                (op != null ? " with operator " + op : string.Empty) +
                (value1 != null ? (op != null ? " and" : " with") + " value " + ValueToString(value1) : string.Empty);
            var expectedDescription = "Expected no conditional formatting " + what +
                " on " + range + (keptGrid != null ? ", and its values kept" : string.Empty) + ".";
            // The rules are checked first and the values second. This lets GateOnValues either
            // turn a Pass into a Fail or add the value changes to another result's evidence.
            var result = CheckRules(excel, rule, worksheet, range, exp, op, value1, rulesCleared, what, expectedDescription);
            return keptGrid != null ? GateOnValues(excel, rule, worksheet, keptRange, keptGrid, result, expectedDescription)
                                    : result;
        }

        /// <summary>The rules are gone; if the task's values went with them, say so: Clear All
        /// deletes the values too, and "remove the rule" in the task means removing the rule.</summary>
        private TaskResult GateOnValues(IExcelBridge excel, ValidatorRule rule, string worksheet,
            A1Range range, object[,] kept, TaskResult result, string expected)
        {
            // The kept grid was built in ValidateCore to the range's shape, so these are the
            // dimensions the read values must have.
            var rows = kept.GetLength(0);
            var columns = kept.GetLength(1);
            object[,] actual;
            try
            {
                actual = excel.GetRangeValues(worksheet, range.Address);
            }
            catch (Exception ex)
            {
                return CouldNotRead(rule, "the values of " + range.Address + " on '" + worksheet + "' (" + ex.Message + ")", expected);
            }
            // A grid of another shape cannot be compared cell by cell, so the result is reported
            // as unreadable (CouldNotRead, a Fail that says so).
            if (actual == null || actual.GetLength(0) != rows || actual.GetLength(1) != columns)
            {
                return CouldNotRead(rule, "the values of " + range.Address + " on '" + worksheet + "'", expected);
            }
            var changed = new List<string>();
            for (var r = 0; r < rows; r++)
            {
                for (var c = 0; c < columns; c++)
                {
                    // Each cell is compared with RangeValuesMatchesValidator.Same, the same
                    // comparison the RangeValues check uses. Changed cells are named by their
                    // offset from the range's top-left corner: r 2, c 0 on C4:C28 is C6.
                    if (!RangeValuesMatchesValidator.Same(actual[r, c], kept[r, c], 0.001, false))
                    {
                        changed.Add(A1Range.CellName(range.Row1 + r, range.Column1 + c));
                    }
                }
            }
            // When no value changed, the rule result is returned as it was, whether Pass or not.
            if (changed.Count == 0)
            {
                return result;
            }
            // Seven changed cells read "7 cell(s) (C4, C5, C6, C7, C8, ...)"; at most five are
            // named.
            var where = string.Format("{0} cell(s) ({1}{2})", changed.Count,
                string.Join(", ", changed.Take(5)), changed.Count > 5 ? ", ..." : string.Empty);
            // Any result other than Pass, including a partial or unreadable one, becomes a plain
            // Fail with the value changes appended to its evidence.
            return result.Result == GradeResult.Pass
                ? Fail(rule, range.Address + " on '" + worksheet + "': the rule is gone, but the values changed in " + where +
                    ": Clear All also removed the values. The task keeps them (Clear Rules from Selected Cells removes only the rules).",
                    expected)
                : Fail(rule, result.Evidence + " The values changed too, in " + where + ".", expected);
        }

        private TaskResult CheckRules(IExcelBridge excel, ValidatorRule rule, string worksheet, string range,
            Expectation exp, string op, object value1, bool rulesCleared, string what, string expectedDescription)
        {
            List<ConditionalFormatInfo> rules;
            try
            {
                rules = excel.GetConditionalFormats(worksheet, range);
            }
            catch (Exception ex)
            {
                return CouldNotRead(rule, "conditional formats on " + range + " (" + ex.Message + ")", expectedDescription);
            }
            // A null list counts as unreadable. An empty list means no rule applies, so it passes
            // at once, with or without rulesCleared.
            if (rules == null)
            {
                return CouldNotRead(rule, "conditional formats on " + range, expectedDescription);
            }
            if (rules.Count == 0)
            {
                return Pass(rule, "No conditional formatting rules apply to " + range + " on '" + worksheet + "'.");
            }
            // In rulesCleared mode any remaining rule fails the check, and every remaining rule is
            // listed.
            if (rulesCleared)
            {
                return Fail(rule, rules.Count + " conditional formatting rule(s) still apply to " + range +
                    ": " + string.Join("; ", rules.Select(DescribeRule)) + ".", expectedDescription);
            }

            // The first matching rule fails the check even when an earlier rule was unreadable.
            // Unreadable rules make the result inconclusive only when no rule matches.
            var unreadable = new List<string>();
            for (var i = 0; i < rules.Count; i++)
            {
                var cf = rules[i];
                var matches = Matches(cf, exp, op, value1, out var reason);
                if (matches == true)
                {
                    return Fail(rule, "A " + what + " still applies to " + range + ": rule " + (i + 1) +
                        " of " + rules.Count + " is " + DescribeRule(cf) + ".", expectedDescription);
                }
                if (matches == null)
                {
                    unreadable.Add("rule " + (i + 1) + " (" + reason + ")");
                }
            }
            return unreadable.Count > 0
                ? CouldNotRead(rule, "every rule on " + range + ": " + string.Join("; ", unreadable), expectedDescription)
                : Pass(rule, "No " + what + " applies to " + range +
                    ". Rules there: " + string.Join("; ", rules.Select(DescribeRule)) + ".");
        }

        /// <summary>
        /// Whether a rule matches the kind being looked for: the type (with the constraints
        /// that are set), plus the comparison operator for CellValue rules and the value for
        /// CellValue and Expression rules. Null when the rule could not be evaluated, with
        /// the reason why.
        /// </summary>
        private static bool? Matches(ConditionalFormatInfo cf, Expectation exp, string op, object value1,
            out string reason)
        {
            // Only the filters that are set are checked, in the order type, text operator,
            // above/below, operator, value1. The first definite mismatch returns false and the
            // first unreadable field returns null. So a rule whose type cannot be read gives null
            // even when its operator would have ruled it out.
            reason = null;
            if (exp.Type != null)
            {
                var typeMatch = TypeMatches(cf.Type, exp.Type);
                if (typeMatch == false)
                {
                    return false;
                }
                if (typeMatch == null)
                {
                    reason = "its type could not be read (" + (cf.Type ?? "none") + ")";
                    return null;
                }
                // The text operator and the above/below setting are checked only when the expected
                // type carries them, and only after the type has matched.
                if (exp.TextOperator != null)
                {
                    if (cf.TextOperator == null)
                    {
                        reason = "its text operator could not be read";
                        return null;
                    }
                    if (!string.Equals(cf.TextOperator, exp.TextOperator, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
                if (exp.AboveBelow != null)
                {
                    if (cf.AboveBelow == null)
                    {
                        reason = "its above/below setting could not be read";
                        return null;
                    }
                    if (!string.Equals(cf.AboveBelow, exp.AboveBelow, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
            }
            // For an operator filter, a non-CellValue rule is a plain mismatch, unless its type is
            // unreadable and so might still be a CellValue rule.
            if (op != null)
            {
                // Operators exist only on CellValue rules; CellIs counts as the same, as in
                // TypeMatches.
                if (!IsCellValueName(cf.Type))
                {
                    if (IsUnreadableType(cf.Type))
                    {
                        reason = "its type could not be read (" + (cf.Type ?? "none") + ")";
                        return null;
                    }
                    return false;
                }
                if (String.IsNullOrEmpty(cf.Operator))
                {
                    reason = "its operator could not be read";
                    return null;
                }
                // Both sides are normalised, so greaterThan in the workbook matches gt, > or
                // xlGreater in the expectation.
                var actualOp = ComparisonOperators.Normalize(cf.Operator);
                var wanted = ComparisonOperators.Normalize(op);
                if (actualOp != wanted)
                {
                    return false;
                }
            }
            // value1 applies to CellValue and Expression rules only; the base class's ValueMatches
            // makes the comparison with the rule's first value.
            if (value1 != null)
            {
                if (!IsCellValueName(cf.Type) &&
                    !string.Equals(cf.Type, "Expression", StringComparison.OrdinalIgnoreCase))
                {
                    if (IsUnreadableType(cf.Type))
                    {
                        reason = "its type could not be read (" + (cf.Type ?? "none") + ")";
                        return null;
                    }
                    return false;
                }
                if (cf.Value1 == null)
                {
                    reason = "its value could not be read";
                    return null;
                }
                if (!ConditionalFormatValidatorBase.ValueMatches(cf.Value1, value1))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Whether a rule's type is the expected one, CellValue and CellIs counting as the
        /// same. Null when the actual type could not be read, or when it leaves open whether
        /// it is the expected one (Top10Unknown, UniqueOrDuplicateValues).
        /// </summary>
        private static bool? TypeMatches(string actual, string expected)
        {
            // Called only when an expected type is set. Top10Unknown and UniqueOrDuplicateValues
            // are readable but ambiguous, so each gives null for the types it might be and false
            // for any other. For example, Top10Unknown against an expected Top10Items is null, and
            // against DuplicateValues is false.
            if (IsUnreadableType(actual))
            {
                return null;
            }
            if (string.Equals(actual, "Top10Unknown", StringComparison.OrdinalIgnoreCase))
            {
                return expected.StartsWith("Top10", StringComparison.OrdinalIgnoreCase) ||
                       expected.StartsWith("Bottom10", StringComparison.OrdinalIgnoreCase)
                    ? (bool?)null
                    : false;
            }
            if (string.Equals(actual, "UniqueOrDuplicateValues", StringComparison.OrdinalIgnoreCase))
            {
                return string.Equals(expected, "DuplicateValues", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(expected, "UniqueValues", StringComparison.OrdinalIgnoreCase)
                    ? (bool?)null
                    : false;
            }
            // Otherwise types match by case-insensitive name, with CellValue and CellIs treated as
            // one: CellIs against CellValue is true.
            return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase) ? true :
                IsCellValueName(actual) && IsCellValueName(expected);
        }

        private static bool IsCellValueName(string type)
        {
            return string.Equals(type, "CellValue", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(type, "CellIs", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An empty type, Unknown and Unreadable are the type values treated as not readable.
        /// </summary>
        private static bool IsUnreadableType(string type)
        {
            return string.IsNullOrEmpty(type) ||
                   string.Equals(type, "Unknown", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(type, "Unreadable", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Joins the type, the operator, the first value and, when it displays as non-empty, " and
        /// " with the second value. It then adds the applies-to range, or ? when that is missing.
        /// Used in both pass and fail evidence.
        /// </summary>
        private static string DescribeRule(ConditionalFormatInfo cf)
        {
            var s = cf.Type ?? "(unknown type)";
            if (!string.IsNullOrEmpty(cf.Operator))
            {
                s += " " + cf.Operator;
            }
            if (cf.Value1 != null)
            {
                s += " " + ConditionalFormatValidatorBase.DisplayValue(cf.Value1);
            }
            if (cf.Value2 != null && !string.IsNullOrEmpty(ConditionalFormatValidatorBase.DisplayValue(cf.Value2)))
            {
                s += " and " + ConditionalFormatValidatorBase.DisplayValue(cf.Value2);
            }
            return s + " (applies to " + (cf.AppliesTo ?? "?") + ")";
        }
    }
}
