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
    /// Validates the hyperlink on a cell - its target, the sheet it jumps to, its
    /// ScreenTip and the text it displays.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <c>exists</c> (optional): <c>true</c> for a link on the cell, <c>false</c> for
    /// none.  <c>exists: false</c> cannot be combined with the link's details.  String
    /// expectations: omit the key and that aspect is not asked.
    /// </para>
    /// <para>
    /// The first link on the cell is the one checked.  The hyperlinks are read from a
    /// SAVED copy of the workbook; when no saved copy can be read the rule is reported
    /// as not readable rather than passing or failing a link nobody inspected.
    /// </para>
    /// <para>
    /// Mail links: a <c>mailto:</c> address is saved with its body and subject as
    /// <c>?</c> parameters.  When the expectation has no parameters, the address check
    /// compares NOTHING after the <c>?</c>, so expecting <c>mailto:a@b.c</c> also passes
    /// a link that adds a CC or a pre-filled body - quote the parameters when they are
    /// part of the task.
    /// </para>
    /// <para>
    /// Addresses are compared WITHOUT a trailing slash: Excel reports
    /// <c>http://example.com/</c> for a link typed as <c>http://example.com</c>.
    /// The scheme part may be omitted - <c>example.com/report</c> passes for a link
    /// saved with <c>http://</c>.  Naming <c>https://</c> fails an <c>http://</c>
    /// link - say one, or say neither.
    /// </para>
    /// </remarks>
    public class HyperlinkMatchesValidator : ValidatorBase
    {
        public override ValidatorType Type
        { get { return ValidatorType.HyperlinkMatches; } }

        /// <summary>
        /// <c>exists</c> and the four string expectations are optional - omit one and
        /// that aspect is not checked.
        /// </summary>
        private const string Keys = "exists, address, subAddress, screenTip, textToDisplay";

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            ValidatorExpected expected = rule.Expected;
            string worksheet = rule.Target != null ? rule.Target.Worksheet : null;
            string reference = rule.Target != null ? rule.Target.CellReference : null;

            // ------------------------------------------------------------------
            // 1. The expectation itself - checked BEFORE the target.
            // ------------------------------------------------------------------
            bool? exists = GetAdditionalNullableBool(expected, "exists");
            // A present key whose value is not a boolean comes back null; it is refused instead of
            // being read as "no presence expectation".
            if (HasAdditional(expected, "exists") && !exists.HasValue)
                return Misconfigured(rule, "expected.exists must be true or false.",
                                     "Expected exists true or false.");

            string addressText = Text(expected, "address");
            string subAddressText = Text(expected, "subAddress");
            string screenTipText = Text(expected, "screenTip");
            string displayText = Text(expected, "textToDisplay");

            // Text turns blank strings into null, so an empty string expectation counts as omitted
            // and does not reach the comparisons.
            bool anyExpectation = addressText != null || subAddressText != null ||
                                  screenTipText != null || displayText != null;

            // No presence expectation and no strings: nothing constrains the rule.
            if (!exists.HasValue && !anyExpectation)
                return NoCheckableExpectation(rule, Keys);

            // exists null with details behaves as exists true; only an explicit false conflicts
            // with details.
            if (exists == false && anyExpectation)
                return Misconfigured(rule, "exists: false cannot be combined with hyperlink details.",
                                     "Expected either exists: false or the hyperlink's details.");

            // Checked AFTER the shape, so a rule with no expectation at all is reported
            // as such rather than as a target problem.
            int row;
            int col;
            if (string.IsNullOrWhiteSpace(worksheet) ||
                !A1Range.TryCell(reference, out row, out col))
                return Misconfigured(rule, "the target needs a worksheet and a single cellReference.",
                                     "Expected target.worksheet and target.cellReference.");

            // ------------------------------------------------------------------
            // 2. What is expected - used in the result note on every path.
            // ------------------------------------------------------------------
            bool hasHyperlink = exists != false;

            List<string> described = new List<string>();
            if (addressText != null) described.Add("address '" + addressText + "'");
            if (subAddressText != null) described.Add("place in document '" + subAddressText + "'");
            if (screenTipText != null) described.Add("ScreenTip '" + screenTipText + "'");
            if (displayText != null) described.Add("text '" + displayText + "'");

            string expectation = (hasHyperlink
                ? "Expected a hyperlink on " + worksheet + "!" + A1Range.CellName(row, col) +
                  (described.Count > 0 ? ": " + string.Join(", ", described) : string.Empty) + "."
                : "Expected no hyperlink on " + worksheet + "!" + A1Range.CellName(row, col) + ".");

            // ------------------------------------------------------------------
            // 3. The links, from the saved copy of the workbook.
            // ------------------------------------------------------------------
            List<HyperlinkInfo> links;
            // A read failure is reported as unreadable (CouldNotRead, a Fail that says so), never
            // as a missing link.
            try { links = excel.GetHyperlinks(worksheet); }
            catch (Exception ex)
            {
                return CouldNotRead(rule, "the hyperlinks of '" + worksheet + "' (" + ex.Message + ")",
                                    expectation);
            }
            if (links == null)
                return CouldNotRead(rule, "the hyperlinks of '" + worksheet +
                                    "' (no saved copy of the workbook could be read)", expectation);

            // A link is kept when its reference range contains the cell, so a link on B2:D4 counts
            // for C3; unparsable references are dropped.
            List<HyperlinkInfo> onCell = links.Where(delegate(HyperlinkInfo link)
            {
                A1Range range = A1Range.Parse(link.Reference);
                return range != null && range.Contains(row, col);
            }).ToList();

            if (!hasHyperlink)
            {
                if (onCell.Count > 0)
                    return Fail(rule, A1Range.CellName(row, col) + " still has a hyperlink (" +
                                      Describe(onCell[0]) + ").", expectation);
                return Pass(rule, A1Range.CellName(row, col) + " has no hyperlink.");
            }

            if (onCell.Count == 0)
            {
                // At most five other link references are listed so the note stays short on sheets
                // with many links.
                string found = links.Count == 0
                    ? "the sheet has no hyperlinks"
                    : "hyperlinks are on " + string.Join(", ", links.Take(5).Select(
                          delegate(HyperlinkInfo link) { return link.Reference; }));
                return Fail(rule, A1Range.CellName(row, col) + " has no hyperlink (" + found + ").",
                            expectation);
            }

            // Only the first covering link is scored, in the order GetHyperlinks returned them.
            HyperlinkInfo hyperlink = onCell[0];

            // ------------------------------------------------------------------
            // 4. What it links to, how it reads, what its tip says.
            // ------------------------------------------------------------------
            CheckTally check = new CheckTally();
            // A free passed check for the link's presence, so a link with wrong details still
            // scores part marks, e.g. 1 of 3.
            check.Add(true, A1Range.CellName(row, col) + " has a hyperlink.");

            if (addressText != null)
                check.Add(SameAddress(hyperlink.Address, addressText),
                          "address " + ExpectationText.Show(hyperlink.Address) + " (expected '" +
                          addressText + "').");

            if (subAddressText != null)
                check.Add(SameSubAddress(hyperlink.SubAddress, subAddressText),
                          "place in document " + ExpectationText.Show(hyperlink.SubAddress) + " (expected '" +
                          subAddressText + "').");

            if (screenTipText != null)
                check.Add(ExpectationText.Same(hyperlink.ScreenTip, screenTipText),
                          "ScreenTip " + ExpectationText.Show(hyperlink.ScreenTip) + " (expected '" +
                          screenTipText + "').");

            if (displayText != null)
            {
                // The cell's own text wins over the link's display text when the reader supplied
                // it.
                string displayed = hyperlink.CellText != null ? hyperlink.CellText : hyperlink.Display;
                check.Add(ExpectationText.Same(displayed, displayText),
                          "text to display " + ExpectationText.Show(displayed) + " (expected '" +
                          displayText + "').");
            }

            return Score(rule, check.Passed, check.Total, check.Evidence, expectation);
        }

        /// <summary>
        /// True when a link to <paramref name="actual" /> is a link to
        /// <paramref name="expected" />.
        /// </summary>
        /// <remarks>
        /// <para>
        /// An expectation written without its scheme matches a link saved with one.
        /// <c>https://</c> does NOT match an <c>http://</c> expectation, so a rule that
        /// only wants the right address writes it bare.
        /// </para>
        /// <para>
        /// Excel reports <c>http://example.com/</c> for an address typed as
        /// <c>http://example.com</c>, so a trailing slash is ignored on both sides.
        /// </para>
        /// </remarks>
        internal static bool SameAddress(string actual, string expected)
        {
            // A missing address on either side never matches, even when both are blank.
            if (string.IsNullOrWhiteSpace(actual) || string.IsNullOrWhiteSpace(expected))
                return false;

            string left = actual.Trim();
            string right = expected.Trim();

            // A mail expectation with parameters must match the address WITH them;
            // one without parameters ignores the link's.
            if (right.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            {
                if (right.IndexOf('?') < 0)
                {
                    int query = left.IndexOf('?');
                    if (query >= 0)
                        left = left.Substring(0, query);
                }
                // Mail addresses return here, before the trailing slash and scheme handling below.
                return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
            }

            left = left.TrimEnd('/');
            right = right.TrimEnd('/');

            if (right.IndexOf("://", StringComparison.Ordinal) < 0)
            {
                int scheme = left.IndexOf("://", StringComparison.Ordinal);
                if (scheme >= 0)
                    left = left.Substring(scheme + "://".Length);
            }

            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when two places in a document are the same place.
        /// </summary>
        /// <remarks>
        /// A sheet name compares case-insensitively and a dollar sign is ignored, so
        /// <c>Sheet1!$A$4</c> is a link to <c>Sheet1!A4</c>.
        /// </remarks>
        internal static bool SameSubAddress(string actual, string expected)
        {
            if (string.IsNullOrWhiteSpace(actual) || string.IsNullOrWhiteSpace(expected))
                return false;
            return string.Equals(NormalizePlace(actual), NormalizePlace(expected),
                                 StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizePlace(string place)
        {
            string normalized = place.Trim();

            // LastIndexOf finds the separator of the cell part, so a '!' inside a quoted sheet
            // name stays in the sheet part.
            int bang = normalized.LastIndexOf('!');
            if (bang < 0)
                return normalized.Replace("$", string.Empty);

            // Only the cell part loses its '$' signs; the sheet name is unquoted, so 'My
            // Sheet'!$B$2 becomes My Sheet!B2.
            return A1Range.UnquoteSheet(normalized.Substring(0, bang)) + "!" +
                   normalized.Substring(bang + 1).Replace("$", string.Empty);
        }

        /// <summary>
        /// One link, in the words the result note uses.
        /// </summary>
        private static string Describe(HyperlinkInfo link)
        {
            List<string> parts = new List<string>();
            if (link.Address != null) parts.Add("address " + link.Address);
            if (link.SubAddress != null) parts.Add("place " + link.SubAddress);
            if (link.ScreenTip != null) parts.Add("ScreenTip " + link.ScreenTip);
            return parts.Count > 0 ? string.Join(", ", parts) : "no target";
        }

        /// <summary>
        /// A string expectation, or null when the key was omitted / empty.
        /// </summary>
        private static string Text(ValidatorExpected expected, string key)
        {
            object raw = GetAdditionalRaw(expected, key);
            if (raw == null)
                return null;

            string text = ValueToString(raw);
            // Blank values become null so callers treat them exactly like an omitted key.
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }
    }
}
