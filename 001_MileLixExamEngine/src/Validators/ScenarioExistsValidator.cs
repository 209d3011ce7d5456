/*
 * Checks that a named what-if scenario exists on the target worksheet and, optionally, that its
 * changing cells and values match. A missing worksheet or scenario name fails outright, as does a
 * scenario the bridge cannot find. After that, each optional check adds to a list of matches or to
 * a list of mismatches. With no mismatches the rule passes; otherwise it fails or, when partial
 * credit is allowed, earns half its points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;
using MileLix.ExamEngine.Scoring;
using Newtonsoft.Json.Linq;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// The worksheet <c>target.worksheet</c> defines a what-if scenario by this name - and, when the
    /// expected JSON says so, with these changing cells and with these values.
    /// </summary>
    public class ScenarioExistsValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.ScenarioExists;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            // Null arguments throw here instead of producing a result, unlike a missing worksheet,
            // which is reported as a failure below.
            if (excel == null) throw new ArgumentNullException(nameof(excel));
            if (rule == null) throw new ArgumentNullException(nameof(rule));

            string worksheet = rule.Target?.Worksheet;
            if (string.IsNullOrEmpty(worksheet))
                return Fail(rule, "No worksheet specified in target.", "Expected a worksheet name.");

            string scenarioName = GetAdditionalString(rule.Expected, "scenarioName", null);
            if (string.IsNullOrEmpty(scenarioName))
                return Fail(rule, "No scenario name specified in expected.", "Expected a scenario name.");

            // Optional; when it is absent or empty, the changing cells are not compared.
            string changingCells = GetAdditionalString(rule.Expected, "changingCells", null);

            try
            {
                ScenarioInfo info = excel.GetScenarioInfo(worksheet, scenarioName);
                if (info == null)
                    return Fail(rule, $"Scenario '{scenarioName}' not found on worksheet '{worksheet}'.",
                                $"Expected scenario '{scenarioName}' to exist.");

                List<string> wrong = new List<string>();
                List<string> right = new List<string>
                {
                    $"Scenario '{scenarioName}' exists",
                };

                if (!string.IsNullOrEmpty(changingCells))
                {
                    // Both addresses go through NormalizeAddress and are compared without regard
                    // to case.
                    string actual = ValidatorBase.NormalizeAddress(info.ChangingCells);
                    string expected = ValidatorBase.NormalizeAddress(changingCells);
                    if (string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                        right.Add($"changing cells '{info.ChangingCells}'");
                    else
                        wrong.Add($"its changing cells are '{info.ChangingCells}' (expected '{changingCells}')");
                }

                // Values are checked only when the list is present. A count mismatch is reported
                // without comparing any entries, and each differing position is reported by its
                // 1-based index.
                List<object> expectedValues = ValidatorBase.GetAdditionalValueList(rule.Expected, "values");
                if (expectedValues != null)
                {
                    string[] actual = info.Values;
                    if (actual == null)
                        wrong.Add("its values could not be read");
                    else if (actual.Length != expectedValues.Count)
                        wrong.Add($"it has {actual.Length} value(s) (expected {expectedValues.Count})");
                    else
                    {
                        // Records the mismatch count so the values are credited only when this
                        // loop added none, even if the changing cells already failed.
                        int before = wrong.Count;
                        for (int i = 0; i < actual.Length; i++)
                        {
                            object expectedValue = Plain(expectedValues[i]);
                            // Each expected value is unwrapped first and compared with a tolerance
                            // of 0.001.
                            if (!FormulaEquivalence.AreResultsEquivalent(actual[i], expectedValue, 0.001))
                                wrong.Add($"value {i + 1} is '{actual[i]}' " +
                                          $"(expected '{Convert.ToString(expectedValue, CultureInfo.InvariantCulture)}')");
                        }
                        if (wrong.Count == before)
                            right.Add($"values {string.Join(", ", actual)}");
                    }
                }

                string expectation = $"Expected scenario '{scenarioName}'"
                                   + (string.IsNullOrEmpty(changingCells) ? "" : $" with changing cells '{changingCells}'")
                                   + (expectedValues == null ? "" : $" and values {string.Join(", ", expectedValues.Select(v => Convert.ToString(Plain(v), CultureInfo.InvariantCulture)))}")
                                   + ".";

                if (wrong.Count == 0)
                    return Pass(rule, $"{string.Join(", ", right)} on worksheet '{worksheet}'.");

                string evidence = $"Scenario '{scenarioName}' exists, but {string.Join("; ", wrong)}.";
                // Any number of mismatches counts the same: with partial credit allowed, a
                // 10-point rule gets 5 whether one check failed or two.
                return rule.AllowPartialCredit
                    ? Partial(rule, rule.Points / 2, evidence, expectation)
                    : Fail(rule, evidence, expectation);
            }
            catch (Exception ex)
            {
                return Fail(rule, $"Error checking scenario '{scenarioName}' on '{worksheet}': {ex.Message}",
                            $"Expected scenario '{scenarioName}' to exist.");
            }
        }

        /// <summary>
        /// Expected values may arrive JSON-wrapped (<see cref="JValue"/>); comparison needs the underlying
        /// number or text.
        /// </summary>
        private static object Plain(object value)
        {
            // Values that are not JValue pass through unchanged.
            JValue json = value as JValue;
            return json != null ? json.Value : value;
        }
    }
}
