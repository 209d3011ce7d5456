using System;
using MileLix.Contracts.Interfaces;
using Microsoft.Office.Interop.Excel;

namespace MileLix.Launcher.ExcelBridge
{
    /// <summary>
    /// Excel implementation of IExcelBridge. Accepts the live Excel Application
    /// either statically typed (Microsoft.Office.Interop.Excel.Application) or as
    /// a late-bound object that is driven through dynamic calls.
    /// </summary>
    public partial class ExcelBridgeService : IExcelBridge
    {
        private readonly Application _app;   // typed reference (null when the late-bound object cannot be cast)
        private readonly object _dynApp;     // live Excel Application context (typed or late-bound)
        private int _sharedCopyScopes;
        private SharedCopy _sharedCopy;
        /// <summary>
        /// Upper bound on the number of cells a scan visits.
        /// </summary>
        private const long MaxScanCells = 2000000;
        /// <summary>
        /// Upper bound on the number of outline lines produced.
        /// </summary>
        private const int MaxOutlineLines = 5000;

        public ExcelBridgeService(Application application)
        {
            _app = application ?? throw new ArgumentNullException("application");
            _dynApp = application;
        }

        public ExcelBridgeService(object dynamicApp)
        {
            if (dynamicApp == null) throw new ArgumentNullException("dynamicApp");
            _dynApp = dynamicApp;
            // A failed cast leaves _app null, so App falls back to the late-bound object and every
            // call goes through dynamic dispatch.
            try { _app = (Application)dynamicApp; } catch { _app = null; }
        }

        /// <summary>
        /// Prefers the typed reference when the cast succeeded; both paths are then used through
        /// dynamic calls.
        /// </summary>
        private dynamic App { get { return _app != null ? (object)_app : _dynApp; } }

        /// <summary>
        /// Name of the workbook this exam project drives (e.g. "Data_Structured_excel.xlsx").
        /// When set, GetProjectWorkbook resolves this workbook by name; when null/blank it
        /// falls back to the active workbook.
        /// </summary>
        public string ProjectWorkbookName { get; set; }

        /// <summary>
        /// Resolve the workbook this exam project owns. Matches by name against the open
        /// Workbooks collection (e.g. "Data_Structured_excel.xlsx"). Falls back to the
        /// active workbook ONLY when no ProjectWorkbookName is configured.
        /// Returns null when the configured workbook is not open (caller must handle).
        /// </summary>
        private object GetProjectWorkbook()
        {
            var want = ProjectWorkbookName;
            if (string.IsNullOrWhiteSpace(want))
            {
                // This reference is not released here; the caller owns it, and it can be null when
                // no workbook is open.
                return ((dynamic)App).ActiveWorkbook;   // no project context: fall back
            }
            object wbs = null;
            try
            {
                wbs = ((dynamic)App).Workbooks;
                int count = (int)((dynamic)wbs).Count;
                // Excel collections are 1-based, so the loop runs from 1 to Count inclusive.
                for (int i = 1; i <= count; i++)
                {
                    object wb = null;
                    bool retained = false;
                    try
                    {
                        wb = ((dynamic)wbs)[i];
                        // Name comparison ignores case, so "data.xlsx" and "DATA.XLSX" match the
                        // same workbook.
                        if (string.Equals((string)((dynamic)wb).Name, want,
                                          StringComparison.OrdinalIgnoreCase))
                        {
                            retained = true;
                            // The outer finally still releases the Workbooks collection, but not
                            // this workbook, which the caller now owns and must release.
                            return wb;
                        }
                    }
                    finally
                    {
                        // A matched workbook is handed to the caller unreleased; every other item
                        // fetched during the scan is released here so Excel does not keep the
                        // reference alive.
                        if (!retained) ComCleanup.Release(wb);
                    }
                }
                // Returning null here, rather than the active workbook, keeps a configured project
                // from silently acting on some other open workbook.
                return null;   // configured workbook isn't open
            }
            finally
            {
                ComCleanup.Release(wbs);
            }
        }

        /// <summary>Human-readable reason the project workbook is unavailable.</summary>
        private string ProjectWorkbookMissing()
        {
            return string.IsNullOrWhiteSpace(ProjectWorkbookName)
                ? "no active workbook"
                : "the project workbook '" + ProjectWorkbookName + "' is not open";
        }

        public void OpenWorkbook(string path)
        {
            object wbs = null, openedWorkbook = null;
            try
            {
                wbs = ((dynamic)App).Workbooks;
                // The workbook is opened read-write; its handle is not kept, only released in the
                // finally block.
                openedWorkbook = WorkbookOpener.OpenWithoutPrompts((dynamic)wbs, path, readOnly: false);
            }
            catch (Exception)
            {
                // Best-effort open only; failures are swallowed so Excel never crashes the host.
            }
            finally
            {
                // Release the returned workbook and the workbooks collection.
                ComCleanup.Release(openedWorkbook);
                ComCleanup.Release(wbs);
            }
        }

        /// <summary>True when the workbook is closed, or none was open; false when Excel would not close or save it.</summary>
        public bool CloseWorkbook(bool save)
        {
            object wb = null;
            try
            {
                wb = GetProjectWorkbook();
                // Close is skipped when no workbook is active, so the call then does nothing.
                if (wb != null) ((dynamic)wb).Close(save);
                return true;
            }
            catch (Exception)            // never let Excel crash the host
            {
                return false;
            }
            finally
            {
                ComCleanup.Release(wb);
            }
        }

        /// <summary>True when the workbook was saved; false when none is open or Excel could not save it.</summary>
        public bool SaveWorkbook()
        {
            object wb = null;
            try
            {
                wb = GetProjectWorkbook();
                if (wb == null) return false;
                ((dynamic)wb).Save();
                return true;
            }
            catch (Exception)            // never let Excel crash the host
            {
                return false;
            }
            finally
            {
                ComCleanup.Release(wb);
            }
        }
    }
}
