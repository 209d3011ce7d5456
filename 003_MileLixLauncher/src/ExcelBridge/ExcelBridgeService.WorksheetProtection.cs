/*
 * Reads worksheet protection details from the active Excel workbook through late-bound COM calls.
 * Both methods resolve the sheet with GetSheet and turn any exception into a neutral result:
 * false, or an empty array. Every COM object they obtain is released in finally blocks, inner
 * objects before the objects they came from.
 */
#nullable disable
using System;
using Newtonsoft.Json;
using MileLix.Contracts.Interfaces;
using MileLix.Contracts.DTOs;

namespace MileLix.Launcher.ExcelBridge
{
    public partial class ExcelBridgeService : IExcelBridge
    {
        public bool IsWorksheetProtected(string worksheetName)
        {
            dynamic workbook = null, sheet = null;
            try
            {
                workbook = App.ActiveWorkbook;
                if (workbook == null) return false;
                sheet = GetSheet(workbook, worksheetName);
                // Any failure, such as an unknown sheet name, also yields false, so false does not
                // distinguish an unprotected sheet from one that could not be read.
                return (bool)sheet.ProtectContents;
            }
            catch (Exception) { return false; }
            finally { ComCleanup.Release(sheet); ComCleanup.Release(workbook); }
        }

        public AllowEditRangeInfo[] GetAllowEditRanges(string worksheetName)
        {
            dynamic workbook = null, sheet = null, protection = null, allowRanges = null;
            try
            {
                workbook = App.ActiveWorkbook;
                if (workbook == null) return new AllowEditRangeInfo[0];

                sheet = GetSheet(workbook, worksheetName);
                protection = sheet.Protection;
                allowRanges = protection.AllowEditRanges;

                int count = (int)allowRanges.Count;
                var ranges = new AllowEditRangeInfo[count];

                // The COM collection is 1-based, so item i fills slot i - 1; a count of 3 fills
                // slots 0 to 2.
                for (int i = 1; i <= count; i++)
                {
                    dynamic allowRange = null;
                    dynamic rng = null;
                    // The per-item objects are released on each pass. An exception still reaches
                    // the outer catch, which discards the partial array and returns an empty one.
                    try
                    {
                        allowRange = allowRanges[i];
                        rng = allowRange.Range;
                        // HasPassword is left null because this code does not read password state.
                        ranges[i - 1] = new AllowEditRangeInfo
                        {
                            Title = (string)allowRange.Title,
                            RangeAddress = (string)rng.Address,
                            HasPassword = null
                        };
                    }
                    finally { ComCleanup.Release(rng); ComCleanup.Release(allowRange); }
                }

                return ranges;
            }
            catch (Exception) { return new AllowEditRangeInfo[0]; }
            finally { ComCleanup.Release(allowRanges); ComCleanup.Release(protection); ComCleanup.Release(sheet); ComCleanup.Release(workbook); }
        }
    }
}
