/*
 * Reads one named scenario from a sheet of the active Excel workbook through late-bound COM calls
 * and returns its name, changing-cell address, values and comment as a ScenarioInfo. A failure
 * anywhere in the main chain returns null, while failures reading values or the comment only leave
 * those fields null. The COM objects it fetches are released in the finally block, innermost
 * first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using MileLix.Contracts;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Interfaces;

namespace MileLix.Launcher.ExcelBridge
{
    public partial class ExcelBridgeService : IExcelBridge
    {
        public ScenarioInfo? GetScenarioInfo(string worksheet, string scenarioName)
        {
            // These are declared outside the try so the finally block can reach whichever ones
            // were assigned before a failure.
            dynamic? workbook = null;
            dynamic? sheets = null;
            dynamic? sheet = null;
            dynamic? scenarios = null;
            dynamic? scenario = null;
            dynamic? changingCells = null;
            try
            {
                workbook = App.ActiveWorkbook;
                sheets = workbook.Sheets;
                sheet = sheets[worksheet];
                scenarios = sheet.Scenarios();
                scenario = scenarios.Item(scenarioName);
                // If Item throws for an unknown name instead, the outer catch also returns null.
                if (scenario == null) return null;

                changingCells = scenario.ChangingCells;
                string? changingCellsAddress = (changingCells != null) ? (string)changingCells.Address : null;

                string[]? values = null;
                try
                {
                    object rawValues = scenario.Values;
                    // Several changing cells give an array and one cell gives a single value, so
                    // three cells yield three strings and one cell yields a one-element array;
                    // foreach walks the array whatever its lower bound.
                    if (rawValues is System.Array arr)
                    {
                        var list = new List<string>();
                        foreach (var item in arr)
                        {
                            // Null elements stay null so positions still line up with the cells,
                            // and the invariant culture turns 1.5 into "1.5" on any locale.
                            list.Add(item == null ? null : Convert.ToString(item, CultureInfo.InvariantCulture));
                        }
                        values = list.ToArray();
                    }
                    else if (rawValues != null)
                    {
                        values = new[] { Convert.ToString(rawValues, CultureInfo.InvariantCulture) };
                    }
                }
                catch { /* 結果読み取り失敗は無視 */ }

                string? comment = null;
                // A failed comment read leaves comment null without losing the other fields.
                try { comment = (string)scenario.Comment; } catch { }

                return new ScenarioInfo
                {
                    Name = (string)scenario.Name,
                    ChangingCells = changingCellsAddress,
                    Values = values,
                    Comment = comment,
                };
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                ComCleanup.Release(changingCells);
                ComCleanup.Release(scenario);
                ComCleanup.Release(scenarios);
                ComCleanup.Release(sheet);
                ComCleanup.Release(sheets);
                ComCleanup.Release(workbook);
            }
        }
    }
}
