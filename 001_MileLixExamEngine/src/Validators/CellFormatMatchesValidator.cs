/*
 * Scores a target cell or range against expected format properties from the rule, and can also
 * compare it with one other cell's formats and with a grid of values that must stay unchanged.
 * Parse turns each recognised expected key into an Expectation holding a bridge property name, a
 * canonical wanted value and a label; a later key replaces an earlier one for the same property,
 * and formatsCleared overrides them all with the Clear All defaults. ValidateCore reads the
 * target's formats in one bridge call, and fails outright if valuesKept finds changed values. It
 * then compares each expectation through Equal into a CheckTally, where the cleared defaults
 * together count as one check and the sameFormatAs comparison as one more. The score is passed
 * checks over total checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;
using MileLix.ExamEngine.Ooxml;
using Newtonsoft.Json.Linq;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Validates formatting properties of a cell or a set of cells against the <c>expected</c> properties.
    /// Only the keys present in <c>expected</c> are checked, and <c>expected.sameFormatAs</c>
    /// compares against another cell's formats rather than naming values.
    /// </summary>
    public class CellFormatMatchesValidator : ValidatorBase
    {
        /// <summary>
        /// Border style spellings accepted in expected.borders; Canonical returns the entry whose
        /// ExpectationText key equals the input's key, so the stored style always uses the spelling
        /// listed here.
        /// </summary>
        private static readonly string[] BorderStyles = { "none", "thin", "medium", "thick", "double", "hair",
            "dotted", "dashed", "mediumDashed", "dashDot", "mediumDashDot", "dashDotDot", "mediumDashDotDot", "slantDashDot" };

        /// <summary>
        /// Properties compared for sameFormatAs; both the target and the source cell are read with
        /// at least these names, and each one that is missing on either side makes the comparison
        /// fail as unreadable.
        /// </summary>
        private static readonly string[] PainterProperties = { "numberFormat", "fontName", "fontSize", "bold", "italic", "underline",
            "strikethrough", "fontColor", "fillColor", "horizontalAlignment", "verticalAlignment", "wrapText", "orientation", "indentLevel",
            "cellStyle", "borderTop", "borderBottom", "borderLeft", "borderRight" };

        /// <summary>
        /// Only used in misconfiguration and no-expectation messages, to tell the author which
        /// expected keys this validator reads.
        /// </summary>
        private const string Keys = "horizontalAlignment, verticalAlignment, orientation, indentLevel, wrapText, shrinkToFit, " +
            "merged, mergeArea, fontName, fontSize, bold, italic, underline, strikethrough, fontColor, fillColor, cellStyle, borders, " +
            "sameFormatAs, formatsCleared, valuesKept";

        public override ValidatorType Type => ValidatorType.CELL_FORMAT_MATCHES;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            // A range reference takes priority over a single cell reference; range can be null
            // here when the address does not parse, and Parse copes with that before the null
            // check further down reports it.
            string worksheet = rule.Target?.Worksheet;
            string address = rule.Target?.RangeReference ?? rule.Target?.CellReference;
            A1Range range = A1Range.Parse(address);

            var expectations = new List<Expectation>();
            // Parse returns the first configuration error as text or null, and fills expectations
            // in key order, with duplicates per property already collapsed.
            string problem = Parse(rule.Expected, range, expectations);
            if (problem != null) return Misconfigured(rule, problem, "Expected valid cell format keys: " + Keys + ".");

            // sameFormatAs is handled here rather than in Parse because it produces no
            // Expectation; it becomes one aggregated check against another cell.
            string sameFormatAs = ValueToString(GetAdditionalRaw(rule.Expected, "sameFormatAs"));
            A1Range sameFormatRange = null;
            if (!string.IsNullOrWhiteSpace(sameFormatAs))
            {
                sameFormatRange = A1Range.Parse(sameFormatAs);
                // The source must be a single cell; a sheet-qualified address is only accepted
                // when its sheet equals the target worksheet, ignoring case, because the source is
                // read from the target worksheet.
                if (sameFormatRange == null || !sameFormatRange.IsSingleCell ||
                    (sameFormatRange.Sheet != null && !string.Equals(sameFormatRange.Sheet, worksheet, StringComparison.OrdinalIgnoreCase)))
                    return Misconfigured(rule, "expected.sameFormatAs '" + sameFormatAs + "' must be one cell on the target sheet.",
                        "Expected sameFormatAs: a cell such as \"A1\".");
            }
            // Nothing checkable: neither a format key nor sameFormatAs was given.
            if (expectations.Count == 0 && sameFormatRange == null)
                return NoCheckableExpectation(rule, Keys);

            // Target problems are reported only after the expected keys validated, so an author
            // sees errors in expected first; whole-row or whole-column ranges are rejected.
            if (string.IsNullOrWhiteSpace(worksheet) || range == null || range.IsWholeColumns || range.IsWholeRows)
                return Misconfigured(rule, "the target needs a worksheet and a cell or range such as \"A1:F1\" (got '" + address + "').",
                    "Expected a target range.");

            var valuesKept = GetAdditionalRaw(rule.Expected, "valuesKept");
            object[,] expectedValues = null;
            // Shape of the target, used for valuesKept; for example A1:F1 gives 1 row and 6
            // columns.
            int expectedRows = range.Row2 - range.Row1 + 1, expectedCols = range.Column2 - range.Column1 + 1;
            if (valuesKept != null)
            {
                // ExpectedGrid must yield exactly expectedRows by expectedCols values; a null grid
                // means it could not, with the reason in why.
                expectedValues = RangeValuesMatchesValidator.ExpectedGrid(valuesKept, expectedRows, expectedCols, out string why);
                if (expectedValues == null)
                    return Misconfigured(rule, "expected.valuesKept: " + why,
                        string.Format("Expected {0} row(s) of {1} value(s) for {2}.", expectedRows, expectedCols, range.Address));
            }

            var parts = expectations.Select(x => x.Label).ToList();
            if (sameFormatRange != null) parts.Add("the formats of " + sameFormatRange.Address);
            // expectedText joins every expectation label plus the sameFormatAs note, for example
            // "Expected A1:F1 on 'Sheet1': bold on; fontColor #FF0000.".
            string expectedText = "Expected " + range.Address + " on '" + worksheet + "': " + string.Join("; ", parts) + ".";

            // Builds the property list for the single bridge call, compared without regard to
            // case.
            var properties = new HashSet<string>(expectations.Select(x => x.Property), StringComparer.OrdinalIgnoreCase);
            // A want of the form "=name" compares with another property of the same cell, so that
            // property must be requested too; for example "=normalStyleFontName" adds
            // normalStyleFontName.
            properties.UnionWith(expectations.Where(x => x.Want.StartsWith("=", StringComparison.Ordinal)).Select(x => x.Want.Substring(1)));
            if (sameFormatRange != null) properties.UnionWith(PainterProperties);

            CellFormatInfo actual;
            CellFormatInfo source = null;
            try
            {
                actual = excel.GetCellFormat(worksheet, range.Address, properties.ToList());
                // The source cell is read with only PainterProperties, since that is all the
                // sameFormatAs comparison looks at.
                if (sameFormatRange != null) source = excel.GetCellFormat(worksheet, sameFormatRange.Address, PainterProperties);
            }
            catch (Exception e)
            {
                return CouldNotRead(rule, "the formats of " + range.Address + " on '" + worksheet + "' (" + e.Message + ")", expectedText);
            }
            // A null result or a whole-result Error means nothing was read; per-property read
            // failures are handled below through actual.Errors.
            if (actual == null || actual.Error != null)
                return CouldNotRead(rule, "the formats of " + range.Address + " on '" + worksheet + "'" +
                    (actual?.Error != null ? " (" + actual.Error + ")" : string.Empty), expectedText);
            if (sameFormatRange != null && (source == null || source.Error != null))
                return CouldNotRead(rule, "the formats of " + sameFormatRange.Address + " on '" + worksheet + "'" +
                    (source?.Error != null ? " (" + source.Error + ")" : string.Empty), expectedText);
            // The values check runs before any format check, and one changed cell fails the whole
            // rule regardless of how many formats match.
            if (expectedValues != null)
            {
                object[,] actualValues;
                try { actualValues = excel.GetRangeValues(worksheet, range.Address); }
                catch (Exception e) { return CouldNotRead(rule, "the values of " + range.Address + " on '" + worksheet + "' (" + e.Message + ")", expectedText); }
                // A grid of a different shape than the target is treated as a read failure, not as
                // changed values.
                if (actualValues == null || actualValues.GetLength(0) != expectedRows || actualValues.GetLength(1) != expectedCols)
                    return CouldNotRead(rule, "the values of " + range.Address + " on '" + worksheet + "'", expectedText);
                var changed = new List<string>();
                for (int r = 0; r < expectedRows; r++)
                    for (int c = 0; c < expectedCols; c++)
                        if (!RangeValuesMatchesValidator.Same(actualValues[r, c], expectedValues[r, c], 0.001, false))
                            changed.Add(A1Range.CellName(range.Row1 + r, range.Column1 + c));
                if (changed.Count > 0)
                    return Fail(rule, string.Format("{0} on '{1}': the values changed in {2} cell(s) ", range.Address, worksheet, changed.Count) +
                        "(" + string.Join(", ", changed.Take(5)) + (changed.Count > 5 ? ", ..." : string.Empty) + "); the task keeps the values (Clear All or Delete removes them).", expectedText);
            }

            var tally = new CheckTally();
            var cleared = new List<string>();
            bool hasCleared = false;
            foreach (Expectation expectation in expectations)
            {
                bool ok;
                string line;
                string want = expectation.Want;
                // Resolves "=name" indirection: want becomes the cell's own value of that
                // property, so for example fontName passes when it equals normalStyleFontName; if
                // that value was not returned, the check fails.
                if (want.StartsWith("=", StringComparison.Ordinal) && !actual.Values.TryGetValue(want.Substring(1), out want))
                {
                    ok = false;
                    line = expectation.Want.Substring(1) + " could not be read, so " + expectation.Property + " cannot be compared with it.";
                }
                else if (!actual.Values.TryGetValue(expectation.Property, out string got))
                {
                    // The bridge may report why a property could not be read; the reason is
                    // appended when present.
                    actual.Errors.TryGetValue(expectation.Property, out string why);
                    ok = false;
                    line = expectation.Property + " could not be read" + (why != null ? " (" + why + ")" : string.Empty) + "; expected " + want + ".";
                }
                else
                {
                    ok = Equal(expectation.Property, got, want);
                    line = expectation.Property + " " + Show(got) + " (expected " + want + ").";
                }
                // Expectations from formatsCleared are not tallied one by one; only their failure
                // lines are collected for the single combined check below.
                if (expectation.PartOfCleared)
                {
                    hasCleared = true;
                    if (!ok) cleared.Add(line.TrimEnd('.'));
                }
                else tally.Add(ok, line);
            }
            // All cleared defaults together count as one check, passing only when none failed; at
            // most six failures are listed.
            if (hasCleared)
                tally.Add(cleared.Count == 0, cleared.Count == 0 ? "every format is cleared." :
                    "formats not cleared: " + string.Join("; ", cleared.Take(6)) + (cleared.Count > 6 ? "; ..." : string.Empty) + ".");
            if (sameFormatRange != null)
            {
                var mismatched = new List<string>();
                var unreadable = new List<string>();
                foreach (string property in PainterProperties)
                {
                    // A property missing from either cell makes it unreadable; a source value of
                    // "mixed" means the source has no single value, so it counts as a mismatch.
                    if (!source.Values.TryGetValue(property, out string expected) || !actual.Values.TryGetValue(property, out string got))
                        unreadable.Add(property);
                    else if (expected == "mixed" || !Equal(property, got, expected))
                        mismatched.Add(property + " " + Show(got) + " vs " + Show(expected));
                }
                bool ok = mismatched.Count == 0 && unreadable.Count == 0;
                // One check in total: unreadable properties take precedence in the message over
                // mismatches, and at most six mismatches are listed.
                tally.Add(ok, ok ? "the formats match " + sameFormatRange.Address + "." :
                    unreadable.Count > 0 ? "could not compare " + string.Join(", ", unreadable) + " with " + sameFormatRange.Address + "." :
                    "differs from " + sameFormatRange.Address + ": " + string.Join("; ", mismatched.Take(6)) + ".");
            }

            return Score(rule, tally.Passed, tally.Total, range.Address + " on '" + worksheet + "': " + tally.Evidence, expectedText);
        }

        // --- expected -> checks -------------------------------------------------------------

        private static string Parse(ValidatorExpected e, A1Range range, List<Expectation> list)
        {
            string text;
            object raw;

            // Text yields null for absent or blank keys, so an empty string in expected is treated
            // as if the key were not given.
            if ((text = Text(e, "horizontalAlignment")) != null)
            {
                string value = Canonical(text, "general", "left", "center", "right", "fill", "justify", "centerAcrossSelection", "distributed");
                if (value == null) return "unknown expected.horizontalAlignment '" + text + "'.";
                Add(list, "horizontalAlignment", value, "horizontal alignment " + value);
            }
            if ((text = Text(e, "verticalAlignment")) != null)
            {
                // "middle" is accepted as another name for center before the usual canonical
                // match.
                string value = ExpectationText.Key(text) == "middle" ? "center" : Canonical(text, "top", "center", "bottom", "justify", "distributed");
                if (value == null) return "unknown expected.verticalAlignment '" + text + "'.";
                Add(list, "verticalAlignment", value, "vertical alignment " + value);
            }
            if ((text = Text(e, "orientation")) != null)
            {
                string value = null;
                // Named orientations map to degrees, for example rotateTextUp to "90" and
                // angleClockwise to "-45"; stacked vertical text keeps the word "vertical".
                switch (ExpectationText.Key(text))
                {
                    case "horizontal": value = "0"; break;
                    case "vertical": case "verticaltext": value = "vertical"; break;
                    case "rotatetextup": value = "90"; break;
                    case "rotatetextdown": value = "-90"; break;
                    case "angleclockwise": value = "-45"; break;
                    case "anglecounterclockwise": value = "45"; break;
                    default:
                        // Any other value must be a whole number of degrees from -90 to 90, stored
                        // in invariant form so that "+45" becomes "45".
                        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int degrees) || degrees < -90 || degrees > 90)
                            return "expected.orientation must be degrees from -90 to 90 or a name such as rotateTextUp, got '" + text + "'.";
                        value = degrees.ToString(CultureInfo.InvariantCulture);
                        break;
                }
                Add(list, "orientation", value, "orientation " + value);
            }
            if (HasAdditional(e, "indentLevel"))
            {
                int? levels = GetAdditionalNullableInt(e, "indentLevel");
                // Indent must be a whole number from 0 to 250; a missing or non-numeric value
                // gives the same error.
                if (!levels.HasValue || levels.Value < 0 || levels.Value > 250)
                    return "expected.indentLevel must be a whole number from 0 to 250.";
                Add(list, "indentLevel", levels.Value.ToString(CultureInfo.InvariantCulture), "indent " + levels.Value);
            }
            // Boolean keys mapped to bridge property names; only merged differs, being read as
            // mergeCells.
            foreach (var flag in new[] { new { key = "wrapText", prop = "wrapText" }, new { key = "shrinkToFit", prop = "shrinkToFit" },
                new { key = "merged", prop = "mergeCells" }, new { key = "bold", prop = "bold" }, new { key = "italic", prop = "italic" },
                new { key = "strikethrough", prop = "strikethrough" } })
            {
                if (!HasAdditional(e, flag.key)) continue;
                bool? value = GetAdditionalNullableBool(e, flag.key);
                if (!value.HasValue) return "expected." + flag.key + " must be true or false.";
                Add(list, flag.prop, value.Value ? "true" : "false", flag.key + " " + (value.Value ? "on" : "off"));
            }
            if ((text = Text(e, "mergeArea")) != null)
            {
                A1Range area = A1Range.Parse(text);
                if (area == null || area.IsWholeColumns || area.IsWholeRows)
                    return "expected.mergeArea '" + text + "' is not a cell range.";
                // The merged area is stored as the parsed range's normalised address so the
                // comparison does not depend on how the author wrote it.
                Add(list, "mergeArea", area.Address, "merged area " + area.Address);
            }
            if ((text = Text(e, "fontName")) != null) Add(list, "fontName", text, "font " + text);
            if (HasAdditional(e, "fontSize"))
            {
                // Font size must parse as a number above zero; it is stored through
                // ExpectationText.Number, and Equal compares it numerically within 0.01.
                if (!TryGetAdditionalDouble(e, "fontSize", out double size) || size <= 0) return "expected.fontSize must be a number of points.";
                Add(list, "fontSize", ExpectationText.Number(size), "font size " + ExpectationText.Number(size));
            }
            raw = GetAdditionalRaw(e, "underline");
            if (raw != null)
            {
                bool? flag = ToNullableBool(raw);
                // A boolean underline is accepted as shorthand: true means single and false means
                // none; otherwise one of the listed underline names is required.
                string value = flag.HasValue ? (flag.Value ? "single" : "none") : Canonical(ValueToString(raw), "none", "single", "double", "singleAccounting", "doubleAccounting");
                if (value == null) return "unknown expected.underline '" + ValueToString(raw) + "'.";
                Add(list, "underline", value, "underline " + value);
            }
            foreach (var color in new[] { new { key = "fontColor", prop = "fontColor", typed = e?.FontColor }, new { key = "fillColor", prop = "fillColor", typed = e?.FillColor } })
            {
                // The typed FontColor and FillColor fields of ValidatorExpected take precedence
                // over the same keys in the additional values.
                text = !string.IsNullOrWhiteSpace(color.typed) ? color.typed.Trim() : Text(e, color.key);
                if (text == null) continue;
                // Only fillColor accepts "none"; every other value must normalise through Hex, for
                // example "f00" becomes "#FF0000".
                string hex = color.key == "fillColor" && ExpectationText.Key(text) == "none" ? "none" : Hex(text);
                if (hex == null) return "expected." + color.key + " must be a color such as \"#FF0000\"" + (color.key == "fillColor" ? " or \"none\"" : string.Empty) + ", got '" + text + "'.";
                Add(list, color.prop, hex, color.key + " " + hex);
            }
            if ((text = Text(e, "cellStyle")) != null) Add(list, "cellStyle", text, "cell style " + text);

            raw = GetAdditionalRaw(e, "borders");
            if (raw != null)
            {
                if (!(raw is JObject borders) || !borders.Properties().Any())
                    return "expected.borders must be an object such as {\"bottom\": \"double\"}.";
                // These flags decide whether inside edges exist; a null range counts as one row
                // and one column.
                bool multipleRows = range != null && range.Row2 > range.Row1;
                bool multipleColumns = range != null && range.Column2 > range.Column1;
                foreach (JProperty property in borders.Properties())
                {
                    string style = Canonical(ValueToString(property.Value), BorderStyles);
                    if (style == null) return "unknown border style '" + ValueToString(property.Value) + "' for '" + property.Name + "' (use " + string.Join(", ", BorderStyles) + ").";
                    var edges = new List<string>();
                    switch (ExpectationText.Key(property.Name))
                    {
                        case "top": edges.Add("borderTop"); break;
                        case "bottom": edges.Add("borderBottom"); break;
                        case "left": edges.Add("borderLeft"); break;
                        case "right": edges.Add("borderRight"); break;
                        case "insidehorizontal": edges.Add("borderInsideHorizontal"); break;
                        case "insidevertical": edges.Add("borderInsideVertical"); break;
                        // Outline sets the four outer edges; all also sets the inside edges, but
                        // only those the range has, so for A1:C1 it adds borderInsideVertical but
                        // not borderInsideHorizontal.
                        case "outline": case "outside": edges.AddRange(new[] { "borderTop", "borderBottom", "borderLeft", "borderRight" }); break;
                        case "all":
                            edges.AddRange(new[] { "borderTop", "borderBottom", "borderLeft", "borderRight" });
                            if (multipleRows) edges.Add("borderInsideHorizontal");
                            if (multipleColumns) edges.Add("borderInsideVertical");
                            break;
                        default:
                            return "unknown border edge '" + property.Name + "' (use top, bottom, left, right, insideHorizontal, insideVertical, outline or all).";
                    }
                    // Naming an inside edge explicitly on a range without it is an error, whereas
                    // all simply leaves that edge out.
                    if ((edges.Contains("borderInsideHorizontal") && !multipleRows && ExpectationText.Key(property.Name) == "insidehorizontal") ||
                        (edges.Contains("borderInsideVertical") && !multipleColumns && ExpectationText.Key(property.Name) == "insidevertical"))
                        return "border '" + property.Name + "' needs a range with more than one " + (property.Name.IndexOf("orizontal", StringComparison.Ordinal) >= 0 ? "row" : "column") + ".";
                    // For several border keys that set the same edge, the last one processed
                    // decides its style.
                    foreach (string edge in edges) { list.RemoveAll(x => x.Property == edge); Add(list, edge, style, edge + " " + style); }
                }
            }

            if (HasAdditional(e, "formatsCleared"))
            {
                // formatsCleared only accepts true; false is rejected because the other keys
                // already describe formats that remain.
                if (GetAdditionalNullableBool(e, "formatsCleared") != true) return "expected.formatsCleared must be true (check the remaining formats with the other keys).";
                var cleared = new List<Expectation>();
                AddCleared(cleared, range);
                foreach (Expectation expectation in cleared)
                {
                    expectation.PartOfCleared = true;
                    // Each cleared default replaces any explicit expectation for the same
                    // property, ignoring case, so for example bold true is overridden by not bold;
                    // keys the defaults do not cover, such as shrinkToFit, stay as normal checks.
                    list.RemoveAll(x => string.Equals(x.Property, expectation.Property, StringComparison.OrdinalIgnoreCase));
                    list.Add(expectation);
                }
            }
            return null;
        }

        /// <summary>
        /// The default formats a cell has after "Clear All".
        /// </summary>
        private static void AddCleared(List<Expectation> list, A1Range range)
        {
            Add(list, "cellStyle", "Normal", "cell style Normal");
            Add(list, "numberFormat", "General", "number format General");
            Add(list, "fillColor", "none", "no fill");
            Add(list, "bold", "false", "not bold");
            Add(list, "italic", "false", "not italic");
            Add(list, "underline", "none", "no underline");
            Add(list, "strikethrough", "false", "no strikethrough");
            Add(list, "horizontalAlignment", "general", "general alignment");
            Add(list, "verticalAlignment", "bottom", "bottom alignment");
            Add(list, "wrapText", "false", "no wrap");
            Add(list, "orientation", "0", "no rotation");
            Add(list, "indentLevel", "0", "no indent");
            Add(list, "mergeCells", "false", "not merged");
            foreach (string edge in new[] { "borderTop", "borderBottom", "borderLeft", "borderRight" }) Add(list, edge, "none", edge + " none");
            if (range != null && range.Row2 > range.Row1) Add(list, "borderInsideHorizontal", "none", "no inside borders");
            if (range != null && range.Column2 > range.Column1) Add(list, "borderInsideVertical", "none", "no inside borders");
            Add(list, "fontName", "=normalStyleFontName", "the Normal font");
            Add(list, "fontSize", "=normalStyleFontSize", "the Normal font size");
            Add(list, "fontColor", "=normalStyleFontColor", "the Normal font color");
        }

        /// <summary>
        /// Keeps at most one expectation per property, ignoring case; a later call replaces an
        /// earlier one and moves it to the end of the list.
        /// </summary>
        private static void Add(List<Expectation> list, string property, string want, string label)
        {
            list.RemoveAll(x => string.Equals(x.Property, property, StringComparison.OrdinalIgnoreCase));
            list.Add(new Expectation { Property = property, Want = want, Label = label });
        }

        /// <summary>
        /// Property is the bridge property name; Want is a canonical value or "=otherProperty";
        /// Label goes into the expected text; PartOfCleared routes the result into the combined
        /// cleared check.
        /// </summary>
        private sealed class Expectation
        {
            public string Property, Want, Label;
            public bool PartOfCleared;
        }

        // --- value matching -----------------------------------------------------------------

        private static bool Equal(string property, string actual, string want)
        {
            // A missing value or "mixed" (the range holds differing values) never matches,
            // whatever is expected.
            if (actual == null || actual == "mixed") return false;
            switch (property)
            {
                case "fontSize": case "indentLevel":
                    // Numeric properties compare within 0.01, so "11.0" matches "11"; text that
                    // does not parse as a number fails.
                    if (double.TryParse(actual, NumberStyles.Float, CultureInfo.InvariantCulture, out double a) &&
                        double.TryParse(want, NumberStyles.Float, CultureInfo.InvariantCulture, out double b)) return Math.Abs(a - b) < 0.01;
                    return false;
                case "orientation": return string.Equals(actual.Trim(), want.Trim(), StringComparison.OrdinalIgnoreCase);
                case "numberFormat": return string.Equals(actual, want, StringComparison.OrdinalIgnoreCase);
                // Every other property uses ExpectationText.Same; orientation and number formats
                // compare exactly apart from case, orientation also ignoring surrounding spaces.
                default: return ExpectationText.Same(actual, want);
            }
        }

        private static string Canonical(string value, params string[] allowed)
        {
            string key = ExpectationText.Key(value);
            // Returns the allowed spelling whose ExpectationText key equals the value's key, or
            // null when none does.
            return allowed.FirstOrDefault(a => ExpectationText.Key(a) == key);
        }

        internal static string Hex(string color)
        {
            if (string.IsNullOrWhiteSpace(color)) return null;
            string text = color.Trim().TrimStart('#');
            // Three-digit shorthand doubles each digit, for example "#1a2" becomes "11aa22".
            if (text.Length == 3) text = string.Concat(text.Select(ch => new string(ch, 2)));
            // Only six hex digits are accepted, and the result is upper-cased with a leading '#',
            // so "#ff0000" and "FF0000" both give "#FF0000".
            return text.Length == 6 && int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _)
                ? "#" + text.ToUpperInvariant() : null;
        }

        private static string Text(ValidatorExpected e, string key)
        {
            object raw = GetAdditionalRaw(e, key);
            if (raw == null) return null;
            string text = ValueToString(raw);
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }

        /// <summary>
        /// Formats an actual value for evidence text, spelling out "mixed" and showing null as
        /// unreadable.
        /// </summary>
        private static string Show(string value) => value == "mixed" ? "differs across the range (mixed)" : value ?? "(unreadable)";
    }
}
