using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;
using MileLix.ExamEngine.Scoring;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Requires patterns to appear (or not appear) in a macro's code, e.g.
    /// "Sort.SortFields.Add" or "xlPinYin".
    /// </summary>
    /// <remarks>
    /// <para>
    /// The VBA source is read from the workbook's own project
    /// (<see cref="IExcelBridge.GetMacroCode" />).
    /// </para>
    /// <para>
    /// <c>codePatterns</c> must appear; <c>forbiddenPatterns</c> must NOT appear.
    /// </para>
    /// <para>
    /// Per-pattern labels (optional): <c>codePatternLabels</c> and
    /// <c>forbiddenPatternLabels</c> are parallel arrays, one label per pattern - the
    /// result shows them as the check names instead of the raw patterns.  An
    /// unlabelled check shows its pattern as <c>/pattern/</c>.  A label that is an
    /// empty string falls back to the pattern.  When labels are given there must be
    /// one per pattern; a mismatched count is misconfiguration.
    /// <c>target.macroName</c> names the procedure; <c>moduleName</c> (optional) also
    /// requires it to live in that module.  Matching is case-insensitive, so
    /// capitalisation is not scored.
    /// </para>
    /// </remarks>
    public class MacroCodeMatchesValidator : ValidatorBase
    {
        public override ValidatorType Type
        { get { return ValidatorType.MacroCodeMatches; } }

        /// <summary>
        /// The label keys are read as well but not listed; this string is only what the
        /// no-expectation message names.
        /// </summary>
        private const string AcceptedKeys = "codePatterns, forbiddenPatterns, moduleName";

        /// <summary>
        /// The longest pattern printed as a check name.
        /// </summary>
        private const int MaxPatternShown = 60;

        /// <summary>
        /// A regular expression over a macro body must not stall a run.  Two seconds is
        /// far above any sane rule; a pathological one fails its own check instead of
        /// the validation.
        /// </summary>
        private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(2);

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            string macroName = rule.Target != null ? rule.Target.MacroName : null;
            List<string> codePatterns = PatternList(rule.Expected, "codePatterns");
            List<string> forbiddenPatterns = PatternList(rule.Expected, "forbiddenPatterns");
            List<string> codeLabels = LabelList(rule.Expected, "codePatternLabels");
            List<string> forbiddenLabels = LabelList(rule.Expected, "forbiddenPatternLabels");
            string moduleName = GetAdditionalString(rule.Expected, "moduleName", null);

            // ----------------------------------------------------------------
            // 1. A rule with nothing to assert is refused.
            // ----------------------------------------------------------------
            if (codePatterns.Count == 0 && forbiddenPatterns.Count == 0 &&
                string.IsNullOrWhiteSpace(moduleName))
                return NoCheckableExpectation(rule, AcceptedKeys);

            if (string.IsNullOrWhiteSpace(macroName))
                return Misconfigured(rule, "no target.macroName (the procedure to inspect).",
                                     "Expected target.macroName.");

            // Every pattern's verdict must be attributable, so a label list that does
            // not have one entry per pattern is misconfiguration.
            if (codeLabels.Count > 0 && codeLabels.Count != codePatterns.Count)
                return Misconfigured(rule,
                    "codePatternLabels has " + codeLabels.Count + " entries for " +
                    codePatterns.Count + " codePatterns.", "Expected one label per code pattern.");

            if (forbiddenLabels.Count > 0 && forbiddenLabels.Count != forbiddenPatterns.Count)
                return Misconfigured(rule,
                    "forbiddenPatternLabels has " + forbiddenLabels.Count + " entries for " +
                    forbiddenPatterns.Count + " forbiddenPatterns.", "Expected one label per forbidden pattern.");

            // ----------------------------------------------------------------
            // 2. Compile BEFORE reading Excel, so a bad pattern is caught even on a
            //    workbook that cannot be read (scored as misconfiguration, not as unreadable).
            // ----------------------------------------------------------------
            List<KeyValuePair<string, System.Text.RegularExpressions.Regex>> mustAppear =
                new List<KeyValuePair<string, System.Text.RegularExpressions.Regex>>();
            List<KeyValuePair<string, System.Text.RegularExpressions.Regex>> mustNotAppear =
                new List<KeyValuePair<string, System.Text.RegularExpressions.Regex>>();

            // Compiled in list order so the first invalid pattern is reported by its one-based
            // position.
            for (int index = 0; index < codePatterns.Count; index++)
            {
                System.Text.RegularExpressions.Regex regex = Compile(codePatterns[index]);
                if (regex == null)
                    return Misconfigured(rule, "codePatterns entry " + (index + 1) +
                                         " is not a valid regular expression: " +
                                         Shorten(codePatterns[index]),
                                         "Expected valid .NET regular expressions.");

                mustAppear.Add(new KeyValuePair<string, System.Text.RegularExpressions.Regex>(
                    CheckName("code check", index + 1, codePatterns, codeLabels), regex));
            }

            for (int index = 0; index < forbiddenPatterns.Count; index++)
            {
                System.Text.RegularExpressions.Regex regex = Compile(forbiddenPatterns[index]);
                if (regex == null)
                    return Misconfigured(rule, "forbiddenPatterns entry " + (index + 1) +
                                         " is not a valid regular expression: " +
                                         Shorten(forbiddenPatterns[index]),
                                         "Expected valid .NET regular expressions.");

                mustNotAppear.Add(new KeyValuePair<string, System.Text.RegularExpressions.Regex>(
                    CheckName("forbidden-code check", index + 1, forbiddenPatterns, forbiddenLabels), regex));
            }

            // ----------------------------------------------------------------
            // 3. The code itself.
            // ----------------------------------------------------------------
            string expectation = "Expected macro '" + macroName + "'" +
                                 (string.IsNullOrWhiteSpace(moduleName) ? string.Empty : " in module '" + moduleName + "'") +
                                 ": " + (string.IsNullOrWhiteSpace(rule.Description) ? "see task" : rule.Description);

            MacroCodeInfo code;
            // The name is trimmed before lookup; moduleName is compared trimmed too, further down.
            try { code = excel.GetMacroCode(macroName.Trim()); }
            catch (Exception ex)
            {
                return CouldNotRead(rule, "the workbook's VBA project (" + ex.Message + ")", expectation);
            }

            // code?.Error guards the case where code itself is null.
            if (code == null || !code.ProjectReadable)
                return CouldNotRead(rule, "the workbook's VBA project" +
                                    (string.IsNullOrEmpty(code?.Error) ? string.Empty : " (" + code.Error + ")"),
                                    expectation);

            // The name can live in more than one module.  The procedure scored is
            // whichever copy satisfies the most of the rule's checks, so a learner's
            // mark does not hang on which copy came first in the enumeration.
            List<MacroProcedureCode> copies = (code.Matches ?? new List<MacroProcedureCode>())
                .Where(m => m != null && m.Code != null).ToList();
            // Older-style results with a single Code and no Matches list are folded into one copy
            // so the loop below handles both shapes.
            if (copies.Count == 0 && code.Found && code.Code != null)
                copies.Add(new MacroProcedureCode { ModuleName = code.ModuleName, Code = code.Code });

            if (copies.Count == 0)
            {
                // A module the reader could not enumerate might hold the very copy this
                // verdict says is missing: the case is reported as unreadable and not
                // proven missing (CouldNotRead, a Fail that says so) rather than as a
                // missing macro.
                if (code.UnreadableModules != null && code.UnreadableModules.Count > 0)
                    return CouldNotRead(rule, "modules " + string.Join(", ", code.UnreadableModules) +
                                        " of the VBA project, so macro '" + macroName + "' is not proven missing",
                                        expectation);

                string modules = code.ModuleNames != null && code.ModuleNames.Count > 0
                    ? string.Join(", ", code.ModuleNames) : "none";

                return Fail(rule, "Macro '" + macroName + "' was not found in the workbook's VBA project " +
                                  "(modules: " + modules + ").", expectation);
            }

            // ----------------------------------------------------------------
            // 4. Checks per copy, most satisfied copy wins; ties keep the earliest
            //    copy.
            // ----------------------------------------------------------------
            CheckTally best = null;
            MacroProcedureCode bestCopy = null;
            foreach (MacroProcedureCode copy in copies)
            {
                CheckTally tally = new CheckTally();

                if (!string.IsNullOrWhiteSpace(moduleName))
                {
                    // The module name counts as one check per copy, so a copy in the wrong module
                    // can still win on pattern checks.
                    bool inModule = string.Equals(copy.ModuleName?.Trim(), moduleName.Trim(), StringComparison.OrdinalIgnoreCase);
                    tally.Add(inModule, inModule
                        ? "'" + macroName + "' is in module '" + copy.ModuleName + "'."
                        : "'" + macroName + "' is in module '" + copy.ModuleName + "', expected module '" + moduleName + "'.");
                }

                // All patterns run on the normalised text, not the raw source, so patterns must be
                // written against that form.
                string text = VbaSourceText.NormalizeForMatching(copy.Code);

                foreach (KeyValuePair<string, System.Text.RegularExpressions.Regex> check in mustAppear)
                {
                    bool? found = SafeMatch(check.Value, text);
                    // A timeout (null) counts as failed in both loops: neither found nor absent
                    // can be claimed.
                    tally.Add(found == true,
                              found == null ? check.Key + ": took too long to evaluate."
                              : found == true ? check.Key + ": found." : check.Key + ": not found.");
                }

                foreach (KeyValuePair<string, System.Text.RegularExpressions.Regex> check in mustNotAppear)
                {
                    bool? found = SafeMatch(check.Value, text);
                    tally.Add(found == false,
                              found == null ? check.Key + ": took too long to evaluate."
                              : found == true ? check.Key + ": still present (it must not appear)."
                              : check.Key + ": absent, as required.");
                }

                // The first copy that passes everything returns at once; later copies are not
                // examined.
                if (tally.AllPassed)
                    return Pass(rule, "Read procedure '" + macroName + "' in module '" +
                                      copy.ModuleName + "' of the exam workbook. " + tally.Evidence);

                // Strictly greater keeps the earliest copy on ties; best is set on the first pass
                // since copies is non-empty here.
                if (best == null || tally.Passed > best.Passed)
                {
                    best = tally;
                    bestCopy = copy;
                }
            }

            string where = copies.Count > 1
                ? string.Format("Procedure '{0}' is in {1} modules of the exam workbook ({2}); closest is module '{3}'. ",
                                macroName, copies.Count,
                                string.Join(", ", copies.Select(m => m.ModuleName)), bestCopy.ModuleName)
                : "Read procedure '" + macroName + "' in module '" + bestCopy.ModuleName + "' of the exam workbook. ";

            // best cannot be null: copies is non-empty and every copy either returned or was
            // compared.
            return Score(rule, best.Passed, best.Total, where + best.Evidence, expectation);
        }

        /// <summary>
        /// The label when the rule gave one, otherwise the pattern itself, shortened -
        /// so every expression is attributable check by check.
        /// </summary>
        private static string CheckName(string kind, int oneBasedIndex, List<string> patterns, List<string> labels)
        {
            // labels may be empty; a blank label falls back to the pattern, shown between slashes.
            string label = labels.Count >= oneBasedIndex && !string.IsNullOrWhiteSpace(labels[oneBasedIndex - 1])
                ? labels[oneBasedIndex - 1].Trim()
                : "/" + Shorten(patterns[oneBasedIndex - 1]) + "/";

            return string.Format("{0} {1} of {2} ({3})", kind, oneBasedIndex, patterns.Count, label);
        }

        private static string Shorten(string pattern)
        {
            if (pattern == null)
                return string.Empty;
            return pattern.Length <= MaxPatternShown
                ? pattern
                : pattern.Substring(0, MaxPatternShown - 1) + "…";
        }

        /// <summary>
        /// One value, or a list of them.  Null and empty entries are dropped; anything
        /// else is kept as written.
        /// </summary>
        private static List<string> PatternList(ValidatorExpected expected, string key)
        {
            object raw = GetAdditionalRaw(expected, key);
            List<string> patterns = new List<string>();
            if (raw == null)
                return patterns;

            JArray array = raw as JArray;
            if (array != null)
            {
                foreach (JToken token in array)
                {
                    // A JSON null in the array is skipped rather than turned into a pattern.
                    if (token == null || token.Type == JTokenType.Null)
                        continue;
                    string text = ValueToString(token);
                    // Whitespace-only entries are kept, since only null or empty strings are
                    // dropped; a pattern like " " is a real expression.
                    if (!string.IsNullOrEmpty(text))
                        patterns.Add(text);
                }
                return patterns;
            }

            string single = ValueToString(raw);
            if (!string.IsNullOrEmpty(single))
                patterns.Add(single);
            return patterns;
        }

        /// <summary>
        /// Labels keep their positions: a null or empty entry stays as an empty string,
        /// so it still lines up with its pattern and falls back to it.
        /// </summary>
        private static List<string> LabelList(ValidatorExpected expected, string key)
        {
            JArray array = GetAdditionalRaw(expected, key) as JArray;
            if (array == null)
                return PatternList(expected, key);

            List<string> labels = new List<string>();
            foreach (JToken token in array)
                labels.Add(token == null || token.Type == JTokenType.Null
                    ? string.Empty
                    : (ValueToString(token) ?? string.Empty));
            return labels;
        }

        private static System.Text.RegularExpressions.Regex Compile(string pattern)
        {
            try
            {
                // IgnoreCase makes capitalisation unscored; Multiline lets ^ and $ anchor at each
                // line of the procedure.
                return new System.Text.RegularExpressions.Regex(pattern,
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                    System.Text.RegularExpressions.RegexOptions.Multiline |
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant,
                    RegexTimeout);
            }
            catch (ArgumentException)
            {
                // The Regex constructor throws ArgumentException for an invalid pattern; null
                // tells the caller to report misconfiguration.
                return null;
            }
        }

        /// <summary>
        /// <c>null</c> when the match could not be evaluated within the timeout - either
        /// direction of a verdict on unevaluated code would be a guess.
        /// </summary>
        private static bool? SafeMatch(System.Text.RegularExpressions.Regex regex, string text)
        {
            try { return regex.IsMatch(text); }
            catch (System.Text.RegularExpressions.RegexMatchTimeoutException) { return null; }
        }
    }
}
