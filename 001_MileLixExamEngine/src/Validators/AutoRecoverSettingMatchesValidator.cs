/*
 * Compares the application's AutoRecover interval, in minutes, with the minutes a rule expects,
 * passing only on an exact match.
 */
using System;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Checks the AutoRecover interval (in minutes) against the expected value.
    /// </summary>
    public class AutoRecoverSettingMatchesValidator : ValidatorBase
    {
        public override ValidatorType Type => ValidatorType.AutoRecoverSettingMatches;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            // Accept the expected value either in `autoRecoverMinutes` or in the
            // generic `value` field so rule authors can use either convention.
            int? expectedMinutes = rule.Expected?.AutoRecoverMinutes;
            if (!expectedMinutes.HasValue)
            {
                var val = rule.Expected?.Value;
                // The fallback value must be a whole number: 10 or 10.0 gives 10, while 10.5 or a
                // non-numeric value leaves no expectation.
                if (TryToDouble(val, out var parsed) && Math.Abs(parsed - Math.Round(parsed)) < 1e-9)
                    expectedMinutes = (int)Math.Round(parsed);
            }

            if (!expectedMinutes.HasValue)
                return NoCheckableExpectation(rule, "autoRecoverMinutes (or a numeric value)");

            var expectedText = string.Format("Expected AutoRecover interval: {0} minutes.", expectedMinutes.Value);

            try
            {
                int actualMinutes = excel.GetAutoRecoverInterval();
                // A negative reading means the bridge could not supply the interval, so it is
                // reported as unreadable rather than compared.
                if (actualMinutes < 0)
                    return CouldNotRead(rule, "the AutoRecover interval", expectedText);

                if (actualMinutes == expectedMinutes.Value)
                    return Pass(rule, string.Format("AutoRecover interval is {0} minutes, matches expected.", actualMinutes));

                return Fail(rule, string.Format("AutoRecover interval is {0} minutes.", actualMinutes), expectedText);
            }
            catch (Exception ex)
            {
                // An exception here is graded as a failure carrying the error message, not as an
                // unreadable setting.
                return Fail(rule, "Error reading AutoRecover setting: " + ex.Message, expectedText);
            }
        }
    }
}
