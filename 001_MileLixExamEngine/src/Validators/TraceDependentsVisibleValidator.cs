/*
 * Checks that trace-dependent arrows are shown for the target cell by asking the Excel bridge. A
 * missing cell reference fails the task. An expected value of false is rejected as a
 * misconfiguration, while true or no value both mean the arrows must be visible. Exceptions raised
 * by the bridge call become a failure carrying the exception message.
 */
using System;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;

namespace MileLix.ExamEngine.Validators
{
    public class TraceDependentsVisibleValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.TraceDependentsVisible;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            // Thrown before the try block, so these are not converted into a failure result.
            if (excel == null) throw new ArgumentNullException(nameof(excel));
            if (rule == null) throw new ArgumentNullException(nameof(rule));

            var targetSheet = rule.Target.Worksheet;
            var cellReference = rule.Target.CellReference;

            // An empty reference fails rather than being reported as misconfigured.
            if (string.IsNullOrEmpty(cellReference))
            {
                return Fail(rule,
                    "No cell reference specified for trace dependents check.",
                    "Expected a cell reference.");
            }

            // Only the positive expectation is supported; hidden arrows cannot be verified reliably
            var expectedValue = ValidatorBase.ToNullableBool(rule.Expected?.Value);
            // Only an explicit false is refused; a null from an absent or unparsable value still
            // runs the check.
            if (expectedValue == false)
                return Misconfigured(rule,
                    "expected.value=false (arrows hidden) cannot be verified reliably.",
                    "Expected trace dependent arrows to be visible.");

            try
            {
                // The bridge's answer alone decides pass or fail.
                bool hasVisibleArrows = excel.HasTraceDependents(targetSheet, cellReference);

                if (hasVisibleArrows)
                {
                    return Pass(rule,
                        "Trace dependent arrows are visible for " + cellReference + " on '" + targetSheet + "'.");
                }
                else
                {
                    return Fail(rule,
                        "No trace dependent arrows found for " + cellReference + " on '" + targetSheet + "'.",
                        "Expected trace dependent arrows visible for " + cellReference + ".");
                }
            }
            catch (Exception ex)
            {
                // The bridge error text is kept in the message.
                return Fail(rule,
                    "Error checking trace dependents for " + cellReference + ": " + ex.Message,
                    "Expected trace dependent arrows for " + cellReference + ".");
            }
        }
    }
}
