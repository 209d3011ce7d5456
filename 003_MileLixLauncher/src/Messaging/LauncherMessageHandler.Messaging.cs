using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MileLix.Contracts.Interfaces;

namespace MileLix.Launcher.Messaging
{
    public partial class LauncherMessageHandler
    {
        // =================================================================
        // Project supporting content (source files, validation environment)
        // =================================================================

        /// <summary>
        /// Copies a project's source files from the content package into the
        /// session directory. Source files are single per project and shared by
        /// several tasks, so the copies live in the session directory rather than
        /// being erased with each task's working copy.
        ///
        /// It never overwrites a workbook's copy, which carries the student's work,
        /// and it leaves an existing copy standing: only a missing one is created.
        /// </summary>
        private void CopySourceFiles(int projectIndex)
        {
            var sources = _contentReader.GetSourceFiles(_examId, ProjectId(projectIndex));
            // No source files means nothing to report; the UI is only told when at least one copy
            // failed.
            if (sources.Count == 0) return;

            var skipped = new List<string>();
            foreach (var src in sources)
            {
                var fileName = Path.GetFileName(src);
                var why = EnsureSourceCopy(src);
                if (why != null)
                {
                    skipped.Add(fileName + ": " + why + ".");
                    GradeLog("[Source] Source file '" + fileName + "' of project '"
                        + ProjectId(projectIndex) + "' not copied: " + why);
                }
            }

            if (skipped.Count > 0)
            {
                // All failures go out in one message rather than one per file.
                _sendToUi("error", new
                {
                    title = "A file for this project could not be copied.",
                    detail = string.Join(" ", skipped)
                        + " Switch to another project and back to try again."
                });
            }
        }

        /// <summary>
        /// Puts down the copy of a source file without disturbing one a workbook
        /// already has there.
        /// </summary>
        /// <returns>Null when a copy now exists; otherwise why it could not be made.</returns>
        private string EnsureSourceCopy(string source)
        {
            var fileName = Path.GetFileName(source);
            var copy = Path.Combine(_sessionDir, fileName);

            for (var wi = 0; wi < _projects.Length; wi++)
            {
                // Checked before any file access: a source file whose name matches any project's
                // working copy would overwrite or stand for the student's workbook, so it is
                // refused even when no copy exists yet.
                if (string.Equals(WorkingCopyName(wi), fileName, StringComparison.OrdinalIgnoreCase))
                    return string.Format("its file name is the same as the workbook of project {0}, which is never overwritten", wi + 1);
            }

            try
            {
                // An existing copy is kept as it is, so a source the student has changed during
                // the project survives reopening; DeleteSourceCopies removes copies on restart.
                if (File.Exists(copy)) return null;

                // Overwrite is false; if another process creates the file between the check and
                // the copy, the copy throws and the reason is reported instead.
                File.Copy(source, copy, false);
                var attrs = File.GetAttributes(copy);
                // Content packages may ship files read-only; the flag is cleared so Excel can open
                // and save the copy.
                if ((attrs & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(copy, attrs & ~FileAttributes.ReadOnly);
                GradeLog("[Source] Copied source file into the session: " + copy);
                return null;
            }
            catch (Exception ex)
            {
                // The exception message is carried into the UI text so the student sees why.
                return "it could not be copied into the session folder (" + ex.Message + ")";
            }
        }

        /// <summary>
        /// Removes a project's source file copies from the session directory, so
        /// the next open starts from the pristine files. A copy that cannot be
        /// removed is logged and the existing copy is reused.
        /// </summary>
        private void DeleteSourceCopies(int projectIndex)
        {
            if (_sessionDir == null) return;
            var pid = ProjectId(projectIndex);
            var sources = _contentReader.GetSourceFiles(_examId, pid);

            foreach (var src in sources)
            {
                var fileName = Path.GetFileName(src);
                var copy = Path.Combine(_sessionDir, fileName);

                // A workbook's copy carries the student's work; never delete it.
                if (_workingCopyNames.Values.Any(n =>
                        string.Equals(n, Path.GetFileName(copy), StringComparison.OrdinalIgnoreCase)))
                    continue;

                try
                {
                    // Failure is not fatal: EnsureSourceCopy later sees the existing file and
                    // keeps it.
                    if (File.Exists(copy)) File.Delete(copy);
                }
                catch (Exception ex)
                {
                    GradeLog("[Restart] Could not delete source file copy '" + copy + "' (the existing copy is reused): " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Removes the exported files a project's tasks produce beside its
        /// workbook. A file's name is read from the exam's own validator
        /// definitions, and only those exact names are matched; the session
        /// files and the workbooks are never touched.
        /// </summary>
        private void DeleteExportedFiles(int projectIndex, string workingCopy)
        {
            if (_sessionDir == null || _projects == null) return;

            var names = new List<string>();
            foreach (dynamic task in ProjectTasks(projectIndex))
            {
                object[] validators = null;
                try
                {
                    // Validators are read dynamically; a task without them, or with another shape,
                    // yields no names.
                    validators = task.validators as object[];
                }
                catch
                {
                }

                foreach (dynamic v in validators ?? new object[0])
                {
                    try
                    {
                        string type = v.type as string;
                        object expected = v.expected;
                        // FileNameOf returns null for validator types that produce no exported
                        // file.
                        string name = ExportedFileCleanup.FileNameOf(type, expected);
                        if (name != null) names.Add(name);
                    }
                    catch (Exception ex)
                    {
                        GradeLog("[Restart] Could not read a validator of project '"
                            + ProjectId(projectIndex) + "' for exported files: " + ex.Message);
                    }
                }
            }
            // Nothing to delete and no directory is scanned when no validator names a file.
            if (names.Count == 0) return;

            // Session files and every project's workbook names, both template and recorded, are
            // exempt, so an export name that matches one of them never deletes it.
            var exempt = new List<string> { SessionFileName, SessionLockFileName };
            for (var wi = 0; wi < _projects.Length; wi++) exempt.Add(WorkingCopyName(wi));
            exempt.AddRange(_workingCopyNames.Values);

            ExportedFileCleanup.DeleteExports(
                Path.GetDirectoryName(workingCopy), _sessionDir, names, exempt, GradeLog);
        }

        // =================================================================
        // Auxiliary (reference) workbooks
        // =================================================================

        /// <summary>
        /// Closes every auxiliary workbook any exam project opened. A failure is
        /// logged; the remaining workbooks are closed with the exam.
        /// </summary>
        private void CloseAuxiliaryWorkbooks(string reason)
        {
            if (!_excelManager.CloseAuxiliaryWorkbooks())
                GradeLog("[Aux] Some reference workbooks could not be closed (" + reason
                    + "); they are closed with the exam");
        }

        /// <summary>
        /// Removes the copies of a project's auxiliary workbooks from the session,
        /// so a restarted project does not grade against stale copies.
        /// </summary>
        private void DeleteAuxiliaryCopies(int projectIndex)
        {
            if (_sessionDir == null) return;

            var names = _contentReader.GetAuxiliaryWorkbooks(_examId, ProjectId(projectIndex));
            foreach (var name in names)
            {
                // Only the file name is kept, so a content path cannot point outside the session
                // directory.
                var copy = Path.Combine(_sessionDir, Path.GetFileName(name));

                // A workbook's copy carries the student's work; never delete it.
                if (_workingCopyNames.Values.Any(n =>
                        string.Equals(n, Path.GetFileName(copy), StringComparison.OrdinalIgnoreCase)))
                    continue;

                try
                {
                    if (File.Exists(copy)) File.Delete(copy);
                }
                catch (Exception ex)
                {
                    GradeLog("[Restart] Could not delete reference workbook copy '" + copy
                        + "' (the existing copy is reused): " + ex.Message);
                }
            }
        }

        // =================================================================
        // Per-project validation environment
        // =================================================================

        /// <summary>
        /// Applies a project's validation environment to Excel, called right after
        /// a working copy has been opened.
        ///
        /// First open (<paramref name="firstOpen"/>): apply the exam's baseline,
        /// then the project's own baseline when there is one.
        ///
        /// Re-open (crash recovery, restart): re-apply the settings captured for
        /// the project earlier, so the environment follows the project.
        ///
        /// Never fatal: a settings failure is logged and grading carries on.
        /// </summary>
        private void ApplyProjectSettingsOnOpen(int projectIndex, bool firstOpen)
        {
            var app = _excelManager.ApplicationObject;
            if (app == null) return;
            var pid = ProjectId(projectIndex);

            try
            {
                // A first open starts from baselines; the exam baseline comes first so the project
                // baseline can override it.
                if (firstOpen)
                {
                    _environment.ApplyBaselineSettings(app, "exam baseline for project '" + pid + "' (first open)");

                    var projectBaseline = _contentReader.GetAppSettingsBaseline(_examId, pid);
                    if (projectBaseline != null)
                        _environment.ApplyProjectBaseline(app, projectBaseline, pid);
                }
                else if (_projectAppSettings.TryGetValue(projectIndex, out var saved))
                {
                    _environment.ApplyAnswerSettings(app, saved, "saved settings of project '" + pid + "' (re-open)");
                }
                else
                {
                    // Nothing is applied, so Excel keeps whatever the previously open project
                    // left.
                    GradeLog("[Env] Project '" + pid + "' re-opened with no saved settings — current values kept");
                }
            }
            catch (Exception ex)
            {
                GradeLog("[Env] Applying settings for project '" + pid + "' failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Captures the student's answer-affecting settings of a project, merged
        /// over anything captured earlier for it: properties already stored are
        /// overwritten by the new capture, the others keep their stored value.
        /// </summary>
        private void CaptureProjectAppSettings(int projectIndex)
        {
            var app = _excelManager.ApplicationObject;
            if (app == null) return;
            try
            {
                var captured = _environment.CaptureAnswerSettings(app);
                // Merging keeps settings that this capture did not return; for example, stored
                // {A:1,B:2} with captured {B:5} becomes {A:1,B:5}.
                if (_projectAppSettings.TryGetValue(projectIndex, out var stored))
                {
                    foreach (var prop in captured.Properties())
                        stored[prop.Name] = prop.Value.DeepClone();
                }
                else
                {
                    // The first capture is stored as it is.
                    _projectAppSettings[projectIndex] = captured;
                }
                GradeLog("[Env] Captured settings of project '" + ProjectId(projectIndex) + "': " + _projectAppSettings[projectIndex].ToString(Formatting.None));
            }
            catch (Exception ex)
            {
                GradeLog("[Env] Capturing settings of project " + (projectIndex + 1) + " failed: " + ex.Message);
            }
        }

        // =================================================================
        // Save / Restart (explore mode)
        // =================================================================

        private void HandleSaveProject(JObject payload)
        {
            // Saving is ignored until the exam is running and a project is open.
            if (!ExamInProgress || _isStartingExam) return;
            if (_currentProjectIndex < 0) return;
            try
            {
                if (_excelManager.CheckReady() == ExcelReadiness.Busy)
                {
                    SendExcelBusyError("Your work could not be saved.");
                    return;
                }

                string failure;
                var timer = System.Diagnostics.Stopwatch.StartNew();
                // Saved under the working copy path, so restart and regrading read this same file.
                var saveResult = _excelManager.SaveWorkbook(WorkingCopyPath(_currentProjectIndex), out failure);
                PerfLog.Write("workbook.save", timer.Elapsed.TotalMilliseconds,
                    "project=" + PerfLog.Value(ProjectId(_currentProjectIndex)) + " result=" + saveResult);
                if (saveResult == WorkbookSaveResult.Failed)
                {
                    _sendToUi("error", new
                    {
                        title = "Your work could not be saved.",
                        detail = failure + " Press Enter or Esc in Excel and close any open Excel dialog boxes, then try again."
                    });
                }
                // The session is persisted even when the save failed, so status and settings are
                // not lost with it.
                PersistSession();
            }
            catch (Exception ex)
            {
                GradeLog("[SaveProject] Saving failed: " + ex);
                _sendToUi("error", new { title = "Your work could not be saved.", detail = ex.Message });
            }
        }

        private void HandleRestartProject(JObject payload)
        {
            // Refused while finishing or starting, so a restart cannot race those transitions.
            if (!ExamInProgress || _isFinishing || _isStartingExam) return;
            // Restart would delete the workbook grading is reading.
            if (_isGradingProject)
            {
                _sendToUi("error", new { detail = "Please wait until checking finishes, then try again." });
                return;
            }
            try
            {
                var projectId = payload.Value<string>("projectId");
                int pi = ProjectIndexOf(projectId);
                if (pi < 0)
                {
                    _sendToUi("error", new { title = "Restart failed.", detail = "Project " + projectId + " not found." });
                    return;
                }

                // Busy is checked only when Excel runs; without Excel the files can be reset
                // directly.
                if (_excelManager.IsRunning && _excelManager.CheckReady() == ExcelReadiness.Busy)
                {
                    SendExcelBusyError("The project was not restarted.");
                    return;
                }

                var workingCopy = WorkingCopyPath(pi);

                // Close that project's workbook first (if active) so the file is
                // no longer locked, then delete it and reopen from its template.
                if (pi == _currentProjectIndex)
                {
                    // Closed without saving, because the working copy is about to be deleted
                    // anyway.
                    if (!_excelManager.CloseWorkbook(workingCopy, false))
                    {
                        _sendToUi("error", new
                        {
                            title = "The project could not be restarted.",
                            detail = "Excel did not close the project file. Close any open Excel dialog boxes and try again."
                        });
                        return;
                    }
                    // Reference workbooks are closed too, so their session copies are not locked
                    // when they are deleted below.
                    CloseAuxiliaryWorkbooks("restarting project '" + ProjectId(pi) + "'");
                    // No project is current until OpenProjectWorkbook runs.
                    _currentProjectIndex = -1;
                }
                else if (_currentProjectIndex >= 0 && !LeaveCurrentProject(true))
                {
                    return;
                }

                try
                {
                    if (File.Exists(workingCopy))
                    {
                        File.Delete(workingCopy);
                        GradeLog(string.Format("[Restart] Deleted working copy for project {0}: {1}", pi, workingCopy));
                    }
                }
                catch (Exception ex)
                {
                    GradeLog("[Restart] Could not delete working copy: " + ex.Message);
                    _sendToUi("error", new
                    {
                        title = "The project could not be restarted.",
                        detail = "Its file is in use: " + ex.Message
                    });
                    // Reopen so the student is not left inside a closed project.
                    try { OpenProjectWorkbook(pi); } catch { }
                    return;
                }

                // Source files this project reads, and the reference workbooks its
                // tasks compare against: both single per project and tied to it.
                // See CopySourceFiles and DeleteAuxiliaryCopies.
                DeleteAuxiliaryCopies(pi);
                DeleteSourceCopies(pi);
                // Run after the working copy is deleted; the path is used only to find the folder
                // of exported files.
                DeleteExportedFiles(pi, workingCopy);

                var pid = ProjectId(pi);
                // All cached state keyed by the project goes, so nothing from the old attempt is
                // reported or restored; volatile passes are keyed "projectId|..." and are matched
                // by that prefix.
                _gradeCache.Remove(pid);
                _explicitResults.Remove(pid);
                foreach (var key in _volatilePasses.Keys.Where(k => k.StartsWith(pid + "|", StringComparison.Ordinal)).ToList())
                    _volatilePasses.Remove(key);
                _openedProjects.Remove(pi);
                _openSeq.Remove(pi);
                // Removing saved settings makes the next open a first open, so baselines are
                // applied again.
                _projectAppSettings.Remove(pi);
                _workingCopyNames.Remove(pi);

                OpenProjectWorkbook(pi);
                // The restarted project starts at its first task.
                _currentTaskIndex = 0;
                PersistSession();

                GradeLog("[Restart] Project '" + pid + "' reset to its template");
                // Falls back to the resolved id if the payload had none.
                _sendToUi("projectReset", new { projectId = projectId ?? pid });
            }
            catch (Exception ex)
            {
                _sendToUi("error", new { title = "Restart failed.", detail = ex.Message });
            }
        }

        // =================================================================
        // Task status marking (UI-driven; a student hint)
        // =================================================================

        /// <summary>
        /// Records the student's own status mark for a task. Persisted with the
        /// session so a resumed exam shows the student's markings.
        /// </summary>
        private void HandleMarkTaskStatus(JObject payload)
        {
            try
            {
                if (_exam == null) return; // no active exam to mark against
                var taskId = payload.Value<string>("taskId");
                // Unknown task ids are ignored so stray marks do not enter the saved session.
                if (string.IsNullOrEmpty(taskId) || !IsKnownTaskId(taskId)) return;

                int status;
                if (!TryParseTaskStatus(payload["status"], out status))
                {
                    GradeLog("[MarkTaskStatus] Ignoring unknown status '"
                        + payload["status"] + "' for task " + taskId);
                    return;
                }
                // The latest mark replaces an earlier one for the task.
                _taskStatuses[taskId] = status;
                PersistSession();
            }
            catch (Exception)
            {
                // Best-effort hint; a bad payload must not disturb exploration.
            }
        }

        /// <summary>
        /// Accepts a status code (0 to 3) or its name, so either form from the UI
        /// works. A code outside that range is rejected.
        /// </summary>
        private static bool TryParseTaskStatus(JToken token, out int status)
        {
            status = 0;
            if (token == null) return false;

            // Integers outside 0 to 3 are rejected rather than clamped.
            if (token.Type == JTokenType.Integer)
            {
                status = token.Value<int>();
                return status >= 0 && status <= 3;
            }
            if (token.Type != JTokenType.String) return false;

            // Numeric strings such as "2" are accepted like integers, parsed with the invariant
            // culture.
            var s = (token.Value<string>() ?? "").Trim();
            int n;
            if (int.TryParse(s, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out n))
            {
                status = n;
                return n >= 0 && n <= 3;
            }

            // Names are compared in lower case after trimming, so "InProgress " also matches.
            switch (s.ToLowerInvariant())
            {
                case "notstarted":
                case "notviewed":
                // Several names map to one code: not started, not viewed and viewed are all code
                // 0.
                case "viewed":         status = 0; return true;
                case "inprogress":     status = 1; return true;
                case "completed":
                case "complete":
                case "markedcomplete": status = 2; return true;
                case "markedforreview": status = 3; return true;
                default: return false;
            }
        }

        // =================================================================
        // Project grading
        // =================================================================

        private void HandleGradeProject(JObject payload)
        {
            // Grading is refused outright while the exam is starting, finishing or not running.
            if (!ExamInProgress || _isFinishing || _isStartingExam) return;

            // Duplicate requests are dropped silently because the first run still reports its
            // result to the UI.
            if (_isGradingProject)
            {
                GradeLog("[GradeProject] Already grading — ignoring duplicate call");
                return;
            }

            var projectId = payload.Value<string>("projectId");
            int pi = ProjectIndexOf(projectId);
            if (pi < 0)
            {
                _sendToUi("error", new { detail = "Project " + projectId + " not found." });
                return;
            }

            var prepStopwatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var readiness = _excelManager.CheckReady();
                if (readiness == ExcelReadiness.Busy)
                {
                    GradeLog("[GradeProject] Excel is busy — not grading");
                    SendExcelBusyError("Your work can't be checked until Excel is ready.");
                    return;
                }

                if (readiness == ExcelReadiness.NotRunning)
                {
                    // Nothing to check a workbook in. The project's file on disk is still the
                    // student's answer, so it is reopened and checked there.
                    GradeLog("[GradeProject] Excel is not running — reopening the project");
                    // Forgetting the current project makes SwitchToProject reopen it from its
                    // saved working copy in the new Excel instance.
                    _currentProjectIndex = -1;
                    _excelManager.EnsureExcel();
                }

                if (pi != _currentProjectIndex && !SwitchToProject(pi))
                    return;

                // Volatile values are read before the save; every failure path below clears them
                // again with ClearVolatileBeforeSave.
                ReadVolatileBeforeSave(pi);

                // The student's work is put on disk before it is graded.
                string saveFailure;
                // A failed save does not stop grading: the live workbook in Excel is what is
                // graded, the save only puts the work on disk.
                if (_excelManager.SaveWorkbook(WorkingCopyPath(pi), out saveFailure) == WorkbookSaveResult.Failed)
                    GradeLog("[GradeProject] Pre-grade save failed (grading the live workbook anyway): " + saveFailure);

                string prepFailure;
                // allowReopen lets a project whose workbook Excel lost be reopened from its saved
                // copy before grading.
                if (!PrepareProjectForGrading(pi, allowReopen: true, out prepFailure))
                {
                    GradeLog("[GradeProject] Not grading project '" + projectId + "': " + prepFailure);
                    _sendToUi("error", new { title = "Your work could not be checked.", detail = prepFailure });
                    // The values read above are dropped on every early exit.
                    ClearVolatileBeforeSave();
                    return;
                }
            }
            catch (Exception ex)
            {
                GradeLog(string.Format("[GradeProject] Preparation failed: {0}", ex));
                _sendToUi("error", new { title = "Grading failed.", detail = ex.Message });
                ClearVolatileBeforeSave();
                return;
            }

            // Set only after preparation succeeded; every early return above leaves it false, so
            // no caller is left waiting on a grade that never starts.
            _isGradingProject = true;
            _sendToUi("gradingStarted", new { projectId });

            var tasks = ProjectTasks(pi);
            var taskResults = new JArray();
            var errors = new List<string>();
            bool incomplete = false;
            var bridge = _excelManager.Bridge;
            // The expected name is fixed once so every tick compares against the same workbook.
            var expectedWorkbook = WorkingCopyName(pi);
            LogBridgeWorksheets(bridge, "GradeProject", pi);

            // Measurements for the performance log: the preparation above and the
            // copies made or reused while the tasks are graded.
            _explicitGradePerf = prepStopwatch;
            // The preparation time is taken before the task loop starts; the stopwatch keeps
            // running for the total.
            _explicitGradePrepMs = prepStopwatch.Elapsed.TotalMilliseconds;
            // Counters are taken now, and the difference at completion gives the copies made
            // during this grade only.
            _explicitGradeCopiesAtStart = CopiesMadeBy(bridge);
            _explicitGradeReusedAtStart = CopiesReusedBy(bridge);
            // Disposes any pass left over from an earlier explicit grade before a new one is
            // opened, so only one pass is held at a time.
            EndExplicitGradePass();
            _explicitGradePass = BeginGradingPass(bridge);

            // Task grading runs on a timer, one task per tick, so the UI thread is
            // never occupied in a synchronous loop over the whole project.
            int taskIdx = 0;
            // A Windows Forms timer ticks on the UI thread, so Excel interop stays on the same
            // thread as the rest of the handler.
            _gradeTimer = new System.Windows.Forms.Timer();
            // One millisecond only means "as soon as the message loop is idle"; the actual rate is
            // bounded by the loop, not by this value.
            _gradeTimer.Interval = 1;
            _gradeTimer.Tick += (s, e) =>
            {
                // Tick can re-enter while a task is still being graded (a modal pump inside Excel
                // interop can raise the timer again); the flag makes a second tick return at once,
                // so no task is graded twice or out of order.
                if (_isGradingTask)
                    return;
                _isGradingTask = true;
                try
                {
                    // _isGradingProject cleared from outside means the session was torn down; the
                    // timer stops itself here so no result is stored for an abandoned run.
                    if (!_isGradingProject)
                    {
                        StopGradeTimer();
                        return; // Session was aborted (e.g. a new exam load). Silently drop.
                    }
                    // All tasks done: the timer is stopped before the result is built, so no
                    // further tick can add a result after the grade is stored.
                    if (taskIdx >= tasks.Length)
                    {
                        StopGradeTimer();
                        // Completion runs inside the tick, on the UI thread.
                        CompleteExplicitGrade(pi, projectId, taskResults, incomplete, errors);
                        return;
                    }

                    JObject taskResult;
                    string abort;
                    bool taskIncomplete;
                    // Each tick yields to the message loop, so the student may have activated
                    // another workbook between tasks; grading that one would score the wrong file.
                    if (!EnsureWorkbookStillActive(expectedWorkbook))
                    {
                        incomplete = true;
                        abort = "the project workbook (" + expectedWorkbook + ") was not the active workbook in Excel";
                        errors.Add(string.Format("Project {0}, task {1}: {2}", pi + 1, taskIdx + 1, abort));
                        // The task is recorded with result code 2 and zero points, and the project
                        // is marked incomplete rather than failed.
                        taskResult = BuildTaskResult(pi, taskIdx, 2, 0, "Grading error: " + abort);
                    }
                    else
                    {
                        taskResult = GradeTask(pi, taskIdx, bridge, errors, out taskIncomplete);
                        incomplete |= taskIncomplete;
                    }

                    taskResults.Add(taskResult);
                    _sendToUi("gradingProgress", new { taskIndex = taskIdx, totalTasks = tasks.Length });
                    // Advanced only after a result has been added, so taskResults.Count and
                    // taskIdx stay equal while the loop runs normally.
                    taskIdx++;
                }
                catch (Exception ex)
                {
                    GradeLog(string.Format("[GradeProject] Tick error at task {0}: {1}", taskIdx, ex));
                    StopGradeTimer();
                    incomplete = true;
                    errors.Add(string.Format("Project {0}: {1}", pi + 1, ex.Message));
                    // Fills the remaining tasks with error results so the stored grade always has
                    // one entry per task; for 5 tasks with 2 graded, tasks 2 to 4 get error
                    // entries.
                    for (var missed = taskResults.Count; missed < tasks.Length; missed++)
                        taskResults.Add(BuildTaskResult(pi, missed, 2, 0, "Grading error: " + ex.Message));
                    // An exception during a tick ends the whole run, but a grade is still stored
                    // and reported.
                    CompleteExplicitGrade(pi, projectId, taskResults, incomplete, errors);
                }
                finally
                {
                    // Cleared even on the error path so a later grading run is not blocked by a
                    // stale flag.
                    _isGradingTask = false;
                }
            };
            _gradeTimer.Start();
        }

        /// <summary>
        /// Stores the grade of an explicitly graded project and reports it, once
        /// the task loop has run to completion or been abandoned.
        /// </summary>
        private void CompleteExplicitGrade(int pi, string projectId, JArray taskResults, bool incomplete, List<string> errors)
        {
            try
            {
                var grade = NewGrade(pi, taskResults, explicitGrade: true, incomplete: incomplete, errors: errors);
                _gradeCache[projectId] = grade;
                _explicitResults[projectId] = grade.Result;
                // Cleared here and again in finally, so the flag is false before gradingComplete
                // reaches the UI and no second grade is refused afterwards.
                _isGradingProject = false;
                GradeLog(string.Format("[GradeProject] Project '{0}': {1}/{2}", projectId,
                    grade.Result.Value<int>("pointsEarned"), grade.Result.Value<int>("pointsPossible"))
                    + (incomplete ? " (incomplete)" : ""));
                // Perf data is written once per run and cleared, so a later grade does not report
                // it again.
                if (_explicitGradePerf != null)
                {
                    PerfLog.Write("grade.explicit", _explicitGradePerf.Elapsed.TotalMilliseconds,
                        "project=" + PerfLog.Value(projectId) + " tasks=" + taskResults.Count
                        + " prepare=" + PerfLog.Ms(_explicitGradePrepMs)
                        + " savedCopies=" + (CopiesMadeBy(_excelManager.Bridge) - _explicitGradeCopiesAtStart)
                        + " reused=" + (CopiesReusedBy(_excelManager.Bridge) - _explicitGradeReusedAtStart));
                    _explicitGradePerf = null;
                }
                _sendToUi("gradingComplete", new { projectId, result = grade.Result });
                PersistSession();
            }
            catch (Exception ex)
            {
                GradeLog("[GradeProject] Result aggregation failed: " + ex.Message);
                _isGradingProject = false;
                // If aggregation fails, the UI still receives the task results, but nothing goes
                // into the cache or the session.
                _sendToUi("gradingComplete", new { projectId, result = BuildProjectResult(pi, taskResults) });
            }
            finally
            {
                _isGradingProject = false;
                // Runs on every path, so a finish or navigation queued during grading is never
                // lost.
                RunDeferredAfterGrading();
            }
        }

        /// <summary>
        /// Applies anything the WebView sent while grading ran: a finish the
        /// student requested, or otherwise the latest navigation they made.
        /// </summary>
        private void RunDeferredAfterGrading()
        {
            // A queued finish wins over a pending navigation, which is dropped because the exam is
            // ending.
            if (_finishQueued)
            {
                _finishQueued = false;
                _pendingNavigation = null;
                // Posted rather than called, so the finish runs after the current tick or handler
                // has fully unwound.
                Post(() => RequestFinish("queued while grading"));
                return;
            }
            if (_pendingNavigation != null)
            {
                var navigation = _pendingNavigation;
                _pendingNavigation = null;
                Post(() => HandleNavigateToTask(navigation));
            }
        }

        /// <summary>
        /// Runs an action on the UI thread, through the form's own queue. Without
        /// a usable form the action runs inline.
        /// </summary>
        private void Post(Action action)
        {
            var form = _mainForm;
            if (form != null && !form.IsDisposed && form.IsHandleCreated)
            {
                // BeginInvoke can throw if the handle is destroyed between the check and the call;
                // the action then runs inline instead of being lost.
                try { form.BeginInvoke(action); return; }
                catch { /* fall through: run inline below */ }
            }
            action();
        }

        private void StopGradeTimer()
        {
            if (_gradeTimer != null)
            {
                _gradeTimer.Stop();
                _gradeTimer.Dispose();
                _gradeTimer = null;
            }
            // Any pass still held is disposed whenever the timer stops, including after an error
            // or abort.
            EndExplicitGradePass();

            // Volatile values read for this run must not leak into a later save or grade.
            ClearVolatileBeforeSave();
        }

        private void EndExplicitGradePass()
        {
            var pass = _explicitGradePass;
            _explicitGradePass = null;
            if (pass != null) pass.Dispose();
        }

        /// <summary>
        /// Grades a project's current workbook immediately, task by task in one
        /// grading pass, and builds its result. A project whose workbook could not
        /// be prepared gets a failed grade.
        /// </summary>
        private ProjectGrade GradeProjectNow(int pi, bool allowReopen, bool explicitGrade, string reason)
        {
            // Unlike HandleGradeProject, this runs all tasks synchronously on the caller's thread.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            string failure;
            if (!PrepareProjectForGrading(pi, allowReopen, out failure))
            {
                GradeLog("[" + reason + "] Project '" + ProjectId(pi) + "' NOT graded: " + failure);
                // A failed grade is returned rather than thrown, so callers grading several
                // projects carry on.
                return FailedGrade(pi, failure, explicitGrade);
            }
            var prepMs = stopwatch.Elapsed.TotalMilliseconds;

            var bridge = _excelManager.Bridge;
            LogBridgeWorksheets(bridge, reason, pi);

            var copiesBefore = CopiesMadeBy(bridge);
            var reusedBefore = CopiesReusedBy(bridge);
            var taskResults = new JArray();
            var errors = new List<string>();
            bool incomplete = false;
            var taskCount = ProjectTasks(pi).Length;
            // The pass is disposed even if a task throws; GradeTask catches per task, so the loop
            // always covers every task.
            using (BeginGradingPass(bridge))
            {
                for (int ti = 0; ti < taskCount; ti++)
                {
                    bool taskIncomplete;
                    taskResults.Add(GradeTask(pi, ti, bridge, errors, out taskIncomplete));
                    incomplete |= taskIncomplete;
                }
            }

            // Copy counts are differences from before the pass, so only this project's work is
            // counted.
            PerfLog.Write("grade.project", stopwatch.Elapsed.TotalMilliseconds,
                "project=" + PerfLog.Value(ProjectId(pi)) + " reason=" + PerfLog.Value(reason)
                + " tasks=" + taskCount + " prepare=" + PerfLog.Ms(prepMs)
                + " savedCopies=" + (CopiesMadeBy(bridge) - copiesBefore)
                + " reused=" + (CopiesReusedBy(bridge) - reusedBefore));
            return NewGrade(pi, taskResults, explicitGrade, incomplete, errors);
        }

        /// <summary>
        /// Activates a project's workbook in Excel and recalculates it, before
        /// anything is read out of it. When allowed, a workbook Excel no longer
        /// has is reopened from its saved working copy first.
        ///
        /// Failures are returned, not swallowed: grading against a workbook that
        /// could not be activated would report the student's work as the wrong
        /// answer.
        /// </summary>
        private bool PrepareProjectForGrading(int pi, bool allowReopen, out string failure)
        {
            // Failure stays null when the method returns true.
            failure = null;
            var name = WorkingCopyName(pi);

            // Activation is attempted only when Excel is running; the short-circuit keeps
            // ActivateWorkbook from being called without an instance.
            if (!(_excelManager.IsRunning && _excelManager.ActivateWorkbook(name)))
            {
                if (!allowReopen)
                {
                    failure = _excelManager.IsRunning
                        ? "its workbook (" + name + ") is not open in Excel"
                        : "Excel is not running";
                    return false;
                }

                GradeLog("[Grading] Workbook '" + name + "' is not open — reopening the saved working copy");
                try
                {
                    // Only one project workbook is open at a time, so the current one must be
                    // saved and closed before another is reopened; gradeOnLeave is false here (no
                    // grading on leave), unlike in restart.
                    if (_currentProjectIndex >= 0 && _currentProjectIndex != pi && !LeaveCurrentProject(false))
                    {
                        failure = string.Format("Project {0} could not be saved and closed first", _currentProjectIndex + 1);
                        return false;
                    }
                    OpenProjectWorkbook(pi);
                }
                catch (Exception ex)
                {
                    failure = "its workbook could not be opened: " + ex.Message;
                    return false;
                }

                if (!_excelManager.ActivateWorkbook(name))
                {
                    failure = "its workbook (" + name + ") could not be activated in Excel";
                    return false;
                }
            }

            // Even after a successful activation call, the active name is checked again, because
            // grading reads from whatever workbook Excel has active.
            var active = _excelManager.GetActiveWorkbookName();
            if (!string.Equals(active, name, StringComparison.OrdinalIgnoreCase))
            {
                failure = "Excel's active workbook is '" + (active ?? "(none)") + "' instead of '" + name + "'";
                return false;
            }

            // Marks this workbook as the one grading reads from.
            _excelManager.SetProjectWorkbook(name);
            // Recalculation happens after the project workbook is set, so formulas reflect the
            // student's latest inputs before values are read.
            _excelManager.ForceCalculate();
            return true;
        }

        /// <summary>
        /// True when the project's workbook is still the one Excel has active, or
        /// is once re-activated.
        /// </summary>
        private bool EnsureWorkbookStillActive(string expected)
        {
            // Names are compared case-insensitively, as Windows file names are.
            if (string.Equals(_excelManager.GetActiveWorkbookName(), expected, StringComparison.OrdinalIgnoreCase))
                return true;
            // Succeeds only if activation worked and Excel now really reports the expected
            // workbook.
            return _excelManager.ActivateWorkbook(expected)
                && string.Equals(_excelManager.GetActiveWorkbookName(), expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Grades one task to a result, capturing grading errors per task. A
        /// grading error becomes an incomplete task result rather than failing
        /// the project, so every task is still shown.
        ///
        /// <paramref name="incomplete"/> reports that a check could not give a
        /// trustworthy answer, which the caller records as an incomplete project.
        /// </summary>
        private JObject GradeTask(int pi, int ti, IExcelBridge bridge, List<string> errors, out bool incomplete)
        {
            incomplete = false;
            try
            {
                // GradeTaskWithExcel returns a result code, points, a reason text and whether
                // Excel faulted during the check.
                var (result, points, reason, excelFault) = GradeTaskWithExcel(ProjectTasks(pi)[ti], bridge, pi, ti);
                if (excelFault)
                {
                    // An Excel fault still yields the task's result, but the project is flagged
                    // incomplete so that result is not taken as final.
                    incomplete = true;
                    errors.Add(string.Format("Project {0}, task {1}: Excel did not respond while this task was checked.", pi + 1, ti + 1));
                }
                return BuildTaskResult(pi, ti, result, points, reason);
            }
            catch (Exception taskEx)
            {
                GradeLog(string.Format("Project {0} task {1} EXCEPTION: {2}", pi + 1, ti + 1, taskEx.Message));
                incomplete = true;
                errors.Add(string.Format("Project {0}, task {1}: {2}", pi + 1, ti + 1, taskEx.Message));
                // Result code 2 with zero points is the same error shape the timer loop uses, so
                // callers treat both alike.
                return BuildTaskResult(pi, ti, 2, 0, "Grading error: " + taskEx.Message);
            }
        }

        /// <summary>Builds a project grade stamped with the next sequence number.</summary>
        private ProjectGrade NewGrade(int pi, JArray taskResults, bool explicitGrade, bool incomplete, List<string> errors)
        {
            // Errors is never null in a stored grade.
            return new ProjectGrade
            {
                Result = BuildProjectResult(pi, taskResults),
                Seq = ++_seq,
                GradedAtUtc = DateTime.UtcNow,
                Explicit = explicitGrade,
                Incomplete = incomplete,
                Errors = errors == null ? new List<string>() : errors.Distinct().ToList()
            };
        }

        /// <summary>
        /// The grade recorded when a project could not be graded at all — its
        /// workbook could not be reopened or activated.
        /// </summary>
        private ProjectGrade FailedGrade(int pi, string failure, bool explicitGrade)
        {
            var errors = new List<string>();
            // BuildFailedProjectResult fills errors, so the returned grade carries the reasons it
            // holds.
            var result = BuildFailedProjectResult(pi, failure, errors);
            return new ProjectGrade
            {
                Result = result,
                Seq = ++_seq,
                GradedAtUtc = DateTime.UtcNow,
                Explicit = explicitGrade,
                Incomplete = true,
                Errors = errors
            };
        }
    }
}
