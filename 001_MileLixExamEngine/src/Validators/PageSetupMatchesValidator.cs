/*
 * Checks a worksheet's page setup against a rule's expected keys. Parse turns the expected keys
 * into a Spec: for each key that is present, it adds one human-readable phrase and one check
 * closure that captures the parsed value. CheckRule, DescribeExpected and Evaluate each call Parse
 * again and build a fresh Spec, so the three share no state. CheckRule rejects bad input.
 * DescribeExpected joins the phrases. Evaluate runs every closure against the PageSetupInfo from
 * the layout, and each closure records one pass or fail with a message into the CheckTally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.ExamEngine.Ooxml;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Verifies a worksheet's page setup (orientation, paper size, scaling, margins, print area and
    /// print titles, ...) against what the task said to apply.
    ///
    /// <para>
    /// Every expected key is optional and independent: state only the pieces the task pins down.
    /// </para>
    /// </summary>
    public class PageSetupMatchesValidator : WorksheetLayoutValidatorBase
    {
        public override ValidatorType Type { get { return ValidatorType.PageSetupMatches; } }

        protected override string AcceptedKeys
        {
            get { return Keys; }
        }

        /// <summary>
        /// Listed in the misconfiguration message and returned through AcceptedKeys. Parse reads
        /// keys by name on its own, so adding a key means updating both this string and Parse.
        /// </summary>
        private const string Keys =
            "orientation, paperSize, scaling, scale, fitToPagesWide, fitToPagesTall, margins, marginTop, " +
            "marginBottom, marginLeft, marginRight, marginHeader, marginFooter, centerHorizontally, " +
            "centerVertically, printGridlines, printHeadings, blackAndWhite, draftQuality, printArea, " +
            "hasPrintArea, printTitleRows, printTitleColumns, hasPrintTitles, pageOrder, firstPageNumber, " +
            "printComments, printErrors";

        /// <summary>
        /// Paper size names Excel recognises for <c>&lt;pageSetup paperSize="..."/&gt;</c>. The
        /// standard ST_PaperSize codes; <c>expected.paperSize</c> may name one or give its code.
        /// </summary>
        private static readonly Dictionary<string, int> PaperSizes =
            new Dictionary<string, int>(StringComparer.Ordinal)
            {
                { "letter", 1 }, { "lettersmall", 2 }, { "tabloid", 3 }, { "ledger", 4 }, { "legal", 5 },
                { "statement", 6 }, { "executive", 7 }, { "a3", 8 }, { "a4", 9 }, { "a4small", 10 },
                { "a5", 11 }, { "b4", 12 }, { "b4jis", 12 }, { "b5", 13 }, { "b5jis", 13 }, { "folio", 14 },
                { "quarto", 15 }, { "10x14", 16 }, { "11x17", 17 }, { "note", 18 }, { "envelope9", 19 },
                { "envelope10", 20 }, { "envelope11", 21 }, { "envelope12", 22 }, { "envelope14", 23 },
                { "envelopedl", 27 }, { "envelopec5", 28 }, { "envelopec3", 29 }, { "envelopec4", 30 },
                { "envelopec6", 31 }, { "envelopeb4", 33 }, { "envelopeb5", 34 }, { "envelopeb6", 35 },
                { "envelopemonarch", 37 }
            };

        /// <summary>
        /// The order matches the Margin switch. The names must keep the "margin" prefix, because
        /// Label strips exactly that many characters.
        /// </summary>
        private static readonly string[] MarginKeys = { "marginTop", "marginBottom", "marginLeft", "marginRight", "marginHeader", "marginFooter" };

        /// <summary>
        /// Parse runs first. Any problem it reports wins, even if some checks were built before it.
        /// A rule that parses cleanly but sets none of the keys is rejected separately. Null means
        /// no early result.
        /// </summary>
        protected override TaskResult CheckRule(ValidatorRule rule)
        {
            Spec spec;
            // On an early return, spec still holds the checks built before the bad key. Those
            // checks are not used here, because the problem is reported instead.
            var problem = Parse(rule.Expected, out spec);
            if (problem != null)
                return Misconfigured(
                    rule,
                    problem,
                    "Expected valid page setup keys: " + Keys + ".");

            if (spec.Checks.Count == 0)
                return NoCheckableExpectation(rule, Keys);

            return null;
        }

        /// <summary>
        /// The parse problem is ignored here. The phrases gathered before any early return still
        /// describe the rule. Example: orientation "Landscape" plus paperSize "A4" reads "Expected
        /// page setup of 'Sheet1': landscape; paper A4."
        /// </summary>
        protected override string DescribeExpected(ValidatorRule rule)
        {
            Spec spec;
            Parse(rule.Expected, out spec);
            return "Expected page setup of '" + (rule.Target != null ? rule.Target.Worksheet : null) + "': "
                + string.Join("; ", spec.Described) + ".";
        }

        /// <summary>
        /// One tally entry is added per closure, in the order Parse added them. A rule with both
        /// scaling and fitToPagesWide therefore records two results about the same fit settings.
        /// </summary>
        protected override void Evaluate(ValidatorRule rule, WorksheetLayoutInfo layout, CheckTally check)
        {
            Spec spec;
            Parse(rule.Expected, out spec);

            foreach (var addCheck in spec.Checks)
                addCheck(layout.PageSetup, check);
        }

        // ------------------------------------------------------------------ expected -------------

        private sealed class Spec
        {
            /// <summary>
            /// Parallel to Checks only in spirit: the print-title and flag helpers add exactly one
            /// phrase per check, but the two lists are never indexed together.
            /// </summary>
            public readonly List<string> Described = new List<string>();
            /// <summary>
            /// Each closure reads the page setup and adds exactly one result to the tally.
            /// </summary>
            public readonly List<Action<PageSetupInfo, CheckTally>> Checks =
                new List<Action<PageSetupInfo, CheckTally>>();
        }

        private static string Parse(ValidatorExpected e, out Spec spec)
        {
            spec = new Spec();
            // The Try*Key helpers take this by reference and may fill it in. Parsing then
            // continues, and the value is returned at the end. A switch-style key with an unknown
            // value instead returns at once, which drops any problem recorded so far.
            string problem = null;

            // Orientation.
            var orientation = Text(e, "orientation");
            if (orientation != null)
            {
                // Comparisons use the normalized form, so the check matches p.Orientation only if
                // that property carries the same lower-case word.
                var want = ExpectationText.Key(orientation);
                if (want != "portrait" && want != "landscape")
                    return "expected.orientation must be \"portrait\" or \"landscape\", got '" + orientation + "'.";

                spec.Described.Add(want);
                spec.Checks.Add((p, t) => t.Add(
                    p.Orientation == want,
                    "orientation " + p.Orientation + " (expected " + want + ")."));
            }

            // Paper size, by name or by its Excel code.
            var paperSize = Text(e, "paperSize");
            if (paperSize != null)
            {
                int code;
                // An integer is taken as a code first, even one missing from the table: "9" gives
                // 9, and "99" is accepted and later shown as "code 99". Only non-numeric text is
                // looked up by name after normalization.
                if (!int.TryParse(paperSize, NumberStyles.Integer, CultureInfo.InvariantCulture, out code)
                    && !PaperSizes.TryGetValue(ExpectationText.Key(paperSize), out code))
                    return "unknown expected.paperSize '" + paperSize
                         + "' (use a name such as Letter, Legal, A4 or Excel's paper code).";

                // The description keeps the text as written. The failure message, by contrast,
                // uses PaperName for both sides.
                spec.Described.Add("paper " + paperSize);
                spec.Checks.Add((p, t) => t.Add(
                    p.PaperSize == code,
                    "paper size " + PaperName(p.PaperSize) + " (expected " + PaperName(code) + ")."));
            }

            // Scaling: "noScaling", "fitSheetOnOnePage", "fitAllColumnsOnOnePage" or "fitAllRowsOnOnePage".
            var scaling = Text(e, "scaling");
            if (scaling != null)
            {
                Func<PageSetupInfo, bool> test;
                // The case labels are lower-case joined words. Input matches only when
                // ExpectationText.Key maps it to one of them.
                switch (ExpectationText.Key(scaling))
                {
                    case "noscaling":
                        // "No scaling" means fit-to-page is off and the fixed scale is exactly
                        // 100.
                        test = p => !p.FitToPage && p.Scale == 100;
                        break;
                    case "fitsheetononepage":
                        test = p => p.FitToPage && p.FitToWidth == 1 && p.FitToHeight == 1;
                        break;
                    case "fitallcolumnsononepage":
                        // A fit dimension of 0 means automatic, so this is one page wide by any
                        // number of pages tall.
                        test = p => p.FitToPage && p.FitToWidth == 1 && p.FitToHeight == 0;
                        break;
                    case "fitallrowsononepage":
                        test = p => p.FitToPage && p.FitToWidth == 0 && p.FitToHeight == 1;
                        break;
                    default:
                        return "unknown expected.scaling '" + scaling
                             + "' (use noScaling, fitSheetOnOnePage, fitAllColumnsOnOnePage or fitAllRowsOnOnePage).";
                }
                spec.Described.Add("scaling " + scaling);
                spec.Checks.Add((p, t) => t.Add(test(p), "scaling: " + DescribeScaling(p) + " (expected " + scaling + ")."));
            }

            // "Adjust to n% normal size": fixed scale, no fit-to-pages.
            int scale;
            // Accepted only from 10 to 400. The check also requires fit-to-page to be off, because
            // a fixed percentage applies only then.
            if (TryIntKey(e, "scale", 10, 400, out scale, ref problem))
            {
                spec.Described.Add(string.Format("adjust to {0}%", scale));
                spec.Checks.Add((p, t) => t.Add(
                    !p.FitToPage && p.Scale == scale,
                    string.Format("scaling: {0} (expected adjust to {1}%).", DescribeScaling(p), scale)));
            }

            int wide, tall;
            // Zero is allowed and means automatic (see Pages). Each of wide and tall is checked on
            // its own, so giving only one leaves the other unconstrained.
            if (TryIntKey(e, "fitToPagesWide", 0, 32767, out wide, ref problem))
            {
                spec.Described.Add("fit to " + Pages(wide) + " wide");
                spec.Checks.Add((p, t) => t.Add(
                    p.FitToPage && p.FitToWidth == wide,
                    "scaling: " + DescribeScaling(p) + " (expected fit to " + Pages(wide) + " wide)."));
            }

            if (TryIntKey(e, "fitToPagesTall", 0, 32767, out tall, ref problem))
            {
                spec.Described.Add("fit to " + Pages(tall) + " tall");
                spec.Checks.Add((p, t) => t.Add(
                    p.FitToPage && p.FitToHeight == tall,
                    "scaling: " + DescribeScaling(p) + " (expected fit to " + Pages(tall) + " tall)."));
            }

            // Margins are stored in inches and compared with a small tolerance rather than to the
            // last decimal place the XML happens to carry.
            double tolerance = 0.01;
            double given;
            // Read before the margin checks are built. Every margin closure captures this
            // variable, so one tolerance applies to all of them. A negative value is ignored and
            // the default of 0.01 inch stays.
            if (TryNumberKey(e, "marginTolerance", out given, ref problem) && given >= 0)
                tolerance = given;

            // "margins" names the three presets.
            var preset = Text(e, "margins");
            if (preset != null)
            {
                // Six values in the order top, bottom, left, right, header, footer. This matches
                // the actual array built inside the closure and the slots DescribeMargins prints.
                double[] m;
                switch (ExpectationText.Key(preset))
                {
                    case "normal":
                        m = new[] { 0.75, 0.75, 0.7, 0.7, 0.3, 0.3 };
                        break;
                    case "wide":
                        m = new[] { 1.0, 1.0, 1.0, 1.0, 0.5, 0.5 };
                        break;
                    case "narrow":
                        m = new[] { 0.75, 0.75, 0.25, 0.25, 0.3, 0.3 };
                        break;
                    default:
                        return "unknown expected.margins '" + preset + "' (use normal, wide or narrow).";
                }

                spec.Described.Add(preset + " margins");
                spec.Checks.Add((p, t) =>
                {
                    var actual = new[] { p.MarginTop, p.MarginBottom, p.MarginLeft, p.MarginRight, p.MarginHeader, p.MarginFooter };
                    var ok = true;
                    // All six sides must fall within tolerance. Example with "narrow": a left
                    // margin of 0.255 differs by 0.005 and passes, while 0.3 differs by 0.05 and
                    // fails the whole preset.
                    for (var i = 0; i < m.Length; i++)
                        if (Math.Abs(actual[i] - m[i]) > tolerance)
                            ok = false;

                    t.Add(ok, "margins " + DescribeMargins(p) + " (expected " + preset + ": " + DescribeMargins(m) + ").");
                });
            }

            // Single-side margin keys can be combined with a preset. Each adds its own check, so
            // both must hold.
            foreach (var key in MarginKeys)
            {
                double inches;
                if (!TryNumberKey(e, key, out inches, ref problem))
                    continue;

                // Declared inside the loop, so every closure keeps its own side and its own inches
                // value.
                var margin = key;
                spec.Described.Add(Label(margin) + " margin " + ExpectationText.Number(inches) + "\"");
                spec.Checks.Add((p, t) =>
                {
                    var actual = Margin(p, margin);
                    t.Add(
                        Math.Abs(actual - inches) <= tolerance,
                        Label(margin) + " margin " + ExpectationText.Number(actual)
                        + "\" (expected " + ExpectationText.Number(inches) + "\").");
                });
            }

            // Centring on the page and printing extras.
            AddFlag(e, "centerHorizontally", "centered horizontally", p => p.CenterHorizontally, spec, ref problem);
            AddFlag(e, "centerVertically", "centered vertically", p => p.CenterVertically, spec, ref problem);
            AddFlag(e, "printGridlines", "gridlines printed", p => p.PrintGridlines, spec, ref problem);
            AddFlag(e, "printHeadings", "headings printed", p => p.PrintHeadings, spec, ref problem);
            AddFlag(e, "blackAndWhite", "black and white", p => p.BlackAndWhite, spec, ref problem);
            AddFlag(e, "draftQuality", "draft quality", p => p.Draft, spec, ref problem);

            // Print area: a specific range, or merely "a print area is defined / is not".
            var printArea = Text(e, "printArea");
            if (printArea != null)
            {
                // Canonicalizing both sides lets differently written references compare equal. A
                // null result means the text did not parse as an A1 range.
                var want = A1Range.Canonical(printArea);
                if (want == null)
                    return "expected.printArea '" + printArea + "' is not an A1 range.";

                spec.Described.Add("print area " + want);
                spec.Checks.Add((p, t) =>
                {
                    // A stored print area that does not canonicalize counts as a mismatch rather
                    // than an error.
                    var got = p.PrintArea == null ? null : A1Range.Canonical(p.PrintArea);
                    t.Add(
                        got != null && got == want,
                        "print area " + Show(p.PrintArea) + " (expected " + want + ").");
                });
            }

            bool? hasArea;
            if (TryBoolKey(e, "hasPrintArea", out hasArea, ref problem))
            {
                // This only tests whether a print area string exists, not its contents. It can be
                // combined with printArea.
                var want = hasArea.Value;
                spec.Described.Add(want ? "a print area" : "no print area");
                spec.Checks.Add((p, t) => t.Add(
                    (p.PrintArea != null) == want,
                    "print area " + Show(p.PrintArea) + " (expected " + (want ? "one" : "none") + ")."));
            }

            // Repeating title rows/columns.
            var titleRows = Text(e, "printTitleRows");
            if (titleRows != null)
            {
                var ranges = A1Range.ParseList(titleRows);
                // Every range in the list must be whole rows. A single ranged cell such as "A1:B2"
                // makes the whole key invalid.
                if (ranges == null || Array.Exists(ranges.ToArray(), r => !r.IsWholeRows))
                    return "expected.printTitleRows '" + titleRows + "' must be whole rows such as \"1:2\".";

                var want = A1Range.Canonical(titleRows);
                spec.Described.Add("rows to repeat " + want);
                // Passes only when title rows are set and canonicalize to the same text. With
                // title columns alone, this fails.
                spec.Checks.Add((p, t) => t.Add(
                    p.PrintTitleRows != null && A1Range.Canonical(p.PrintTitleRows) == want,
                    "rows to repeat at top " + Show(p.PrintTitleRows) + " (expected " + want + ")."));
            }

            var titleCols = Text(e, "printTitleColumns");
            if (titleCols != null)
            {
                var ranges = A1Range.ParseList(titleCols);
                if (ranges == null || Array.Exists(ranges.ToArray(), r => !r.IsWholeColumns))
                    return "expected.printTitleColumns '" + titleCols + "' must be whole columns such as \"A:A\".";

                var want = A1Range.Canonical(titleCols);
                spec.Described.Add("columns to repeat " + want);
                spec.Checks.Add((p, t) => t.Add(
                    p.PrintTitleColumns != null && A1Range.Canonical(p.PrintTitleColumns) == want,
                    "columns to repeat at left " + Show(p.PrintTitleColumns) + " (expected " + want + ")."));
            }

            bool? hasTitles;
            if (TryBoolKey(e, "hasPrintTitles", out hasTitles, ref problem))
            {
                var want = hasTitles.Value;
                spec.Described.Add(want ? "print titles" : "no print titles");
                spec.Checks.Add((p, t) =>
                {
                    // Either kind of title is enough to count as "has print titles".
                    var got = p.PrintTitleRows != null || p.PrintTitleColumns != null;
                    t.Add(got == want,
                        "print titles: rows " + Show(p.PrintTitleRows) + ", columns " + Show(p.PrintTitleColumns)
                        + " (expected " + (want ? "some" : "none") + ").");
                });
            }

            // Page order: down then over, or over then down.
            var order = Text(e, "pageOrder");
            if (order != null)
            {
                string want;
                switch (ExpectationText.Key(order))
                {
                    case "downthenover": want = "downThenOver"; break;
                    case "overthendown": want = "overThenDown"; break;
                    default:
                        return "expected.pageOrder must be \"downThenOver\" or \"overThenDown\", got '" + order + "'.";
                }

                spec.Described.Add("page order " + want);
                spec.Checks.Add((p, t) => t.Add(
                    p.PageOrder == want,
                    "page order " + p.PageOrder + " (expected " + want + ")."));
            }

            // First printed page number, or auto.
            var rawFirst = ValidatorBase.GetAdditionalRaw(e, "firstPageNumber");
            if (rawFirst != null)
            {
                int? want;
                var text = ValidatorBase.ValueToString(rawFirst).Trim();
                if (ExpectationText.Key(text) == "auto")
                {
                    // Null stands for automatic numbering. The check compares nullable ints, so it
                    // passes only when the stored page number is also null.
                    want = null;
                }
                else
                {
                    int number;
                    if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                        return "expected.firstPageNumber must be a number or \"auto\", got '" + text + "'.";
                    want = number;
                }

                spec.Described.Add("first page number " + (want.HasValue ? want.Value.ToString(CultureInfo.InvariantCulture) : "Auto"));
                // Lifted equality on int?: null equals null, and a number never equals null.
                spec.Checks.Add((p, t) => t.Add(
                    p.FirstPageNumber == want,
                    "first page number " + (p.FirstPageNumber.HasValue ? p.FirstPageNumber.Value.ToString(CultureInfo.InvariantCulture) : "Auto")
                    + " (expected " + (want.HasValue ? want.Value.ToString(CultureInfo.InvariantCulture) : "Auto") + ")."));
            }

            // "printComments": how comments print, and "printErrors": how error values print.
            // Compared case-insensitively.
            var comments = Text(e, "printComments");
            if (comments != null)
            {
                string want;
                switch (ExpectationText.Key(comments))
                {
                    case "none": want = "none"; break;
                    // Two spellings map to one stored value. The stored value is compared ignoring
                    // case, so "ATEND" in the sheet data would also pass.
                    case "atend":
                    case "atendofsheet": want = "atEnd"; break;
                    case "asdisplayed":
                    case "asdisplayedonsheet": want = "asDisplayed"; break;
                    default:
                        return "expected.printComments must be \"none\", \"atEnd\" or \"asDisplayed\", got '" + comments + "'.";
                }

                spec.Described.Add("comments " + want);
                spec.Checks.Add((p, t) => t.Add(
                    string.Equals(p.CellComments, want, StringComparison.OrdinalIgnoreCase),
                    "comments and notes printed " + p.CellComments + " (expected " + want + ")."));
            }

            var errors = Text(e, "printErrors");
            if (errors != null)
            {
                string want;
                switch (ExpectationText.Key(errors))
                {
                    case "displayed": want = "displayed"; break;
                    case "blank": want = "blank"; break;
                    case "dash":
                    case "dashes": want = "dash"; break;
                    // The value "NA" keeps upper case for display. The ignore-case comparison
                    // below means case has no effect on the result.
                    case "na": want = "NA"; break;
                    default:
                        return "expected.printErrors must be \"displayed\", \"blank\", \"dash\" or \"NA\", got '" + errors + "'.";
                }

                spec.Described.Add("cell errors as " + want);
                spec.Checks.Add((p, t) => t.Add(
                    string.Equals(p.Errors, want, StringComparison.OrdinalIgnoreCase),
                    "cell errors printed as " + p.Errors + " (expected " + want + ")."));
            }

            // Null when every present key parsed. Otherwise it holds whatever the Try*Key helpers
            // left in it.
            return problem;
        }

        /// <summary>
        /// Adds nothing when the key is absent or cannot be read as a boolean. In the latter case
        /// the helper may record the reason in problem.
        /// </summary>
        private static void AddFlag(ValidatorExpected e, string key, string label,
            Func<PageSetupInfo, bool> read, Spec spec, ref string problem)
        {
            bool? flag;
            if (!TryBoolKey(e, key, out flag, ref problem))
                return;

            var want = flag.Value;
            spec.Described.Add((want ? "" : "not ") + label);
            // read is called twice, once for the verdict and once for the message. It must return
            // the same value each time.
            spec.Checks.Add((p, t) => t.Add(
                read(p) == want,
                label + ": " + (read(p) ? "yes" : "no") + " (expected " + (want ? "yes" : "no") + ")."));
        }

        /// <summary>A non-empty key as text.</summary>
        private static string Text(ValidatorExpected e, string key)
        {
            // A key whose value is blank or only whitespace is treated as absent, so it adds
            // neither a phrase nor a check.
            var raw = ValidatorBase.GetAdditionalRaw(e, key);
            if (raw == null)
                return null;

            var value = ValidatorBase.ValueToString(raw);
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        // ------------------------------------------------------------------ formatting -----------

        private static double Margin(PageSetupInfo p, string key)
        {
            // Any key other than the first five falls through to the footer. Callers pass only
            // names from MarginKeys.
            switch (key)
            {
                case "marginTop": return p.MarginTop;
                case "marginBottom": return p.MarginBottom;
                case "marginLeft": return p.MarginLeft;
                case "marginRight": return p.MarginRight;
                case "marginHeader": return p.MarginHeader;
                default: return p.MarginFooter;
            }
        }

        /// <summary><c>"marginTop"</c> to <c>"top"</c>, for the lines in a report.</summary>
        private static string Label(string marginKey)
        {
            // Drops the six-character prefix and lower-cases the rest: "marginHeader" becomes
            // "header".
            return marginKey.Substring("margin".Length).ToLowerInvariant();
        }

        private static string DescribeScaling(PageSetupInfo p)
        {
            // Mirrors the two print modes. Without fit-to-page only the percentage matters, for
            // example "adjust to 75%". With fit-to-page only the two counts matter, for example
            // "fit to 1 page wide by automatic tall".
            if (!p.FitToPage)
                return p.Scale == 100 ? "no scaling (100%)" : string.Format("adjust to {0}%", p.Scale);

            return "fit to " + Pages(p.FitToWidth) + " wide by " + Pages(p.FitToHeight) + " tall";
        }

        private static string Pages(int n)
        {
            // Example: 0 gives "automatic", 1 gives "1 page", and 3 gives "3 pages".
            return n == 0 ? "automatic" : n.ToString(CultureInfo.InvariantCulture) + (n == 1 ? " page" : " pages");
        }

        private static string DescribeMargins(PageSetupInfo p)
        {
            return DescribeMargins(new[] { p.MarginTop, p.MarginBottom, p.MarginLeft, p.MarginRight, p.MarginHeader, p.MarginFooter });
        }

        /// <summary>
        /// Reads indices 0 to 5, so the array must hold at least six values in the order of
        /// MarginKeys.
        /// </summary>
        private static string DescribeMargins(double[] m)
        {
            return "top " + ExpectationText.Number(m[0]) + "\", bottom " + ExpectationText.Number(m[1])
                 + "\", left " + ExpectationText.Number(m[2]) + "\", right " + ExpectationText.Number(m[3])
                 + "\", header " + ExpectationText.Number(m[4]) + "\", footer " + ExpectationText.Number(m[5]) + "\"";
        }

        private static string PaperName(int code)
        {
            // This reverse lookup scans the dictionary. Where two names share a code (b4 and b4jis
            // are both 12), the one shown is whichever the dictionary enumerates first.
            var name = PaperSizes.Where(kv => kv.Value == code).Select(kv => kv.Key).FirstOrDefault();
            if (name == null)
                return "code " + code.ToString(CultureInfo.InvariantCulture);

            // Undo the lower-case normalisation for display.
            return name.ToUpperInvariant().Length <= 3 ? name.ToUpperInvariant() : char.ToUpperInvariant(name[0]) + name.Substring(1);
        }

        private static string Show(string s)
        {
            // Absolute markers are removed for display only: "$A$1:$D$20" shows as "A1:D20". A
            // null or empty value shows as "(none)".
            return string.IsNullOrEmpty(s) ? "(none)" : s.Replace("$", string.Empty);
        }
    }
}
