/*
 * Keeps one shared instance of each registered typed validator, keyed by the ValidatorType it
 * reports, and defines two of those validators. ValidatorFactory fills its dictionary on the first
 * lookup or on an explicit RegisterAll call. Callers then run a validator through
 * ValidatorBase.Validate, which reaches the ValidateCore overrides here. The Watch Window check
 * asks the Excel bridge about one sheet and cell, then passes or fails outright. The
 * workbook-properties check first turns each expected key into a deferred check and rejects blank
 * expectations before touching Excel; it then reads the properties once and scores the tally, so
 * partial credit is possible.
 */
using CoreContracts = MileLix.Contracts;

using System;
using System.Collections.Generic;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;
using Newtonsoft.Json.Linq;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>Registry of all available typed validators.</summary>
    public static class ValidatorFactory
    {
        /// <summary>
        /// One shared instance per ValidatorType. Register writes through the indexer, so a later
        /// validator reporting the same Type replaces the earlier one instead of throwing.
        /// </summary>
        private static readonly Dictionary<ValidatorType, IValidator> Validators = new Dictionary<ValidatorType, IValidator>();
        /// <summary>
        /// Set only at the end of RegisterAll, after the whole list has been registered.
        /// </summary>
        private static bool _initialized = false;

        /// <summary>
        /// Fills the registry once, and later calls return at the guard. Both lookups call it
        /// lazily, so calling it up front is optional.
        /// </summary>
        public static void RegisterAll()
        {
            if (_initialized) return;
            Register(new CellValueEqualsValidator());
            Register(new CellFormulaEqualsValidator());
            Register(new CellFormulaEquivalentValidator());
            Register(new RangeNumberFormatValidator());
            Register(new ConditionalFormatExistsValidator());
            Register(new ConditionalFormatRuleValidator());
            Register(new ChartTypeMatchesValidator());
            Register(new ChartSeriesMappingValidator());
            Register(new ChartAxisMappingValidator());
            Register(new ChartStyleMatchesValidator());
            Register(new ChartPositionMatchesValidator());
            Register(new WorkbookProtectionMatchesValidator());
            Register(new AutoRecoverSettingMatchesValidator());

            Register(new WatchExistsValidator());
            Register(new MacroSecurityLevelValidator());
            Register(new SlicerExistsValidator());
            Register(new PivotGrandTotalsValidator());
            Register(new PivotTableFieldLayoutValidator());
            Register(new PivotTableFieldSettingsValidator());
            Register(new PivotTableCalculatedFieldValidator());
            Register(new RemoveDuplicatesOutcomeValidator());
            Register(new SortStateMatchesValidator());
            Register(new SubtotalStructureMatchesValidator());
            Register(new TableExistsValidator());
            Register(new TableStructureMatchesValidator());
            Register(new DataValidationExistsValidator());
            Register(new CellDataValidationMatchesValidator());
            Register(new GroupingExistsValidator());
            Register(new MacroRenamedValidator());
            Register(new CalculationModeValidator());
            Register(new ErrorCheckingRuleValidator());
            Register(new DynamicArrayOutputMatchesValidator());
            Register(new FillSeriesResultValidator());
            Register(new FlashFillResultValidator());

            Register(new NamedRangeExistsValidator());
            Register(new WorksheetPositionValidator());
            Register(new WorksheetProtectionMatchesValidator());
            Register(new AllowEditRangeExistsValidator());
            Register(new TracePrecedentsVisibleValidator());
            Register(new BrowserEditOptionsValidator());
            Register(new PivotChartExistsValidator());
            Register(new ScenarioExistsValidator());
            Register(new TimelineSlicerExistsValidator());
            Register(new SparklineExistsValidator());
            Register(new TraceDependentsVisibleValidator());
            Register(new MacroCodeMatchesValidator());
            Register(new WorkbookReadOnlyRecommendedValidator());
            Register(new PivotFieldGroupingValidator());
            Register(new PivotItemDetailValidator());
            Register(new ConditionalFormatAbsentValidator());
            Register(new PageSetupMatchesValidator());
            Register(new HeaderFooterMatchesValidator());
            Register(new SheetViewMatchesValidator());
            Register(new SheetVisibilityMatchesValidator());
            Register(new RowColumnSizeMatchesValidator());
            Register(new HyperlinkMatchesValidator());
            Register(new WorkbookPropertiesMatchesValidator());
            Register(new CommentMatchesValidator());
            Register(new ExportedFileMatchesValidator());
            Register(new QuickAccessToolbarMatchesValidator());
            Register(new CellFormatMatchesValidator());
            Register(new RangeValuesMatchesValidator());
            Register(new TableStyleMatchesValidator());
            Register(new TableConvertedToRangeValidator());
            Register(new AutoFilterMatchesValidator());
            Register(new ChartElementsMatchesValidator());
            Register(new ChartAltTextMatchesValidator());

            // Marked only after the full list is registered. If a constructor above throws, the
            // flag stays false and the next lookup retries; re-registering simply overwrites the
            // earlier entries.
            _initialized = true;
        }

        /// <summary>
        /// Returns null for a type with no registered validator, so callers must check the result
        /// before calling Validate.
        /// </summary>
        public static IValidator GetValidator(ValidatorType type)
        {
            if (!_initialized) RegisterAll();
            return Validators.ContainsKey(type) ? Validators[type] : null;
        }

        /// <summary>
        /// Same lookup as GetValidator, but a missing type is reported as false, with validator
        /// left null.
        /// </summary>
        public static bool TryGetValidator(ValidatorType type, out IValidator validator)
        {
            if (!_initialized) RegisterAll();
            return Validators.TryGetValue(type, out validator);
        }

        /// <summary>
        /// Takes ValidatorBase, so every registered entry gets the null screening and exception
        /// capture that Validate provides.
        /// </summary>
        private static void Register(ValidatorBase validator) => Validators[validator.Type] = validator;
    }

    /// <summary>
    /// Validates that an Excel Watch Window entry exists for a given worksheet + cell address.
    ///
    /// expected.value should be true (default when omitted).
    /// The target identifies both the workbook sheet and the watched cell address.
    /// </summary>
    public class WatchExistsValidator : ValidatorBase
    {
        public override ValidatorType Type
        {
            get { return ValidatorType.WatchExists; }
        }

        /// <summary>
        /// Passes when the bridge reports a watch on the given sheet and cell, and fails otherwise;
        /// there is no partial credit.
        /// </summary>
        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            // Validate already turns null arguments into a Fail before reaching here, so these
            // throws matter only if ValidateCore is reached some other way.
            if (excel == null)
                throw new ArgumentNullException("excel");
            if (rule == null)
                throw new ArgumentNullException("rule");

            string sheet = rule.Target.Worksheet;
            // Dollar signs and surrounding spaces are dropped, so "$B$2 " is looked up as "B2". A
            // null reference becomes empty and is caught by the check below.
            string cellAddress = (rule.Target.CellReference ?? "").Replace("$", "").Trim();

            if (string.IsNullOrWhiteSpace(sheet) || string.IsNullOrWhiteSpace(cellAddress))
                return Misconfigured(rule,
                    "target worksheet and cellReference are required.",
                    "Expected a watched cell.");

            // expected.value defaults to true; false ("no watch") is not supported by this validator.
            bool? expectWatch = ToNullableBool(rule.Expected?.Value);
            // An omitted or unparseable value gives null and is treated like true. Only an
            // explicit false, 0 or "no" stops here.
            if (expectWatch == false)
                return Misconfigured(rule,
                    "expected.value=false (no watch) is not supported.",
                    "Expected a Watch Window entry.");

            try
            {
                // Any exception from the bridge becomes a Fail that names the cell, instead of
                // reaching Validate's generic crash message.
                bool hasWatch = excel.HasWatch(sheet, cellAddress);
                if (hasWatch)
                    return Pass(rule, "Watch exists for cell " + cellAddress + " on '" + sheet + "'.");
                return Fail(rule,
                    "No watch found for cell " + cellAddress + " on '" + sheet + "'.",
                    "Expected a Watch Window entry for " + cellAddress + ".");
            }
            catch (Exception ex)
            {
                return Fail(rule, "Error checking watch for " + cellAddress + ": " + ex.Message, "Expected watch on " + cellAddress + ".");
            }
        }
    }

    /// <summary>
    /// Checks the workbook's stored document properties.
    ///
    /// Title, Subject, Category, Comments, Status, Company and Manager compare as text against the
    /// expected value. Author and keywords are split into names (keywords also on commas):
    /// <c>authorIncludes</c> / <c>keywordsInclude</c> require every listed name to be present,
    /// <c>author</c> / <c>keywords</c> require exactly the listed names. <c>personalInformationRemoved</c>
    /// compares whether Excel's remove-personal-information switch is on with both author fields empty.
    /// </summary>
    public class WorkbookPropertiesMatchesValidator : ValidatorBase
    {
        /// <summary>
        /// These keys are compared as single text values. Read maps each one to its property:
        /// comments reads Description and status reads ContentStatus.
        /// </summary>
        private static readonly string[] TextKeys = new[]
        {
            "title", "subject", "category", "comments", "status", "company", "manager"
        };

        /// <summary>
        /// Shown in the NoCheckableExpectation message when the expected object holds none of these
        /// keys.
        /// </summary>
        private const string Keys =
            "title, subject, author, authorIncludes, keywords, keywordsInclude, category, comments, "
            + "status, company, manager, personalInformationRemoved";

        public override ValidatorType Type
        {
            get { return ValidatorType.WorkbookPropertiesMatches; }
        }

        /// <summary>
        /// Builds one deferred check per present key, so a malformed key is reported as
        /// misconfigured before Excel is read. It then reads the properties once and scores the
        /// tally. For example, expecting a title and an author when only the title matches gives 1
        /// of 2 checks to Score.
        /// </summary>
        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            ValidatorExpected expected = rule.Expected;
            List<Action<WorkbookPropertiesInfo, CheckTally>> checks = new List<Action<WorkbookPropertiesInfo, CheckTally>>();
            List<string> wanted = new List<string>();

            foreach (string key in TextKeys)
            {
                // A missing key or a JSON null skips the property; only keys that are present
                // become checks.
                object raw = GetAdditionalRaw(expected, key);
                if (raw == null)
                    continue;

                string want = ValueToString(raw);
                // A present but blank value is treated as a content error, not as an expectation
                // that the property be empty.
                if (string.IsNullOrWhiteSpace(want))
                    return Misconfigured(rule, "expected." + key + " is empty.", "Expected a property value.");

                string property = key;
                // wanted collects the readable expectation text, which is joined into the expected
                // description used for every outcome below.
                wanted.Add(property + " '" + want.Trim() + "'");
                checks.Add((p, t) =>
                {
                    string actual = Read(p, property);
                    t.Add(ExpectationText.Same(actual, want), property + " " + ExpectationText.Show(actual) + " (expected '" + want.Trim() + "').");
                });
            }

            // author and keywords require exactly the listed names; the Includes variants only
            // require each listed name to appear.
            foreach (string key in new[] { "author", "authorIncludes", "keywords", "keywordsInclude" })
            {
                // Null means the key is absent. An empty list means the key was present but held
                // only separators or blanks, such as " ; ".
                List<string> want = Tokens(GetAdditionalRaw(expected, key), key.StartsWith("keywords", StringComparison.Ordinal));
                if (want == null)
                    continue;

                if (want.Count == 0)
                    return Misconfigured(rule, "expected." + key + " is empty.", "Expected at least one name.");

                bool exact = key == "author" || key == "keywords";
                bool keywords = key.StartsWith("keywords", StringComparison.Ordinal);
                string label = keywords ? "tags" : "authors";
                wanted.Add(label + " " + (exact ? "exactly" : "including") + " " + string.Join("; ", want));
                checks.Add((p, t) =>
                {
                    // A null Keywords or Creator string gives null from Tokens and is treated as
                    // no names.
                    List<string> actual = Tokens(keywords ? p.Keywords : p.Creator, keywords) ?? new List<string>();
                    // Order is ignored either way. Exact matching also needs equal counts, while
                    // inclusion drops the count test, so extra actual names are allowed.
                    bool satisfied = exact
                        ? actual.Count == want.Count && want.All(w => actual.Any(a => ExpectationText.Same(a, w)))
                        : want.All(w => actual.Any(a => ExpectationText.Same(a, w)));
                    t.Add(satisfied, label + " [" + string.Join("; ", actual) + "] (expected " + (exact ? "exactly" : "to include") + " [" + string.Join("; ", want) + "]).");
                });
            }

            // HasAdditional is false for a JSON null as well, so only a present value turns this
            // check on.
            if (HasAdditional(expected, "personalInformationRemoved"))
            {
                // true/false, 1/0 and yes/no are accepted through ToNullableBool; any other value
                // is misconfigured.
                bool? want = GetAdditionalNullableBool(expected, "personalInformationRemoved");
                if (want == null)
                    return Misconfigured(rule, "expected.personalInformationRemoved must be true or false.", "Expected true or false.");

                wanted.Add(want.Value ? "personal information removed" : "personal information kept");
                checks.Add((p, t) =>
                {
                    // Removed means the remove-personal-information switch is on and both author fields are empty.
                    bool removed = p.FilterPrivacy && string.IsNullOrWhiteSpace(p.Creator) && string.IsNullOrWhiteSpace(p.LastModifiedBy);
                    // "Kept" means not removed. With the switch on but an author still set,
                    // want=false passes.
                    bool satisfied = removed == want.Value;
                    t.Add(satisfied,
                        "remove-personal-information " + (p.FilterPrivacy ? "on" : "off") + ", author " + ExpectationText.Show(p.Creator)
                        + ", last modified by " + ExpectationText.Show(p.LastModifiedBy)
                        + " (expected personal information " + (want.Value ? "removed" : "kept") + ").");
                });
            }

            // Each present key either added a check or already returned, so zero checks means none
            // of the supported keys was given.
            if (checks.Count == 0)
                return NoCheckableExpectation(rule, Keys);

            string expectedText = "Expected workbook properties: " + string.Join("; ", wanted) + ".";
            WorkbookPropertiesInfo info;
            try
            {
                // Read only after every expectation has been validated, so a misconfiguration
                // result never depends on the workbook.
                info = excel.GetWorkbookProperties();
            }
            catch (Exception ex)
            {
                return CouldNotRead(rule, "the workbook properties (" + ex.Message + ")", expectedText);
            }
            // A null result is reported as unreadable rather than scored against empty properties.
            if (info == null)
                return CouldNotRead(rule, "the workbook properties (no saved copy of the workbook could be read)", expectedText);

            CheckTally tally = new CheckTally();
            // Checks run in the order they were built: text keys first, then name lists, then the
            // privacy flag.
            foreach (Action<WorkbookPropertiesInfo, CheckTally> check in checks)
                check(info, tally);

            // Full points come only when every check passed. With partial credit on, some passing
            // checks earn a rounded share.
            return Score(rule, tally.Passed, tally.Total, tally.Evidence, expectedText);
        }

        /// <summary>
        /// Only TextKeys reach this method, so the default branch serves manager.
        /// </summary>
        private static string Read(WorkbookPropertiesInfo p, string key)
        {
            switch (key)
            {
                case "title": return p.Title;
                case "subject": return p.Subject;
                case "category": return p.Category;
                case "comments": return p.Description;
                case "status": return p.ContentStatus;
                case "company": return p.Company;
                default: return p.Manager;
            }
        }

        /// <summary>
        /// Splits names (tags also on commas) into trimmed, non-empty tokens; null when
        /// <paramref name="raw"/> is null.
        /// </summary>
        private static List<string> Tokens(object raw, bool tags)
        {
            // Null is kept distinct from an empty list so callers can tell an absent key from a
            // blank one.
            if (raw == null)
                return null;

            // A JSON array contributes one piece per item and anything else is a single piece.
            // Each piece is split again, so ["a;b", "c"] yields a, b, c.
            IEnumerable<string> pieces = raw is JArray array
                ? array.Select(x => ValueToString(x) ?? string.Empty)
                : new[] { raw as string ?? ValueToString(raw) ?? string.Empty };

            // Keywords also split on commas, so "budget, Q3;draft" yields budget, Q3 and draft,
            // while an author written "Lee, Sam" stays one name.
            char[] separators = tags ? new[] { ';', ',' } : new[] { ';' };

            return pieces
                .SelectMany(s => s.Split(separators))
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .ToList();
        }
    }
}
