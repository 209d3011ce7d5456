using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;

namespace MileLix.Contracts.Interfaces
{
    /// <summary>Grades one validator rule against the workbook behind the bridge.</summary>
    public interface IValidator
    {
        ValidatorType Type { get; }

        TaskResult Validate(IExcelBridge excel, ValidatorRule rule);
    }
}
