/*
 * Reads the address of the cell under a chart's top-left or bottom-right corner, giving null on
 * any failure and releasing the cell object afterward.
 */
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Interfaces;

namespace MileLix.Launcher.ExcelBridge
{
    public partial class ExcelBridgeService : IExcelBridge
    {
        private static string ReadAnchorCell(dynamic chartObj, bool topLeft)
        {
            // Declared before the try so the finally block can release whatever anchor was
            // fetched.
            dynamic anchor = null;
            try
            {
                anchor = topLeft ? chartObj.TopLeftCell : chartObj.BottomRightCell;
                return anchor != null ? (string)PlainAddress(anchor) : null;
            }
            catch { return null; }
            finally { ComCleanup.Release(anchor); }
        }
    }
}
