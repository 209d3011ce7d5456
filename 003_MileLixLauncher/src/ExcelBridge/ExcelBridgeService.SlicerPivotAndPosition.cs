using MileLix.Contracts.Interfaces;
using Excel = Microsoft.Office.Interop.Excel;

namespace MileLix.Launcher.ExcelBridge
{
    /// <summary>
    /// Holds the slicer and PivotTable read helpers of the Excel bridge.
    /// </summary>
    public partial class ExcelBridgeService : IExcelBridge
    {
        #region Slicer / PivotTable detail helpers

        /// <summary>
        /// Reads the name of the first PivotTable connected to a slicer cache,
        /// using late binding to avoid type name conflicts from the Excel PIA.
        /// </summary>
        private static string ReadFirstPivotName(dynamic slicerCache)
        {
            // Both locals start as null so the finally block can release whichever COM objects
            // were actually obtained, even when an earlier step throws.
            dynamic pivotTables = null;
            dynamic firstPt = null;
            try
            {
                pivotTables = slicerCache.PivotTables;
                if ((int)pivotTables.Count == 0)
                    return null;
                // COM collections are 1-based, so index 1 is the first PivotTable; index 0 would
                // throw.
                firstPt = pivotTables[1];
                return (string)firstPt.Name;
            }
            catch
            {
                // Any COM or binder failure, such as a disconnected cache, yields null instead of
                // propagating.
                return null;
            }
            finally
            {
                // Release the PivotTable accessor so COM memory is reclaimed.
                ComCleanup.Release(firstPt);
                ComCleanup.Release(pivotTables);
            }
        }

        /// <summary>
        /// Reads the worksheet name and plain cell address of a slicer's top-left cell.
        /// Returns null when unavailable.
        /// </summary>
        private static string ReadSlicerPosition(dynamic slicer, out string worksheet)
        {
            // The out parameter must be assigned on every path, so it stays null if reading the
            // position fails.
            worksheet = null;
            dynamic shape = null;
            dynamic topLeftCell = null;
            dynamic ws = null;
            try
            {
                shape = slicer.Shape;
                topLeftCell = shape.TopLeftCell;
                ws = topLeftCell.Worksheet;
                worksheet = (string)ws.Name;
                return PlainAddress(topLeftCell);
            }
            catch
            {
                return null;
            }
            finally
            {
                // Released in reverse order of acquisition; each intermediate object from the
                // chain holds its own COM reference.
                ComCleanup.Release(ws);
                ComCleanup.Release(topLeftCell);
                ComCleanup.Release(shape);
            }
        }

        #endregion
    }
}
