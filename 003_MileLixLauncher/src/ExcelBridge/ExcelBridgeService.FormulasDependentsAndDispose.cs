using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Interfaces;
using Excel = Microsoft.Office.Interop.Excel;

namespace MileLix.Launcher.ExcelBridge
{
    public partial class ExcelBridgeService : IExcelBridge
    {
        /// <summary>
        /// Tracing is on only when the variable is exactly "1".
        /// </summary>
        private static readonly bool ComTraceEnabled =
            string.Equals(
                Environment.GetEnvironmentVariable("CERTREADY_COM_TRACE"),
                "1",
                StringComparison.Ordinal);

        #region Excel Application Area

        public object[,] GetRangeFormulas(string worksheet, string range)
        {
            dynamic rangeObj = null, workbookObj = null, sheetObj = null;
            try
            {
                rangeObj = GetRange(worksheet, range, out sheetObj, out workbookObj);
                if (rangeObj == null)
                    return null;

                // Formula2 includes spilled-array formulas that Formula omits.
                // Where Formula2 fails or yields nothing, fall back to Formula.
                object raw = null;
                try { raw = rangeObj.Formula2; }
                catch (Exception)
                {
                    raw = null;
                }
                // A DBNull or null from Formula2 is treated like a failure and retried through
                // Formula.
                if (raw == null || raw is DBNull)
                    raw = rangeObj.Formula;

                // Interop returns multi-cell values as 1-based arrays; callers index from 0, e.g.
                // a 2x3 range becomes [0..1, 0..2].
                if (raw is object[,] arr2)
                    return NormalizeTo0Based(arr2);

                // A single cell yields a scalar, so it is wrapped in a 1x1 array to give callers
                // one shape; a non-string value becomes an empty string.
                object[,] single = new object[1, 1];
                single[0, 0] = raw as string ?? string.Empty;
                return single;
            }
            catch (Exception)
            {
                // Any COM failure is reported as null, the same as a range that could not be
                // resolved.
                return null;
            }
            finally
            {
                // The sheet and workbook fetched by GetRange are released as well as the range,
                // because unreleased COM references can keep Excel objects alive.
                ComCleanup.Release(rangeObj);
                ComCleanup.Release(sheetObj);
                ComCleanup.Release(workbookObj);
            }
        }

        public bool HasTraceDependents(string worksheet, string cellRef)
        {
            // towardPrecedent: false selects dependents rather than precedents.
            return HasTraceArrow(worksheet, cellRef, towardPrecedent: false);
        }

        #endregion

        #region Shared-source (copy) mode

        /// <summary>
        /// One opened snapshot of the scoring source: its path, workbook name,
        /// full name and the source file timestamp the snapshot was taken from.
        /// </summary>
        private sealed class SharedCopy
        {
            public string Path;
            public string WorkbookName;
            public string FullName;
            public DateTime? FileTimeUtc;
        }

        /// <summary>
        /// Disposable shared-copy scope, alive for the duration of one injection
        /// or evaluation run. The shared snapshot is dropped when the outermost
        /// scope disposes. Scopes nest; only the outermost disposal releases.
        /// </summary>
        private sealed class SharedCopyScope : IDisposable
        {
            private ExcelBridgeService _owner;

            public SharedCopyScope(ExcelBridgeService owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                // Clearing the owner first makes a second Dispose of the same scope a no-op, so
                // the counter is decremented at most once per scope.
                var owner = _owner;
                _owner = null;
                if (owner == null)
                    return;
                // Only the outermost scope reaches zero and drops the shared copy; inner disposals
                // just decrement the count.
                if (--owner._sharedCopyScopes > 0)
                    return;

                // Pins the counter at zero before dropping, so an extra decrement can never leave
                // it negative.
                owner._sharedCopyScopes = 0;
                owner.DropSharedCopy();
            }
        }

        #endregion

        #region Data helpers

        private sealed class RegionScan
        {
            public string TableName;
            public bool HeaderDetected;
            public int HeaderRow;
            public int FirstDataRow;
            public int LastRow;
            public int FirstColumn;
            public int LastColumn;
            public List<string> Headers = new List<string>();
        }

        private sealed class SubtotalCell
        {
            public int Column;
            public int Function;
            public int StartRow;
            public int EndRow;
        }

        #endregion
    }
}
