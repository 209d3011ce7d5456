/*
 * Reads Excel application settings over COM and looks up chart details on a worksheet. A rule name
 * is first mapped by the validator to an error-checking option name, and that option is then read
 * from the application's ErrorCheckingOptions object through a switch. Failed reads come back as
 * null instead of throwing. Chart lookup takes the list from GetAllChartInfo and picks one chart
 * by name, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Interfaces;
using Microsoft.Office.Interop.Excel;

using MileLix.ExamEngine.Validators;

namespace MileLix.Launcher.ExcelBridge
{
    /// <summary>
    /// COM-backed implementation of <see cref="IExcelBridge"/>.
    /// </summary>
    public partial class ExcelBridgeService : IExcelBridge
    {
        public bool? GetCalculateBeforeSave()
        {
            // If the property cannot be read or cast, the method returns null, so callers can tell
            // an unknown value from false.
            try { return (bool)App.CalculateBeforeSave; }
            catch (Exception) { return null; }
        }

        public bool IsErrorCheckingRuleEnabled(string ruleName)
        {
            string option = ErrorCheckingRuleValidator.MapRuleName(ruleName);
            // A rule name the validator cannot map counts as disabled, not unknown.
            if (option == null)
                return false;
            // A null result from an unreadable or unlisted option is not equal to true, so it also
            // reports false.
            return GetErrorCheckingOption(option) == true;
        }

        public bool? GetErrorCheckingOption(string optionName)
        {
            // Declared outside the try block so that finally can pass the COM object to
            // ComCleanup.Release even when a read throws.
            dynamic options = null;
            try
            {
                options = App.ErrorCheckingOptions;
                // Names must match exactly, including case; "textdate", for example, falls to
                // default and returns null.
                switch (optionName)
                {
                    case "BackgroundChecking":
                        return (bool)options.BackgroundChecking;
                    case "EvaluateToError":
                        return (bool)options.EvaluateToError;
                    case "TextDate":
                        return (bool)options.TextDate;
                    case "NumberAsText":
                        return (bool)options.NumberAsText;
                    case "InconsistentFormula":
                        return (bool)options.InconsistentFormula;
                    case "OmittedCells":
                        return (bool)options.OmittedCells;
                    case "UnlockedFormulaCells":
                        return (bool)options.UnlockedFormulaCells;
                    case "EmptyCellReferences":
                        return (bool)options.EmptyCellReferences;
                    case "ListDataValidation":
                        return (bool)options.ListDataValidation;
                    case "InconsistentTableFormula":
                        return (bool)options.InconsistentTableFormula;
                    case "MisleadingNumberFormats":
                        return (bool)options.MisleadingNumberFormats;
                    default:
                        return null;
                }
            }
            catch (Exception) { return null; }
            finally { ComCleanup.Release(options); }
        }

        private static string MapChartType(int chartTypeInt)
        {
            return ChartTypeNames.FromInt(chartTypeInt);
        }

        public ChartInfo GetChartInfo(string worksheet, string chartName = null)
        {
            List<ChartInfo> allCharts = GetAllChartInfo(worksheet);
            if (allCharts == null || allCharts.Count == 0)
                return null;
            // With no name given, the first chart in the list is returned.
            if (chartName == null)
                return allCharts[0];
            // Returns null when no chart matches; "chart 1" still matches a chart named "Chart 1".
            return allCharts.FirstOrDefault(c =>
                string.Equals(c.ChartName, chartName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
