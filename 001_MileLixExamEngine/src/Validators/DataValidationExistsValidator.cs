/*
 * Grades the data validation on a worksheet range. ValidateCore resolves the target range, asks
 * the Excel bridge for the range's validation settings, and fails when none is returned. RunChecks
 * in the shared base then goes through each expectation key that is set. Each one adds a point to
 * the total, adds a pass on a match, and appends a note. ValuesMatch decides formula1 and formula2
 * by trying list, number, time, date and then text-or-formula comparisons, in that order. With no
 * expectations, the existence of validation alone passes; otherwise the pass count is scored
 * against the total.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;
using Newtonsoft.Json.Linq;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Checks the data validation configured on a range.
    /// </summary>
    public class DataValidationExistsValidator : DataValidationValidatorBase
    {
        public override ValidatorType Type => ValidatorType.DataValidationExists;

        /// <summary>
        /// Returns Misconfigured without a target, and Fail when there is no validation or on any
        /// exception. Returns Pass when validation exists and no expectation is set; otherwise it
        /// returns a score of passed over total.
        /// </summary>
        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            string ws = rule.Target?.Worksheet;
            // A range reference takes precedence over a single cell reference. The worksheet may
            // stay null and is passed to the bridge as it is.
            string range = rule.Target?.RangeReference ?? rule.Target?.CellReference;
            if (string.IsNullOrWhiteSpace(range))
                return Misconfigured(rule, "no target range or cell specified.", "Expected data validation on a range.");

            // Built once here so every failure path below reports the same expectation text.
            // Without a rule description it ends in 'see task'.
            string expectedDescription = $"Expected data validation on {range}: " + (rule.Description ?? "see task");
            try
            {
                DataValidationInfo dv = excel.GetDataValidation(ws, range);
                if (dv == null)
                    return Fail(rule, $"No data validation found on {range} in '{ws}' (or the cells do not all share the same validation).", expectedDescription);

                List<string> notes = new List<string>();
                int passed;
                // total counts only the expectations that are set. passed comes back through the
                // out parameter, and notes collects one sentence per check.
                int total = RunChecks(rule, dv, notes, out passed);

                // With nothing to compare, existence alone passes, for example a rule that has a
                // target but no expected keys.
                if (total == 0)
                    return Pass(rule, $"Data validation ({dv.Type}) exists on {range}.");

                string detail = string.Join(" ", notes);
                // Score receives the passed and total pair, for example 3 of 4, with every note
                // joined by spaces as the detail.
                return Score(rule, passed, total, detail, expectedDescription);
            }
            catch (Exception ex)
            {
                // Any bridge exception becomes a failure that carries the exception message
                // instead of propagating to the caller.
                return Fail(rule, $"Error checking data validation on {range}: {ex.Message}", expectedDescription);
            }
        }
    }

    /// <summary>
    /// Shared comparison logic for data-validation validators: "there is validation" versus
    /// "the validation has THIS shape".
    /// </summary>
    public abstract class DataValidationValidatorBase : ValidatorBase
    {
        /// <summary>
        /// Lists, as one comma-separated string, exactly the expectation keys and aliases that
        /// RunChecks reads below; a key added to RunChecks belongs here too.
        /// </summary>
        protected const string AcceptedKeys =
            "validationType, operator, validationOperator, formula1, validationFormula1, minimum, "
          + "listSource, formula2, validationFormula2, maximum, inputTitle, inputMessageTitle, "
          + "inputMessage, inputMessageText, errorTitle, errorMessage, errorText, errorStyle, "
          + "ignoreBlank, showDropDown, inCellDropdown";

        /// <summary>
        /// Evaluates each expectation that is present. Returns the number of expectations
        /// checked (0 = nothing to check).
        /// </summary>
        protected int RunChecks(ValidatorRule rule, DataValidationInfo dv, List<string> notes, out int passed)
        {
            // Each block below follows one pattern: skip when the expectation is absent, otherwise
            // add one to total, and add one to passed only on a match, so passed never exceeds
            // total.
            passed = 0;
            int total = 0;
            ValidatorExpected e = rule.Expected;

            // Both sides go through NormalizeType, so 'xlValidateList' on the sheet matches 'list'
            // in the task. An unreadable (null) type counts as a miss.
            string expectedType = GetAdditionalString(e, "validationType");
            if (!string.IsNullOrWhiteSpace(expectedType))
            {
                total++;
                string normalized = NormalizeType(expectedType);
                if (dv.Type != null && string.Equals(NormalizeType(dv.Type), normalized, StringComparison.OrdinalIgnoreCase))
                {
                    passed++;
                    notes.Add($"type {dv.Type} matches.");
                }
                else
                {
                    notes.Add($"type '{dv.Type ?? "(unreadable)"}', expected '{expectedType}'.");
                }
            }

            // Operators are compared after ComparisonOperators.Normalize on both sides. A null
            // operator on the sheet counts as a miss.
            string expectedOperator = FirstAdditionalString(e, "operator", "validationOperator");
            if (!string.IsNullOrWhiteSpace(expectedOperator))
            {
                total++;
                if (dv.Operator != null && ComparisonOperators.Normalize(dv.Operator) == ComparisonOperators.Normalize(expectedOperator))
                {
                    passed++;
                    notes.Add($"operator {dv.Operator} matches.");
                }
                else
                {
                    notes.Add($"operator '{dv.Operator ?? "(none)"}', expected '{expectedOperator}'.");
                }
            }

            // FirstRaw takes the first key, in this order, whose raw value is non-null, so
            // formula1 wins over minimum or listSource when several are set. The raw object is
            // kept so ValuesMatch can recognize a JSON array as an explicit list.
            object expected1 = FirstRaw(e, "formula1", "validationFormula1", "minimum", "listSource");
            string show1;
            if (expected1 != null)
            {
                total++;
                // The note is the same for pass and fail because ValuesMatch already writes
                // 'matches' or 'differs from' into show1.
                if (ValuesMatch(dv.Formula1, expected1, dv.Type, out show1))
                {
                    passed++;
                    notes.Add($"source/minimum {show1}.");
                }
                else
                {
                    notes.Add($"source/minimum {show1}.");
                }
            }

            // Works like formula1 but for the upper bound. A validation without a second formula
            // reaches ValuesMatch as null and fails there as empty.
            object expected2 = FirstRaw(e, "formula2", "validationFormula2", "maximum");
            if (expected2 != null)
            {
                total++;
                if (ValuesMatch(dv.Formula2, expected2, dv.Type, out string show2))
                {
                    passed++;
                    notes.Add($"maximum {show2}.");
                }
                else
                {
                    notes.Add($"maximum {show2}.");
                }
            }

            // Each text expectation counts only when its key yields a non-null string. CompareText
            // then ignores case and runs of whitespace.
            CompareText("input title", FirstAdditionalString(e, "inputTitle", "inputMessageTitle"), dv.InputTitle, ref total, ref passed, notes);
            CompareText("input message", FirstAdditionalString(e, "inputMessage", "inputMessageText"), dv.InputMessage, ref total, ref passed, notes);
            CompareText("error title", GetAdditionalString(e, "errorTitle"), dv.ErrorTitle, ref total, ref passed, notes);
            CompareText("error message", FirstAdditionalString(e, "errorMessage", "errorText"), dv.ErrorMessage, ref total, ref passed, notes);

            // Checked only when errorStyle holds non-blank text. Both sides are reduced by
            // NormalizeStyle before comparing.
            string expectedStyle = GetAdditionalString(e, "errorStyle");
            if (!string.IsNullOrWhiteSpace(expectedStyle))
            {
                total++;
                // An unreadable style still adds to total, so it lowers the score rather than
                // being skipped.
                if (dv.ErrorStyle == null)
                    notes.Add("error style could not be read.");
                else if (NormalizeStyle(dv.ErrorStyle) == NormalizeStyle(expectedStyle))
                {
                    passed++;
                    notes.Add($"error style {dv.ErrorStyle} matches.");
                }
                else
                    notes.Add($"error style '{dv.ErrorStyle}', expected '{expectedStyle}'.");
            }

            CompareBool("ignore blank", GetAdditionalNullableBool(e, "ignoreBlank"), dv.IgnoreBlank, ref total, ref passed, notes);
            // showDropDown is used when set; inCellDropdown is read only when showDropDown is
            // absent.
            CompareBool("in-cell dropdown", GetAdditionalNullableBool(e, "showDropDown") ?? GetAdditionalNullableBool(e, "inCellDropdown"), dv.InCellDropdown, ref total, ref passed, notes);

            // Zero means no expectation key was present, which ValidateCore treats as a pass on
            // existence alone.
            return total;
        }

        /// <summary>
        /// Returns the raw value of the first key that has one, or null when none does, so the
        /// order of keys sets priority.
        /// </summary>
        private static object FirstRaw(ValidatorExpected e, params string[] keys)
        {
            foreach (string key in keys)
            {
                object v = GetAdditionalRaw(e, key);
                if (v != null)
                    return v;
            }
            return null;
        }

        /// <summary>
        /// Adds nothing when expected is null. Otherwise it adds one point, which passes only when
        /// the sheet text is present and equal after collapsing whitespace and ignoring case; for
        /// example 'Enter  a\nvalue' equals 'enter a value'.
        /// </summary>
        private static void CompareText(string label, string expected, string actual, ref int total, ref int passed, List<string> notes)
        {
            if (expected == null)
                return;
            total++;
            if (actual != null && string.Equals(Collapse(actual), Collapse(expected), StringComparison.OrdinalIgnoreCase))
            {
                passed++;
                notes.Add($"{label} matches.");
            }
            else
                notes.Add($"{label} '{actual ?? "(none)"}', expected '{expected}'.");
        }

        /// <summary>
        /// A null expectation skips the check. A set expectation with an unreadable actual value
        /// counts as a miss, never a pass.
        /// </summary>
        private static void CompareBool(string label, bool? expected, bool? actual, ref int total, ref int passed, List<string> notes)
        {
            if (!expected.HasValue)
                return;
            total++;
            if (!actual.HasValue)
                notes.Add($"{label} could not be read.");
            else if (actual.Value == expected.Value)
            {
                passed++;
                notes.Add($"{label} = {actual.Value} matches.");
            }
            else
                notes.Add($"{label} = {actual.Value}, expected {expected.Value}.");
        }

        /// <summary>Collapses whitespace to single spaces.</summary>
        private static string Collapse(string s)
        {
            // Null becomes an empty string, and tab, CR and LF act like spaces. A non-breaking
            // space is not a separator here.
            return string.Join(" ", (s ?? string.Empty)
                .Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Compares one stored formula1/formula2 against the expectation: as a list, a number
        /// or a date; anything else as text or formula.
        /// </summary>
        private static bool ValuesMatch(object actualRaw, object expectedRaw, string dvType, out string why)
        {
            // An empty or whitespace stored formula fails at once, so no comparison branch below
            // ever sees an empty actual value.
            string actual = actualRaw == null ? null : ValueToString(actualRaw);
            if (string.IsNullOrWhiteSpace(actual))
            {
                why = "is empty, expected '" + ValueToString(expectedRaw) + "'";
                return false;
            }

            // List (explicit): an array of the allowed values.
            if (expectedRaw is JArray arr)
            {
                // Each array element goes through ValueToString and is compared with the split
                // sheet list position by position, so ['Yes','No'] matches 'Yes,No' but not
                // 'No,Yes'.
                List<string> expectedItems = arr.Select(t => ValueToString(t)).ToList();
                bool listEqual = ListItemsEqual(SplitList(actual), expectedItems);
                why = $"'{actual}' {(listEqual ? "matches" : "differs from")} [{string.Join(", ", expectedItems)}]";
                return listEqual;
            }

            string expected = ValueToString(expectedRaw);

            // List (by type): a text expectation on a list validation is compared item by item.
            // Only for a literal: a reference on either side falls through to the formula
            // comparison.
            if (string.Equals(NormalizeType(dvType), "List", StringComparison.OrdinalIgnoreCase)
                && !LooksLikeReference(actual) && !LooksLikeReference(expected))
            {
                // Example: actual '="Red;Green"' and expected 'red, green' both split into two
                // items and match ignoring case.
                bool listEqual = ListItemsEqual(SplitList(actual), SplitList(expected));
                why = $"'{actual}' {(listEqual ? "matches" : "differs from")} '{expected}'";
                return listEqual;
            }

            // Number.
            if (TryToDouble(actual, out double a) && TryToDouble(expectedRaw, out double b))
            {
                // Uses a relative tolerance of 1e-9 times the expected magnitude, with at least
                // 1e-9 absolute. For b = 1000 the difference must stay under 1e-6.
                bool numberEqual = Math.Abs(a - b) < 1e-09 * Math.Max(1, Math.Abs(b));
                why = $"'{actual}' {(numberEqual ? "matches" : "differs from")} {ValueToString(expectedRaw)}";
                return numberEqual;
            }

            // Time: a day fraction or clock-time text, compared by time of day.
            if (string.Equals(NormalizeType(dvType), "Time", StringComparison.OrdinalIgnoreCase)
                && TryTime(expectedRaw, out TimeSpan et) && TryTime(actual, out TimeSpan at))
            {
                // Reached only when the number comparison did not apply. Times within half a
                // second are equal; for example, expected 0.5 becomes 12:00:00, and actual text
                // '12:00' parses to the same time of day.
                bool timeEqual = Math.Abs((et - at).TotalSeconds) < 0.5;
                why = $"'{actual}' {(timeEqual ? "matches" : "differs from")} '{ValueToString(expectedRaw)}'";
                return timeEqual;
            }

            // Date.
            if (TryDate(expectedRaw, out DateTime ea) && TryDate(actual, out DateTime aa))
            {
                // Only the calendar day is compared, so a time within the day is ignored. A
                // numeric serial on one side is turned into a date by TryDate.
                bool dateEqual = ea.Date == aa.Date;
                why = $"'{actual}' {(dateEqual ? "matches" : "differs from")} {ea:yyyy-MM-dd}";
                return dateEqual;
            }

            // Text / reference: formulas get the equivalence rules, plain text the DV
            // text normalization.
            bool equal = NormalizeDvFormula(actual) == NormalizeDvFormula(expected)
                         || Scoring.FormulaEquivalence.AreEquivalent("=" + actual.TrimStart('='), "=" + expected.TrimStart('='));
            // Text ends up here. It is equal when equal under NormalizeDvFormula or when
            // equivalent as formulas once each side carries exactly one leading '='; either test
            // suffices.
            why = $"'{actual}' {(equal ? "matches" : "differs from")} '{expected}'";
            return equal;
        }

        /// <summary>
        /// Splits a list validation's source: comma OR semicolon separated values.
        /// Each item is trimmed and unquoted; empty items are dropped ("a,,b" is 2 items).
        /// </summary>
        private static List<string> SplitList(string source)
        {
            // A leading '=' and one pair of enclosing quotes are removed before splitting, so
            // '="a,b"' and 'a,b' give the same items.
            string text = (source ?? string.Empty).Trim();
            if (text.StartsWith("=", StringComparison.Ordinal))
                text = text.Substring(1).Trim();
            if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"')
                text = text.Substring(1, text.Length - 2);
            // The separator is chosen once per string: any comma makes comma the separator, so
            // 'a,b;c' yields 'a' and 'b;c'.
            char separator = text.IndexOf(',') >= 0 ? ',' : ';';
            return text.Split(separator)
                .Select(item => item.Trim().Trim('"').Trim())
                .Where(item => item.Length > 0)
                .ToList();
        }

        private static bool ListItemsEqual(List<string> actual, List<string> expected)
        {
            // Counts must agree and order matters: items are compared pairwise, ignoring case, so
            // 'A,B' differs from 'B,A'.
            if (actual.Count != expected.Count)
                return false;
            for (int i = 0; i < actual.Count; i++)
            {
                if (!string.Equals(actual[i], expected[i], StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        /// <summary>True when the text looks like a cell/range reference rather than a literal list.</summary>
        private static bool LooksLikeReference(string s)
        {
            // Dollar signs are dropped first so absolute references such as $A$1:$A$3 still match
            // the cell pattern below.
            string text = (s ?? string.Empty).Trim();
            bool formula = text.StartsWith("=", StringComparison.Ordinal);
            string core = text.TrimStart('=').Replace("$", string.Empty).Trim();
            if (core.Contains("!"))
                return true;                                                            // Sheet1!A24
            if (System.Text.RegularExpressions.Regex.IsMatch(core, @"^[A-Za-z]{1,3}\d+(:[A-Za-z]{1,3}\d+)?$"))
                return true;                                                            // A24 or A24:A26
            // A name-like token counts as a reference only after a leading '=', so the literal
            // 'Yes' stays a list item while '=Choices' is treated as a reference.
            return formula && System.Text.RegularExpressions.Regex.IsMatch(core, @"^[A-Za-z_\\][A-Za-z0-9_.]*$"); // =a_list
        }

        private static bool TryDate(object value, out DateTime date)
        {
            // On failure the date stays DateTime.MinValue; both callers use it only when true is
            // returned.
            date = DateTime.MinValue;
            if (value == null)
                return false;
            // A JValue from the task is unwrapped, so one holding a DateTime takes the direct path
            // below.
            if (value is JValue jv)
                value = jv.Value;
            if (value is DateTime dt)
            {
                date = dt;
                return true;
            }
            string s = Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim().TrimStart('=');
            if (string.IsNullOrEmpty(s))
                return false;
            // OADate serials (45292 = 2024-01-01), limited to Excel's date range.
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double serial))
            {
                // An out-of-range number fails outright rather than falling through to text
                // parsing.
                if (serial < 1 || serial > 2958465)
                    return false;
                date = DateTime.FromOADate(serial);
                return true;
            }
            // Invariant culture is tried before the current culture, so ambiguous text such as
            // '03/04/2024' is read month first when the invariant parse succeeds.
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                || DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out date);
        }

        private static bool TryTime(object value, out TimeSpan time)
        {
            time = TimeSpan.Zero;
            string s = value == null ? null : ValueToString(value)?.Trim().TrimStart('=');
            // A number in [0, 1) is a fraction of a day, so 0.25 gives 06:00. Larger numbers go
            // through TryDate as serials and keep only their time of day, so 1.25 also gives
            // 06:00.
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double serial) && serial >= 0 && serial < 1)
            {
                time = TimeSpan.FromDays(serial);
                return true;
            }
            if (!TryDate(value, out DateTime dt))
                return false;
            time = dt.TimeOfDay;
            return true;
        }

        /// <summary>
        /// Maps a Validation.Type enum name ("xlValidateWholeNumber") or spreadsheet name
        /// ("Any value", "Any", "Whole Number") to one canonical token. Letters only, compared
        /// case-insensitively.
        /// </summary>
        protected static string NormalizeType(string type)
        {
            // Null or blank input comes back unchanged, which never equals 'List' or 'Time' in
            // ValuesMatch.
            if (string.IsNullOrWhiteSpace(type))
                return type;
            // Only letters survive, so spaces and digits vanish. 'Whole Number' and
            // 'xlValidateWholeNumber' both become 'wholenumber' once the prefix is cut.
            string lettersOnly = new string(type.Where(char.IsLetter).ToArray()).ToLowerInvariant();
            if (lettersOnly.StartsWith("xlvalidate", StringComparison.Ordinal))
                lettersOnly = lettersOnly.Substring("xlvalidate".Length);
            switch (lettersOnly)
            {
                case "whole":
                case "wholenumber":
                case "integer":
                    return "WholeNumber";
                case "decimal":
                    return "Decimal";
                case "list":
                    return "List";
                case "date":
                    return "Date";
                case "time":
                    return "Time";
                case "textlength":
                case "length":
                    return "TextLength";
                case "custom":
                    return "Custom";
                case "inputonly":
                case "any":
                case "anyvalue":
                    return "InputOnly";
                default:
                    // An unknown name returns the trimmed original, not the letters-only form, so
                    // 'Foo Bar' and 'FooBar' do not match each other.
                    return type.Trim();
            }
        }

        private static string NormalizeStyle(string style)
        {
            // Null becomes empty. 'xlValidAlertStop' and 'Stop' both reduce to 'stop', and 'warn'
            // and 'info' expand to 'warning' and 'information'.
            string lettersOnly = new string((style ?? string.Empty).Where(char.IsLetter).ToArray()).ToLowerInvariant();
            if (lettersOnly.StartsWith("xlvalidalert", StringComparison.Ordinal))
                lettersOnly = lettersOnly.Substring("xlvalidalert".Length);
            return lettersOnly == "warn" ? "warning" : lettersOnly == "info" ? "information" : lettersOnly;
        }
    }
}
