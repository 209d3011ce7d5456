/*
 * Checks for a timeline slicer on a date field named by expected.sourceField, using the Excel
 * bridge lookup. An optional expected.timeLevel is compared case-insensitively. A mismatch earns
 * half of rule.Points when partial credit is allowed and fails otherwise. Errors raised by the
 * bridge become a failure carrying the exception message.
 */
using System;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;

namespace MileLix.ExamEngine.Validators
{
    public class TimelineSlicerExistsValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.TimelineSlicerExists;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            // These throw before the try block, so null arguments are not turned into a graded
            // failure.
            if (excel == null) throw new ArgumentNullException(nameof(excel));
            if (rule == null) throw new ArgumentNullException(nameof(rule));

            // A missing or empty sourceField fails the task, not a misconfiguration result.
            var sourceFieldName = GetAdditionalString(rule.Expected, "sourceField", null);
            if (string.IsNullOrEmpty(sourceFieldName))
            {
                return Fail(rule,
                    "No sourceField specified in expected.",
                    "Expected a sourceField name for the timeline slicer.");
            }

            // Null or empty means only existence is graded.
            var expectedTimeLevel = GetAdditionalString(rule.Expected, "timeLevel", null);

            try
            {
                // A null result means no timeline slicer was found for that field.
                var info = excel.GetTimelineSlicerInfo(sourceFieldName);

                if (info == null)
                {
                    return Fail(rule,
                        "No timeline slicer found for date field '" + sourceFieldName + "'.",
                        "Expected a timeline slicer for field '" + sourceFieldName + "'.");
                }

                if (!string.IsNullOrEmpty(expectedTimeLevel))
                {
                    if (string.Equals(info.TimeLevel, expectedTimeLevel, StringComparison.OrdinalIgnoreCase))
                    {
                        return Pass(rule,
                            "Timeline slicer exists for '" + sourceFieldName + "' with time level '" + info.TimeLevel + "'.");
                    }
                    else
                    {
                        // Partial credit is half of rule.Points, and the message keeps both the
                        // actual and the expected level.
                        if (rule.AllowPartialCredit)
                        {
                            return Partial(rule,
                                rule.Points / 2,
                                "Timeline slicer exists for '" + sourceFieldName + "' but time level is '" + info.TimeLevel + "', expected '" + expectedTimeLevel + "'.",
                                "Expected time level '" + expectedTimeLevel + "'.");
                        }
                        return Fail(rule,
                            "Timeline slicer time level is '" + info.TimeLevel + "'.",
                            "Expected time level '" + expectedTimeLevel + "'.");
                    }
                }

                // Reached when no time level was expected.
                return Pass(rule,
                    "Timeline slicer exists for date field '" + sourceFieldName + "'.");
            }
            catch (Exception ex)
            {
                // Any exception from the bridge is graded as a failure, not as an unreadable
                // workbook.
                return Fail(rule,
                    "Error checking timeline slicer for '" + sourceFieldName + "': " + ex.Message,
                    "Expected a timeline slicer for field '" + sourceFieldName + "'.");
            }
        }
    }
}
