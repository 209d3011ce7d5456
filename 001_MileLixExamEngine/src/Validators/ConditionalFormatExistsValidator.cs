using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;

namespace MileLix.ExamEngine.Validators
{
    /// <summary>
    /// Checks that a range has a conditional-formatting rule of a given kind, through the
    /// shared evaluation of the conditional-format validators.
    /// </summary>
    public class ConditionalFormatExistsValidator : ConditionalFormatValidatorBase
    {
        public override ValidatorType Type => ValidatorType.ConditionalFormatExists;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            // true selects the exists variant of the shared evaluation.
            return Evaluate(excel, rule, true);
        }
    }

    /// <summary>
    /// Checks a range's conditional-formatting rule through the shared evaluation of the
    /// conditional-format validators.
    /// </summary>
    public class ConditionalFormatRuleValidator : ConditionalFormatValidatorBase
    {
        public override ValidatorType Type => ValidatorType.ConditionalFormatRule;

        protected override TaskResult ValidateCore(IExcelBridge excel, ValidatorRule rule)
        {
            // false selects the other variant of the same evaluation.
            return Evaluate(excel, rule, false);
        }
    }
}
