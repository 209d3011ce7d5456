using System;
using System.Collections.Generic;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.ExamEngine.Ooxml;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Validates the header and footer of ONE worksheet (ODD-page sections).
    /// </summary>
    /// <remarks>
    /// <para>
    /// A section has three parts, LEFT, CENTER and RIGHT.  Each
    /// <c>left/center/rightHeader/Footer</c> key checks ONE section; each section can
    /// be given on its own, so a scenario can ignore the sections it does not care
    /// about.
    /// </para>
    /// <para>
    /// <c>hasHeader</c> / <c>hasFooter</c> answer "is there any text at all".
    /// </para>
    /// <para>
    /// The header/footer checked is the worksheet's <strong>odd-page</strong>
    /// header/footer (<c>oddHeader</c>/<c>oddFooter</c>), which is what every page uses
    /// unless Different First Page (firstPage*) or different odd/even pages (evenPage*)
    /// are on.
    /// </para>
    /// </remarks>
    public class HeaderFooterMatchesValidator : WorksheetLayoutValidatorBase
    {
        public override ValidatorType Type
        { get { return ValidatorType.HeaderFooterMatches; } }

        private const string Keys = "leftHeader, centerHeader, rightHeader, leftFooter, " +
                                    "centerFooter, rightFooter, headerContains, footerContains, " +
                                    "hasHeader, hasFooter, differentFirstPage, " +
                                    "differentOddEven, firstPageHasHeader, firstPageHasFooter";

        /// <summary>
        /// The keys that check ONE section: the section, whether it is a header or a
        /// footer, and the key that names it.
        /// </summary>
        private static readonly string[] SectionKeys = new string[]
        {
            "leftHeader", "centerHeader", "rightHeader",
            "leftFooter", "centerFooter", "rightFooter"
        };

        protected override string AcceptedKeys
        { get { return Keys; } }

        protected override TaskResult CheckRule(ValidatorRule rule)
        {
            // Parse runs here, in DescribeExpected and in Evaluate; each run rebuilds the same
            // checks from the same expectation, so the three stay in step only while Parse has no
            // side effects.
            List<Action<HeaderFooterInfo, CheckTally>> checks;
            List<string> described;
            // Parse returns at the first bad section or contains key, so later keys are not
            // examined and the checks list is partial; it must not be used when a problem is
            // returned.
            string problem = Parse(rule.Expected, out checks, out described);
            if (problem != null)
                return Misconfigured(rule, problem, "Expected header/footer keys: " + Keys + ".");

            // Every key absent, or only unrecognised keys given: nothing would be scored, so the
            // rule is refused rather than passed with zero checks.
            if (checks.Count == 0)
                return NoCheckableExpectation(rule, Keys);

            // Null means the rule is well formed and the base class goes on to read the layout and
            // call Evaluate.
            return null;
        }

        /// <summary>
        /// <c>"Expected header/footer of 'Cover': left header 'CONFIDENTIAL'; a header;
        /// no first-page footer."</c>
        /// </summary>
        protected override string DescribeExpected(ValidatorRule rule)
        {
            List<Action<HeaderFooterInfo, CheckTally>> checks;
            List<string> described;
            Parse(rule.Expected, out checks, out described);
            // A rule without a target still gets a description; the worksheet part then reads as
            // empty quotes.
            return "Expected header/footer of '" +
                   (rule.Target == null ? null : rule.Target.Worksheet) + "': " +
                   string.Join("; ", described) + ".";
        }

        protected override void Evaluate(ValidatorRule rule, WorksheetLayoutInfo layout, CheckTally check)
        {
            List<Action<HeaderFooterInfo, CheckTally>> checks;
            List<string> described;
            Parse(rule.Expected, out checks, out described);

            // Checks run in key order (sections, contains, has, settings, first page), which is
            // the order their evidence lines appear in the result.
            foreach (Action<HeaderFooterInfo, CheckTally> action in checks)
                action(layout.HeaderFooter, check);
        }

        // ------------------------------------------------------------------
        //  Parse
        // ------------------------------------------------------------------

        /// <summary>
        /// Turns the expectation into the list of checks to run.
        /// </summary>
        /// <returns>The reason the rule is misconfigured, or null when it is not.</returns>
        private static string Parse(ValidatorExpected e,
                                    out List<Action<HeaderFooterInfo, CheckTally>> checks,
                                    out List<string> described)
        {
            checks = new List<Action<HeaderFooterInfo, CheckTally>>();
            described = new List<string>();
            string problem = null;

            // 1. Each section, as text.
            foreach (string key in SectionKeys)
            {
                // An absent key is skipped; only a present but blank value is treated as
                // misconfiguration.
                object raw = GetAdditionalRaw(e, key);
                if (raw == null)
                    continue;

                string wanted = ValueToString(raw);
                if (string.IsNullOrWhiteSpace(wanted))
                    return "expected." + key + " is empty; use hasHeader / hasFooter false for an " +
                           "empty header or footer.";

                // "leftHeader" -> header "left" section.
                bool header = key.EndsWith("Header", StringComparison.Ordinal);
                // "Header" and "Footer" have the same length, so this strips either suffix:
                // "rightFooter" gives "right".
                string section = key.Substring(0, key.Length - "Header".Length);

                described.Add(section + " " + (header ? "header" : "footer") + " '" +
                              HeaderFooterText.NormalizeSection(wanted) + "'");

                // The closure captures this iteration's header, section and wanted; they are
                // declared inside the loop body, so each check keeps its own values.
                checks.Add(delegate(HeaderFooterInfo hf, CheckTally check)
                {
                    HeaderFooterText text = HeaderFooterText.Parse(header ? hf.OddHeader : hf.OddFooter);
                    // Any section name other than left or center reads the right section;
                    // SectionKeys only yields the three names.
                    string have = section == "left" ? text.Left :
                                  section == "center" ? text.Center : text.Right;

                    // Both sides go through NormalizeSection, so the comparison and the shown
                    // expectation use the same form of the wanted text.
                    check.Add(
                        ExpectationText.Same(HeaderFooterText.NormalizeSection(have),
                                             HeaderFooterText.NormalizeSection(wanted)),
                        section + " " + (header ? "header" : "footer") + " " +
                            ExpectationText.Show(have) + " (expected '" +
                            HeaderFooterText.NormalizeSection(wanted) + "').");
                });
            }

            // 2. Words anywhere in the header or footer.
            foreach (string key in new string[] { "headerContains", "footerContains" })
            {
                object raw = GetAdditionalRaw(e, key);
                if (raw == null)
                    continue;

                // Unlike section keys, the wanted text is not normalised; Contains is given it as
                // written, and only the displayed copy is trimmed.
                string wanted = ValueToString(raw);
                if (string.IsNullOrWhiteSpace(wanted))
                    return "expected." + key + " is empty.";

                bool header = key == "headerContains";
                described.Add((header ? "header" : "footer") + " containing '" + wanted.Trim() + "'");

                checks.Add(delegate(HeaderFooterInfo hf, CheckTally check)
                {
                    HeaderFooterText text = HeaderFooterText.Parse(header ? hf.OddHeader : hf.OddFooter);
                    // "Anywhere" means in any of the three sections.
                    bool found = ExpectationText.Contains(text.Left, wanted) ||
                                 ExpectationText.Contains(text.Center, wanted) ||
                                 ExpectationText.Contains(text.Right, wanted);

                    check.Add(found, (header ? "header" : "footer") + ": " + text.Describe() +
                                     " (expected it to contain '" + wanted.Trim() + "').");
                });
            }

            // 3. Is there one at all.
            bool? hasHeader;
            // TryBoolKey reports a non-boolean value through problem but parsing continues, so
            // later keys can still add checks; the first problem recorded is what is returned.
            if (TryBoolKey(e, "hasHeader", out hasHeader, ref problem))
            {
                bool wanted = hasHeader.Value;
                described.Add(wanted ? "a header" : "no header");
                checks.Add(delegate(HeaderFooterInfo hf, CheckTally check)
                {
                    // "Has a header" is asked of the DEFAULT header: every page that
                    // does not choose otherwise uses it.
                    HeaderFooterText text = HeaderFooterText.Parse(hf.OddHeader);
                    // Pass when emptiness disagrees with the wish: wanted true needs non-empty
                    // text, wanted false needs empty text.
                    check.Add(text.IsEmpty != wanted,
                              "header: " + text.Describe() + " (expected " +
                                  (wanted ? "a header" : "none") + ").");
                });
            }

            bool? hasFooter;
            if (TryBoolKey(e, "hasFooter", out hasFooter, ref problem))
            {
                bool wanted = hasFooter.Value;
                described.Add(wanted ? "a footer" : "no footer");
                checks.Add(delegate(HeaderFooterInfo hf, CheckTally check)
                {
                    HeaderFooterText text = HeaderFooterText.Parse(hf.OddFooter);
                    check.Add(text.IsEmpty != wanted,
                              "footer: " + text.Describe() + " (expected " +
                                  (wanted ? "a footer" : "none") + ").");
                });
            }

            // 4. The sheet's own header/footer settings.
            bool? differentFirst;
            if (TryBoolKey(e, "differentFirstPage", out differentFirst, ref problem))
            {
                bool wanted = differentFirst.Value;
                described.Add((wanted ? "" : "no ") + "different first page");
                checks.Add(delegate(HeaderFooterInfo hf, CheckTally check)
                {
                    // This compares the sheet's flag only; it says nothing about whether the
                    // first-page header or footer holds text.
                    check.Add(hf.DifferentFirst == wanted, "Different First Page " +
                              (hf.DifferentFirst ? "on" : "off") + " (expected " +
                              (wanted ? "on" : "off") + ").");
                });
            }

            bool? differentOddEven;
            if (TryBoolKey(e, "differentOddEven", out differentOddEven, ref problem))
            {
                bool wanted = differentOddEven.Value;
                described.Add((wanted ? "" : "no ") + "different odd and even pages");
                checks.Add(delegate(HeaderFooterInfo hf, CheckTally check)
                {
                    check.Add(hf.DifferentOddEven == wanted,
                              "Different Odd & Even Pages " +
                              (hf.DifferentOddEven ? "on" : "off") + " (expected " +
                              (wanted ? "on" : "off") + ").");
                });
            }

            // 5. The first page's own header/footer.
            bool? firstHasHeader;
            if (TryBoolKey(e, "firstPageHasHeader", out firstHasHeader, ref problem))
            {
                bool wanted = firstHasHeader.Value;
                described.Add(wanted ? "a first-page header" : "no first-page header");
                checks.Add(delegate(HeaderFooterInfo hf, CheckTally check)
                {
                    // The first page's own header, or - when it has none of its own -
                    // the default one (Different First Page is off, so that is the
                    // header the first page prints).  Asking for an EMPTY first-page
                    // header therefore fails unless Different First Page is on.
                    HeaderFooterText text = HeaderFooterText.Parse(
                        hf.DifferentFirst ? hf.FirstHeader : hf.OddHeader);

                    check.Add(text.IsEmpty != wanted, "first page header: " + text.Describe() +
                              (hf.DifferentFirst ? "" : " (no Different First Page)") +
                              " (expected " + (wanted ? "text" : "none") + ").");
                });
            }

            bool? firstHasFooter;
            if (TryBoolKey(e, "firstPageHasFooter", out firstHasFooter, ref problem))
            {
                bool wanted = firstHasFooter.Value;
                described.Add(wanted ? "a first-page footer" : "no first-page footer");
                checks.Add(delegate(HeaderFooterInfo hf, CheckTally check)
                {
                    // Same rule as the first-page header: without Different First Page the first
                    // page prints the odd-page footer.
                    HeaderFooterText text = HeaderFooterText.Parse(
                        hf.DifferentFirst ? hf.FirstFooter : hf.OddFooter);

                    check.Add(text.IsEmpty != wanted, "first page footer: " + text.Describe() +
                              (hf.DifferentFirst ? "" : " (no Different First Page)") +
                              " (expected " + (wanted ? "text" : "none") + ").");
                });
            }

            // Null when every boolean key parsed or was absent.
            return problem;
        }
    }
}
