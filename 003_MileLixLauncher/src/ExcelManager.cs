using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using MileLix.Launcher.ExcelBridge;
using Excel = Microsoft.Office.Interop.Excel;

namespace MileLix.Launcher
{
    /// <summary>What <see cref="ExcelManager.CheckReady"/> finds.</summary>
    public enum ExcelReadiness
    {
        Ready,
        /// <summary>Excel runs but takes no calls (a cell is being edited or a dialog box is open).</summary>
        Busy,
        NotRunning
    }

    /// <summary>What <see cref="ExcelManager.SaveWorkbook"/> did.</summary>
    public enum WorkbookSaveResult
    {
        Saved,
        Failed,
        /// <summary>The workbook is not open in Excel, so there was nothing to save.</summary>
        NotOpen
    }

    /// <summary>
    /// Owns the Excel application the launcher drives: starts it or attaches to a running one,
    /// opens, saves, activates and closes the exam's workbooks, and places Excel's window.
    /// </summary>
    public class ExcelManager
    {
        // Excel's XlWindowState values.
        private const int XlMinimized = -4140;
        private const int XlNormal = -4143;

        private dynamic _app;
        private ExcelBridgeService _bridge;
        private string _projectWorkbookName;
        // Full paths of the workbooks this program opened; only these are ever closed by it.
        private readonly List<string> _ownedWorkbooks = new List<string>();
        private readonly List<string> _auxiliaryWorkbooks = new List<string>();

        private static void Log(string message) { LauncherLog.Write(message); }

        /// <summary>
        /// True while an Excel application is held and still answers; one that went away is
        /// dropped. A busy Excel still counts as running.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                if (_app == null) return false;
                return CheckReady() != ExcelReadiness.NotRunning;
            }
        }

        /// <summary>True when the held application was already running, not started by this program.</summary>
        public bool AttachedToExistingExcel { get; private set; }

        public object ApplicationObject => _app;

        /// <summary>The application's DisplayAlerts value from before it was turned off, once it was read.</summary>
        public bool? OriginalDisplayAlerts { get; private set; }

        /// <summary>The bridge the validators read the project workbook through; null while Excel is not running.</summary>
        public ExcelBridgeService Bridge => _bridge;

        public ExcelReadiness CheckReady()
        {
            if (_app == null) return ExcelReadiness.NotRunning;
            // A probe must not wait for a busy Excel: the answer is wanted now.
            using (OleMessageFilter.LimitRetry(0))
            {
                try
                {
                    return (bool)_app.Ready ? ExcelReadiness.Ready : ExcelReadiness.Busy;
                }
                catch (Exception ex)
                {
                    if (ComErrors.IsBusy(ex)) return ExcelReadiness.Busy;
                    // Excel was closed or crashed; the next EnsureExcel acquires a new one.
                    Log("[Excel] Excel no longer answers: " + ex.Message);
                    Forget();
                    return ExcelReadiness.NotRunning;
                }
            }
        }

        /// <summary>
        /// Makes sure an Excel application is held: attaches to a running Excel, or starts one,
        /// and keeps its alerts off. Throws when Excel cannot be started.
        /// </summary>
        public void EnsureExcel()
        {
            if (!IsRunning)
            {
                object app = null;
                bool attached = false;
                try
                {
                    app = Marshal.GetActiveObject("Excel.Application");
                    attached = app != null;
                }
                catch (Exception)
                {
                    // No Excel is running (or attaching is not possible here): one is started.
                }
                if (app == null) app = new Excel.Application();

                _app = app;
                AttachedToExistingExcel = attached;
                OriginalDisplayAlerts = (bool)_app.DisplayAlerts;
                // Workbooks opened in an Excel that went away are gone with it.
                _ownedWorkbooks.Clear();
                _auxiliaryWorkbooks.Clear();
                _bridge = new ExcelBridgeService(app) { ProjectWorkbookName = _projectWorkbookName };
                Log("[Excel] " + (attached ? "Attached to the running Excel" : "Started Excel")
                    + " (DisplayAlerts was " + OriginalDisplayAlerts + ")");
                ExamEnvironment.Shared.OnExcelAcquired(app);
            }
            // Set on every call: ending an exam restores the original value.
            _app.DisplayAlerts = false;
        }

        /// <summary>Marks the workbook the bridge grades; null detaches it.</summary>
        public void SetProjectWorkbook(string name)
        {
            _projectWorkbookName = name;
            if (_bridge != null) _bridge.ProjectWorkbookName = name;
        }

        /// <summary>Opens a workbook read-write (or finds it already open) and makes it active. Throws when it cannot.</summary>
        public void OpenWorkbook(string path)
        {
            EnsureExcel();
            dynamic wbs = null, wb = null;
            try
            {
                // A workbook already open from this path is used as it is: opening it again
                // could revert it.
                wb = FindWorkbook(Path.GetFileName(path));
                if (wb == null || !SamePath((string)wb.FullName, path))
                {
                    ComCleanup.Release(wb);
                    wb = null;
                    wbs = _app.Workbooks;
                    wb = WorkbookOpener.OpenWithoutPrompts(wbs, path, readOnly: false);
                }
                wb.Activate();
                if (!_ownedWorkbooks.Contains(FullPath(path))) _ownedWorkbooks.Add(FullPath(path));
            }
            finally
            {
                ComCleanup.Release(wb);
                ComCleanup.Release(wbs);
            }
        }

        /// <summary>
        /// Opens a reference workbook read-only. Refuses, with the reason, when another workbook
        /// of the same name is open in Excel, or when Excel cannot open it.
        /// </summary>
        public bool OpenAuxiliaryWorkbook(string path, out string refusal)
        {
            refusal = null;
            dynamic wbs = null, wb = null;
            try
            {
                EnsureExcel();
                wb = FindWorkbook(Path.GetFileName(path));
                if (wb != null && !SamePath((string)wb.FullName, path))
                {
                    refusal = "another workbook named '" + Path.GetFileName(path) + "' is already open in Excel";
                    return false;
                }
                if (wb == null)
                {
                    wbs = _app.Workbooks;
                    wb = WorkbookOpener.OpenWithoutPrompts(wbs, path, readOnly: true);
                }
                if (!_auxiliaryWorkbooks.Contains(FullPath(path))) _auxiliaryWorkbooks.Add(FullPath(path));
                return true;
            }
            catch (Exception ex)
            {
                refusal = ex.Message;
                return false;
            }
            finally
            {
                ComCleanup.Release(wb);
                ComCleanup.Release(wbs);
            }
        }

        /// <summary>Saves the open workbook at this path. NotOpen when Excel does not have it open.</summary>
        public WorkbookSaveResult SaveWorkbook(string path, out string reason)
        {
            reason = null;
            if (_app == null) return WorkbookSaveResult.NotOpen;
            dynamic wb = null;
            try
            {
                wb = FindWorkbook(Path.GetFileName(path));
                // A workbook of the same name from another folder is not this one.
                if (wb == null || !SamePath((string)wb.FullName, path)) return WorkbookSaveResult.NotOpen;
                wb.Save();
                return WorkbookSaveResult.Saved;
            }
            catch (Exception ex)
            {
                if (ComErrors.IsDisconnected(ex))
                {
                    Forget();
                    return WorkbookSaveResult.NotOpen;
                }
                reason = ComErrors.IsBusy(ex)
                    ? "Excel is busy (a cell is being edited or a dialog box is open)."
                    : "Excel could not save the workbook: " + ex.Message;
                return WorkbookSaveResult.Failed;
            }
            finally
            {
                ComCleanup.Release(wb);
            }
        }

        /// <summary>
        /// Closes the workbook at this path. True when it is closed, including when it was not
        /// open; false when Excel would not close it.
        /// </summary>
        public bool CloseWorkbook(string path, bool save)
        {
            if (_app == null) return true;
            dynamic wb = null;
            try
            {
                wb = FindWorkbook(Path.GetFileName(path));
                if (wb != null && SamePath((string)wb.FullName, path)) wb.Close(save);
                _ownedWorkbooks.Remove(FullPath(path));
                _auxiliaryWorkbooks.Remove(FullPath(path));
                return true;
            }
            catch (Exception ex)
            {
                if (ComErrors.IsDisconnected(ex))
                {
                    Forget();
                    return true;
                }
                Log("[Excel] Could not close '" + path + "': " + ex.Message);
                return false;
            }
            finally
            {
                ComCleanup.Release(wb);
            }
        }

        /// <summary>Closes, without saving, the reference workbooks; false when one stayed open.</summary>
        public bool CloseAuxiliaryWorkbooks()
        {
            bool all = true;
            foreach (var path in _auxiliaryWorkbooks.ToArray())
                all &= CloseWorkbook(path, false);
            return all;
        }

        /// <summary>Closes, without saving, every workbook this program opened.</summary>
        public void CloseAppOwnedWorkbooks()
        {
            CloseAuxiliaryWorkbooks();
            foreach (var path in _ownedWorkbooks.ToArray())
                CloseWorkbook(path, false);
        }

        public bool ActivateWorkbook(string name)
        {
            return _bridge != null && _bridge.ActivateWorkbook(name);
        }

        public string GetActiveWorkbookName()
        {
            if (_app == null) return null;
            dynamic wb = null;
            try
            {
                wb = _app.ActiveWorkbook;
                return wb == null ? null : (string)wb.Name;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                ComCleanup.Release(wb);
            }
        }

        /// <summary>Recalculates the open workbooks, so formulas reflect the latest inputs.</summary>
        public void ForceCalculate()
        {
            if (_app == null) return;
            try { _app.Calculate(); }
            catch (Exception ex) { Log("[Excel] Calculate failed: " + ex.Message); }
        }

        public void MinimizeExcel()
        {
            if (_app == null) return;
            try { _app.WindowState = XlMinimized; }
            catch (Exception ex) { Log("[Excel] Minimize failed: " + ex.Message); }
        }

        /// <summary>Shows Excel's window and brings it out of the minimized or maximized state.</summary>
        public void RestoreExcel()
        {
            if (_app == null) return;
            try
            {
                _app.Visible = true;
                if ((int)_app.WindowState != XlNormal) _app.WindowState = XlNormal;
            }
            catch (Exception ex) { Log("[Excel] Restore failed: " + ex.Message); }
        }

        /// <summary>Places Excel's window on the given screen rectangle (pixels; Excel takes points).</summary>
        public void PositionExcelWindow(int left, int top, int width, int height)
        {
            if (_app == null) return;
            try
            {
                double pointsPerPixel;
                using (var screen = Graphics.FromHwnd(IntPtr.Zero)) pointsPerPixel = 72.0 / screen.DpiX;
                // Only a window in the normal state can be moved and sized.
                if ((int)_app.WindowState != XlNormal) _app.WindowState = XlNormal;
                _app.Left = left * pointsPerPixel;
                _app.Top = top * pointsPerPixel;
                _app.Width = width * pointsPerPixel;
                _app.Height = height * pointsPerPixel;
            }
            catch (Exception ex) { Log("[Excel] Placing the window failed: " + ex.Message); }
        }

        /// <summary>
        /// Closes what this program opened and lets Excel go: an Excel this program started is
        /// quit when no other workbook is open in it; otherwise its alerts are put back and it
        /// stays open.
        /// </summary>
        public void Shutdown()
        {
            if (_app == null) return;
            try
            {
                CloseAppOwnedWorkbooks();
                if (_app == null) return;
                if (!AttachedToExistingExcel && (int)_app.Workbooks.Count == 0)
                {
                    _app.Quit();
                }
                else
                {
                    if (OriginalDisplayAlerts.HasValue) _app.DisplayAlerts = OriginalDisplayAlerts.Value;
                    _app.Visible = true;
                }
            }
            catch (Exception ex)
            {
                Log("[Excel] Shutdown: " + ex.Message);
            }
            finally
            {
                Forget();
            }
        }

        /// <summary>The open workbook with this name (released by the caller), or null.</summary>
        private dynamic FindWorkbook(string name)
        {
            dynamic wbs = null;
            try
            {
                wbs = _app.Workbooks;
                int count = (int)wbs.Count;
                for (int i = 1; i <= count; i++)
                {
                    dynamic wb = null;
                    bool found = false;
                    try
                    {
                        wb = wbs[i];
                        found = string.Equals((string)wb.Name, name, StringComparison.OrdinalIgnoreCase);
                        if (found) return wb;
                    }
                    finally
                    {
                        if (!found) ComCleanup.Release(wb);
                    }
                }
                return null;
            }
            finally
            {
                ComCleanup.Release(wbs);
            }
        }

        private static string FullPath(string path) => Path.GetFullPath(path);

        private static bool SamePath(string a, string b)
        {
            return string.Equals(FullPath(a), FullPath(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Drops the held application and everything that belonged to it.</summary>
        private void Forget()
        {
            ComCleanup.Release((object)_app);
            _app = null;
            _bridge = null;
            _ownedWorkbooks.Clear();
            _auxiliaryWorkbooks.Clear();
        }
    }
}
