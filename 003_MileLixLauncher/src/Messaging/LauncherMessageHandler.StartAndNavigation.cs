using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MileLix.Contracts;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;

namespace MileLix.Launcher.Messaging
{
    /// <summary>
    /// Handles messages from the JS UI and coordinates the ExamEngine service.
    /// Manages exam lifecycle: start, countdown timer, navigation, grading.
    /// </summary>
    public partial class LauncherMessageHandler
    {
        /// <summary>
        /// Entry point for a start request. A refusal reaches the UI as an "error" message rather
        /// than an exception, and the previous exam is only torn down once the new exam's content
        /// has loaded.
        /// </summary>
        private void HandleStartExam(JObject payload)
        {
            // Guards against a second start while one is running. The flag is cleared in the
            // finally block, so every early return below also releases it.
            if (_isStartingExam)
            {
                _sendToUi("examStartProgress", new { message = "An exam is already starting. Please wait." });
                return;
            }

            _isStartingExam = true;
            // Becomes true only once the previous exam's state has been replaced. Before that
            // point, failures leave any running exam untouched, and the outer catch must not roll
            // anything back.
            bool sessionMutated = false;
            var startTimer = Stopwatch.StartNew();
            double loadMs = 0, excelMs = 0, openMs = 0;
            try
            {
                _sendToUi("examStartProgress", new { message = "Loading exam content..." });

                // A missing mode means Testing. Any value other than "Training" (compared
                // case-insensitively) also runs as Testing.
                var modeString = payload.Value<string>("mode") ?? "Testing";
                var isTraining = string.Equals(modeString, "Training", StringComparison.OrdinalIgnoreCase);

                // Discover and load exam
                var exams = _contentReader.DiscoverExams();
                if (exams.Count == 0)
                {
                    _sendToUi("error", new
                    {
                        message = "No content packs found.",
                        details = "Place content packs in the content-packs/ directory."
                    });
                    return;
                }

                // A startExam without a known exam id fails explicitly instead of
                // guessing one.
                string contentPackId = payload.Value<string>("contentPackId");
                string loadedExamId = null;
                // The matching exam id, if any. With an empty id the search is skipped, so
                // loadedExamId stays null and the error below reports "No exam was selected."
                if (!string.IsNullOrEmpty(contentPackId))
                {
                    foreach (var exam in exams)
                    {
                        if (string.Equals((string)((dynamic)exam).examId, contentPackId, StringComparison.OrdinalIgnoreCase))
                        {
                            loadedExamId = (string)((dynamic)exam).examId;
                            break;
                        }
                    }
                }

                if (loadedExamId == null)
                {
                    GradeLog("[StartExam] Unknown exam id '" + contentPackId + "' — not starting");
                    _sendToUi("error", new
                    {
                        message = "The selected exam is not available.",
                        details = string.IsNullOrEmpty(contentPackId)
                            ? "No exam was selected."
                            : "Exam \"" + contentPackId + "\" was not found. It may have been removed or failed validation."
                    });
                    return;
                }

                object loadedExam = _contentReader.LoadExam(loadedExamId);
                object[] projects = ((dynamic)loadedExam).projects as object[];

                // A null result means the loaded exam's projects were missing or not an object
                // array. That is treated the same as an empty exam.
                if (projects == null || projects.Length == 0)
                {
                    _sendToUi("error", new
                    {
                        message = "Exam has no projects.",
                        details = string.Format("Exam '{0}' loaded but contains no projects. The content pack may be incomplete.", loadedExamId)
                    });
                    return;
                }

                // Covers discovery and loading only; nothing has been torn down or created yet.
                loadMs = startTimer.Elapsed.TotalMilliseconds;

                // Abandon (without scoring) any exam still in progress before replacing its session.
                if (ExamInProgress) AbandonExam("a new exam was started");
                // A Resume opportunity still on disk must not auto-resume a session that
                // was just replaced by a brand new exam.
                DiscardResumeCandidate("a new exam was started");

                // Clear every per-exam field and release any session lock still held before
                // loading the new one.
                ResetExamState();
                // Mode 1 is Training and 0 is Testing. Later code tests ExamMode.Exam for the
                // timed mode.
                LoadExamState(loadedExam, projects, loadedExamId, isTraining ? (int)ExamMode.Training : (int)ExamMode.Exam);
                _startedAt = DateTime.UtcNow.ToString("o");
                sessionMutated = true;

                // Create session directory
                _sessionId = string.Format("session-{0}", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                _sessionDir = Path.Combine(SessionsRoot, _sessionId);
                Directory.CreateDirectory(_sessionDir);
                // Taken after the directory exists, and before Excel starts, so the session
                // directory is locked for every later step.
                AcquireSessionLock();

                _environment.BeginExam();

                _sendToUi("examStartProgress", new { message = "Starting Excel..." });

                try
                {
                    excelMs = TimeExcelStart();
                }
                catch (Exception excelEx)
                {
                    GradeLog(string.Format("[StartExam] EnsureExcel failed: {0}", excelEx));
                    // True because this attempt created the session directory.
                    RollBackFailedStart(true);
                    _sendToUi("error", new
                    {
                        message = "Could not start Excel. Make sure Microsoft Excel is installed.",
                        details = excelEx.Message
                    });
                    return;
                }

                // Must follow EnsureExcel, since the application object and the original
                // DisplayAlerts value are only available once Excel is running or attached.
                _environment.BeginExamApp(_excelManager.ApplicationObject, _excelManager.OriginalDisplayAlerts);

                _sendToUi("examStartProgress", new { message = "Opening workbook..." });

                try
                {
                    var openTimer = Stopwatch.StartNew();
                    // After ResetExamState the current index is -1, so OpenProjectWorkbook's
                    // one-open-project guard lets project 0 through.
                    OpenProjectWorkbook(0);
                    openMs = openTimer.Elapsed.TotalMilliseconds;
                }
                catch (Exception openEx)
                {
                    GradeLog(string.Format("[StartExam] OpenProjectWorkbook failed: {0}", openEx));
                    RollBackFailedStart(true);
                    _sendToUi("error", new
                    {
                        message = "Could not open the exam workbook. The file may be corrupted.",
                        details = openEx.Message
                    });
                    return;
                }

                _mainForm?.EnterExamMode();
                _excelManager.RestoreExcel();

                // The clock starts only now, once Excel and the first workbook are ready.
                _deadlineUtc = _sessionMode == (int)ExamMode.Exam ? DateTime.UtcNow.AddSeconds(_timeLimitSeconds) : (DateTime?)null;

                // Sent before the session is persisted and the timer starts. remainingSeconds
                // therefore reflects the deadline set just above.
                _sendToUi("examLoaded", new { exam = _exam, session = BuildUiSession() });
                PersistSession();
                StartTimer();

                GradeLog("[StartExam] Started exam '" + _examId + "' (" + (_sessionMode == (int)ExamMode.Exam ? "Testing" : "Training") + ") in " + _sessionDir);
                PerfLog.Write("exam.start", startTimer.Elapsed.TotalMilliseconds,
                    "exam=" + PerfLog.Value(_examId) + " mode=" + (_sessionMode == (int)ExamMode.Exam ? "Testing" : "Training") +
                    " load=" + PerfLog.Ms(loadMs) + " excel=" + PerfLog.Ms(excelMs) + " open=" + PerfLog.Ms(openMs));
            }
            catch (Exception ex)
            {
                GradeLog(string.Format("[StartExam] Unexpected error: {0}", ex));
                // Rolls back only if this attempt replaced the exam state. A failure before that
                // point must not discard an exam that was still running.
                if (sessionMutated && _exam != null) RollBackFailedStart(true);
                _sendToUi("error", new
                {
                    message = "Failed to start exam.",
                    details = ex.ToString()
                });
            }
            finally
            {
                // Always cleared, including after errors and early returns, so a later start is
                // never blocked.
                _isStartingExam = false;
            }
        }

        /// <summary>
        /// Starts or attaches to Excel, returning how long it took in milliseconds.
        /// </summary>
        private double TimeExcelStart()
        {
            // Read before EnsureExcel so the log tells a cold start from an attach to a running
            // Excel.
            bool wasRunning = _excelManager.IsRunning;
            var timer = Stopwatch.StartNew();

            _excelManager.EnsureExcel();

            double ms = timer.Elapsed.TotalMilliseconds;
            PerfLog.Write("excel.start", ms,
                string.Format("wasRunning={0} attached={1}", wasRunning, _excelManager.AttachedToExistingExcel));
            return ms;
        }

        /// <summary>
        /// Stores a loaded exam's id, mode, title, time limit and projects in one place.
        /// </summary>
        private void LoadExamState(dynamic exam, dynamic[] projects, string examId, int mode)
        {
            _exam = exam;
            _projects = projects;
            _examId = examId;
            _sessionMode = mode;   // must be set before BuildUiSession()

            // The exam's configured display title (falls back to its id).
            try { _examTitle = (string)exam.title; } catch { _examTitle = examId; }
            // The exam's configured time limit (3000 seconds when missing or invalid).
            try { _timeLimitSeconds = (int)exam.timeLimitSeconds; } catch { _timeLimitSeconds = 3000; }
            // The catch above covers a missing or non-integer value. This line covers zero or
            // negative ones, e.g. 0 or -60 both become 3000.
            if (_timeLimitSeconds <= 0) _timeLimitSeconds = 3000;
        }

        /// <summary>
        /// Clears every per-exam field so the next exam starts from a clean slate.
        /// </summary>
        private void ResetExamState()
        {
            _exam = null;
            _projects = null;
            _examId = null;
            _examTitle = null;
            _timeLimitSeconds = 0;
            _startedAt = null;
            _sessionMode = 0;
            // -1 means no project workbook is open in Excel. The UI index stays at 0 so the UI
            // always has a valid tab.
            _currentProjectIndex = -1;
            _uiProjectIndex = 0;
            _currentTaskIndex = 0;
            // Runs before _sessionId and _sessionDir are cleared below.
            ReleaseSessionLock();
            _sessionId = null;
            _sessionDir = null;
            _examFinished = false;
            _seq = 0;
            _workingCopyNames.Clear();
            _taskStatuses.Clear();
            _openedProjects.Clear();
            _openSeq.Clear();
            _projectAppSettings.Clear();
            _gradeCache.Clear();
            _explicitResults.Clear();
            _volatilePasses.Clear();
            _deadlineUtc = null;
            _tickCount = 0;
            _isGradingProject = false;
            _isGradingTask = false;
            _isFinishing = false;
            _finishQueued = false;
            _pendingNavigation = null;
            _closeBlockedOnce = false;
            EndExplicitGradePass();
            // Detaches the Excel manager from the previous exam's project workbook.
            _excelManager.SetProjectWorkbook(null);
        }

        /// <summary>
        /// Undoes the engine bookkeeping of an attempted start.
        /// </summary>
        /// <param name="deleteSessionDir">
        /// True only when the session directory was created by this attempt.
        /// </param>
        private void RollBackFailedStart(bool deleteSessionDir)
        {
            StopTimer();
            StopGradeTimer();
            // Each teardown step is wrapped separately, so one failure cannot skip the others, and
            // ResetExamState always runs.
            try { _environment.EndExam(_excelManager.ApplicationObject); }
            catch { }
            try { _excelManager.CloseAppOwnedWorkbooks(); }
            catch { }
            if (deleteSessionDir) CleanupSessionDir();
            ResetExamState();
        }

        /// <summary>
        /// Stops and discards an exam that the user has not finished, without scoring it.
        /// </summary>
        /// <remarks>
        /// The exam-owned workbooks are closed and the session directory and lock are
        /// removed, so the student does not face a permanent "exam in progress".
        /// </remarks>
        private void AbandonExam(string reason)
        {
            // Only logged when an exam is running. The teardown below runs regardless, so calling
            // this with no exam is harmless.
            if (ExamInProgress)
            {
                GradeLog("[Exam] Ending exam '" + _examId + "' without scoring: " + reason);
            }

            StopTimer();
            StopGradeTimer();
            StopFinishWaitTimer();

            try { _environment.EndExam(_excelManager.ApplicationObject); }
            catch { }

            // Exam-owned workbooks never outlive their exam.
            try { _excelManager.CloseAppOwnedWorkbooks(); }
            catch { }

            // Must run before ResetExamState, which clears _sessionDir.
            CleanupSessionDir();
            ResetExamState();
        }

        /// <summary>
        /// Builds the exam-session JSON sent to the JS UI, adding the per-project
        /// grading summary (IsGraded/Score) the UI needs.
        /// </summary>
        private JObject BuildUiSession()
        {
            // The base session comes from the content reader. The launcher's own runtime values
            // then override its fields.
            var session = (object)_contentReader.CreateSession(_exam, _sessionMode);
            var json = JObject.FromObject(session);
            json["id"] = _sessionId;
            if (_startedAt != null) json["startedAt"] = _startedAt;
            json["remainingSeconds"] = RemainingSeconds();
            json["currentProjectIndex"] = _uiProjectIndex;
            json["currentTaskIndex"] = _currentTaskIndex;

            // Enrich project entries: explicitly graded by the student (Check Task /
            // Check Project) — merged with per-task statuses from the engine. The UI
            // only reflects grading — it never computes it.
            var projectsArray = json["projects"] as JArray;
            if (projectsArray != null)
            {
                foreach (var projObj in projectsArray.OfType<JObject>())
                {
                    var projectId = projObj.Value<string>("projectId");
                    // isGraded is only ever set to true here. Projects without an explicit result
                    // keep whatever CreateSession produced.
                    if (projectId != null && _explicitResults.ContainsKey(projectId))
                    {
                        projObj["isGraded"] = true;
                    }

                    var tasksArray = projObj["tasks"] as JArray;
                    if (tasksArray != null)
                    {
                        foreach (var taskObj in tasksArray.OfType<JObject>())
                        {
                            var taskId = taskObj.Value<string>("taskId");
                            int status;
                            // Tasks without a recorded status keep the status CreateSession gave
                            // them.
                            if (taskId != null && _taskStatuses.TryGetValue(taskId, out status))
                            {
                                taskObj["status"] = status;
                            }
                        }
                    }
                }
            }

            return json;
        }

        /// <remarks>
        /// While a project is being graded, the request is stored and deferred until
        /// grading completes.
        /// </remarks>
        private void HandleNavigateToTask(JObject payload)
        {
            // Requests arriving while no exam runs, or while one is finishing or starting, are
            // dropped silently.
            if (!ExamInProgress || _isFinishing || _isStartingExam) return;

            if (_isGradingProject)
            {
                // A deep clone keeps the stored request independent of the incoming payload. Only
                // the latest deferred request is kept; a newer one replaces it.
                _pendingNavigation = (JObject)payload.DeepClone();
                GradeLog("[Navigate] A project is being graded — navigation deferred until grading completes");
                return;
            }

            try
            {
                int projectIndex = payload.Value<int>("projectIndex");
                // A missing task index means the first task. Negative values are clamped to 0
                // further down.
                int taskIndex = payload.Value<int?>("taskIndex") ?? 0;

                if (_projects == null || projectIndex < 0 || projectIndex >= _projects.Length)
                {
                    _sendToUi("error", new
                    {
                        message = "Failed to open project workbook.",
                        details = string.Format("Invalid project index: {0}", projectIndex)
                    });
                    return;
                }

                // Selecting a task in the already open project only changes the task index;
                // nothing is saved or reopened.
                if (projectIndex != _currentProjectIndex)
                {
                    if (!SwitchToProject(projectIndex))
                    {
                        // The switch was refused and the current project is still open, so the
                        // visible tab must be put back to it.
                        PersistSession();
                        return;
                    }
                }

                // Updated only after a successful switch, or when staying on the same project.
                _uiProjectIndex = projectIndex;
                _currentTaskIndex = Math.Max(0, taskIndex);
                PersistSession();
            }
            catch (Exception error)
            {
                _sendToUi("error", new
                {
                    message = "Failed to open project workbook.",
                    details = error.Message
                });
            }
        }

        /// <summary>
        /// Leaves the current project and opens another one. Returns false when the move
        /// was refused, in which case the student is still on the project they were on.
        /// </summary>
        private bool SwitchToProject(int target)
        {
            var switchTimer = Stopwatch.StartNew();
            var fromIndex = _currentProjectIndex;

            // As on Next/Exit: while Excel is busy nothing could be saved, so the move
            // must not look possible. Without this a busy Excel could still be reported
            // clean and the project closed, discarding the student's work in it.
            if (_excelManager.IsRunning && _excelManager.CheckReady() == ExcelReadiness.Busy)
            {
                GradeLog(string.Format("[Navigate] Excel is busy — not switching to project {0}", target + 1));
                SendExcelBusyError("Your work could not be saved, so the project was not switched.");
                SendNavigationFailed(target);
                return false;
            }

            // With no project open (-1) there is nothing to save or close.
            if (_currentProjectIndex >= 0 && _currentProjectIndex != target)
            {
                // Grading on leave is requested here. LeaveCurrentProject decides whether it
                // actually runs.
                if (!LeaveCurrentProject(true))
                {
                    SendNavigationFailed(target);
                    return false;
                }
            }

            try
            {
                OpenProjectWorkbook(target);
                PerfLog.Write("project.switch", switchTimer.Elapsed.TotalMilliseconds,
                    "from=" + (fromIndex >= 0 ? PerfLog.Value(ProjectId(fromIndex)) : "-") +
                    " to=" + PerfLog.Value(ProjectId(target)));
                return true;
            }
            catch (Exception error)
            {
                GradeLog(string.Format("[Navigate] Opening project {0} failed: {1}", target + 1, error));
                _sendToUi("error", new
                {
                    message = "Failed to open project workbook.",
                    details = error.Message
                });
                // When opening fails after a successful leave, the previous project is already
                // closed. _currentProjectIndex then stays -1.
                return false;
            }
        }

        /// <summary>
        /// Tells the UI that a project switch was refused and which project is still
        /// open, so its visible tab is put back before the next click can be routed to
        /// the project that is actually in Excel.
        /// </summary>
        private void SendNavigationFailed(int requestedProjectIndex)
        {
            _sendToUi("navigationFailed", new
            {
                currentProjectIndex = _currentProjectIndex >= 0 ? _currentProjectIndex : _uiProjectIndex,
                requestedProjectIndex
            });
        }

        /// <summary>
        /// Saves, grades (when gradeOnLeave) and closes the currently open project. Returns true only
        /// when that succeeded — so Next, Back and Exit never switch away after a failed save.
        /// </summary>
        private bool LeaveCurrentProject(bool gradeOnLeave)
        {
            var projectIndex = _currentProjectIndex;
            // No open project counts as a successful leave.
            if (projectIndex < 0) return true;

            var projectKey = ProjectId(projectIndex);
            var workingPath = WorkingCopyPath(projectIndex);

            var leaveTimer = Stopwatch.StartNew();
            double gradeMs = 0;

            // Snapshot the volatile-function cells before the save recalculates them,
            // so grading sees the values they held before saving.
            if (gradeOnLeave) ReadVolatileBeforeSave(projectIndex);
            string saveReason;
            // Three outcomes: Failed stops the move, Saved allows grading, and anything else means
            // the workbook was not open in Excel.
            var saveResult = _excelManager.SaveWorkbook(workingPath, out saveReason);
            double saveMs = leaveTimer.Elapsed.TotalMilliseconds;

            if (saveResult == WorkbookSaveResult.Failed)
            {
                GradeLog("[Leave] Save of project '" + projectKey + "' failed — staying on it: " + saveReason);
                _sendToUi("error", new
                {
                    message = string.Format("Your work on Project {0} could not be saved, so the project was not switched.", projectIndex + 1),
                    details = saveReason + " Press Enter or Esc in Excel to finish editing the cell, close any open Excel dialog boxes, then try again."
                });
                ClearVolatileBeforeSave();   // no analysis ran to consume the snapshot
                return false;
            }

            if (saveResult == WorkbookSaveResult.Saved)
            {
                if (gradeOnLeave)
                {
                    var gradeTimer = Stopwatch.StartNew();
                    try
                    {
                        var grade = GradeProjectNow(projectIndex, false, false, "Leave");
                        gradeMs = gradeTimer.Elapsed.TotalMilliseconds;
                        // Keyed by project id, so each leave replaces the previous grade of that
                        // project.
                        _gradeCache[projectKey] = grade;
                        GradeLog(string.Format("[Leave] Project '{0}' graded on leave: {1}/{2}",
                            projectKey, grade.Result.Value<int>("pointsEarned"), grade.Result.Value<int>("pointsPossible")) + (grade.Incomplete ? " (incomplete)" : ""));
                    }
                    catch (Exception gradeEx)
                    {
                        // A grading failure does not block leaving; the work is already saved.
                        GradeLog("[Leave] Silent grading of project '" + projectKey + "' failed: " + gradeEx.Message);
                    }
                    finally
                    {
                        // Never leave a snapshot behind for a later checkpoint.
                        ClearVolatileBeforeSave();
                    }
                }
                // Settings are captured only when the save succeeded, i.e. while the workbook was
                // still open.
                CaptureProjectAppSettings(projectIndex);
            }
            else GradeLog("[Leave] Project '" + projectKey + "' workbook is not open in Excel — nothing to save or grade");

            // A close that could not happen must stop the move.
            var closeTimer = Stopwatch.StartNew();
            if (!_excelManager.CloseWorkbook(workingPath, false))
            {
                GradeLog("[Leave] Could not close the workbook of project '" + projectKey + "' — staying on it");
                // Usually Excel is busy, for example with a modal dialog open.
                SendExcelBusyError("The project was not switched.");
                return false;
            }

            // Reference workbooks are closed only after the project workbook itself closed.
            CloseAuxiliaryWorkbooks("left project '" + projectKey + "'");

            double closeMs = closeTimer.Elapsed.TotalMilliseconds;
            // Persisted as -1 so the saved session never claims a project is open after its
            // workbook was closed.
            _currentProjectIndex = -1;
            PersistSession();
            PerfLog.Write("project.leave", leaveTimer.Elapsed.TotalMilliseconds,
                "project=" + PerfLog.Value(projectKey) +
                " save=" + PerfLog.Ms(saveMs) + " grade=" + PerfLog.Ms(gradeMs) + " close=" + PerfLog.Ms(closeMs));
            return true;
        }

        /// <summary>
        /// Opens a project's workbook — the template copied into the session dir on first
        /// open, or the saved working copy on re-open. Opening never copies or replaces a
        /// working file: the copy is the student's work, and re-opening restores it via
        /// _workingCopyNames. The working copy also becomes the save/grade target.
        /// </summary>
        private void OpenProjectWorkbook(int projectIndex)
        {
            if (_projects == null || projectIndex < 0 || projectIndex >= _projects.Length)
            {
                throw new InvalidOperationException(string.Format("Invalid project index: {0}", projectIndex));
            }

            if (_sessionDir == null)
            {
                throw new InvalidOperationException("No exam session is active.");
            }

            // Only one project workbook may be open at a time. SwitchToProject closes the
            // current one (and persists _currentProjectIndex = -1) before opening another;
            // StartExam resets it first. Opening on top of a still-open project would
            // leave two working copies competing for the one Excel session.
            if (_currentProjectIndex >= 0 && _currentProjectIndex != projectIndex)
            {
                throw new InvalidOperationException(string.Format(
                    "Project {0} is still open.", _currentProjectIndex + 1));
            }

            var openTimer = Stopwatch.StartNew();

            dynamic project = _projects[projectIndex];
            var projectKey = ProjectId(projectIndex);
            // A path that is not a string yields null here and is reported as missing.
            var templatePath = project.workbookTemplatePath as string;
            if (string.IsNullOrEmpty(templatePath) || !File.Exists(templatePath))
            {
                GradeLog("[OpenProjectWorkbook] Template missing for '" + projectKey + "': " + (templatePath ?? "(none)"));
                throw new InvalidOperationException(
                    "The workbook file for project \"" + ProjectTitle(projectIndex) + "\" is missing from the content pack." +
                    " Try a different exam.");
            }

            var workingName = WorkingCopyName(projectIndex);
            var workingPath = Path.Combine(_sessionDir, workingName);
            // Evaluated before the index is added to _openedProjects further down.
            var firstOpen = !_openedProjects.Contains(projectIndex);
            // Captured before _currentProjectIndex is updated further down.
            var wasCurrent = _currentProjectIndex == projectIndex;

            // An existing working copy is reused rather than replaced, preserving what
            // was already saved in it.
            if (!File.Exists(workingPath))
            {
                if (!firstOpen)
                    GradeLog("[OpenProjectWorkbook] WARNING: working copy of opened project '" + projectKey + "' is missing — starting from the template");
                // Overwrite is false. The existence check above means only a missing file is ever
                // created here.
                File.Copy(templatePath, workingPath, false);
                var attrs = File.GetAttributes(workingPath);
                // A read-only attribute would travel with the copied template. Clearing it lets
                // Excel save the student's work into the copy.
                if ((attrs & FileAttributes.ReadOnly) != 0)
                {
                    File.SetAttributes(workingPath, attrs & ~FileAttributes.ReadOnly);
                }

                GradeLog(string.Format(
                    "Created working copy from template for project {0}: {1}",
                    projectIndex,
                    workingPath));
            }
            else
            {
                GradeLog(string.Format(
                    "Reusing existing working copy for project {0}: {1}",
                    projectIndex,
                    workingPath));
            }

            _workingCopyNames[projectIndex] = workingName;

            // The project's source files are copied before the working copy opens.
            CopySourceFiles(projectIndex);

            var excelTimer = Stopwatch.StartNew();
            _excelManager.OpenWorkbook(workingPath);
            _excelManager.SetProjectWorkbook(workingName);
            double excelMs = excelTimer.Elapsed.TotalMilliseconds;

            // Reference workbooks are opened now, after the project is settled, so a refusal
            // can be reported while the student is looking at the task.
            OpenAuxiliaryWorkbooks(projectIndex, workingName);

            // Set only after Excel opened the workbook. If OpenWorkbook throws, the current index
            // keeps its previous value.
            _currentProjectIndex = projectIndex;
            _uiProjectIndex = projectIndex;
            // A running counter across the session, shared by opens and grades.
            // ResetExamState resets it to 0.
            _openSeq[projectIndex] = ++_seq;
            _openedProjects.Add(projectIndex);

            // Settings are applied on first open, or when the project was not already
            // the current one.
            var settingsTimer = Stopwatch.StartNew();
            if (!wasCurrent || firstOpen)
            {
                ApplyProjectSettingsOnOpen(projectIndex, firstOpen);
            }
            double settingsMs = settingsTimer.Elapsed.TotalMilliseconds;

            GradeLog(string.Format("Opened workbook for project {0} ({1}): {2}", projectIndex, firstOpen ? "first open" : "re-open", workingPath));

            var layoutTimer = Stopwatch.StartNew();
            _mainForm?.ReapplyLayout();
            PerfLog.Write("workbook.open", openTimer.Elapsed.TotalMilliseconds,
                "project=" + PerfLog.Value(projectKey) + " first=" + firstOpen +
                " excel=" + PerfLog.Ms(excelMs) + " settings=" + PerfLog.Ms(settingsMs) +
                " layout=" + PerfLog.Ms(layoutTimer));
        }

        /// <summary>
        /// Opens the reference workbooks the exam ships for this project, read-only, so the
        /// task can be used alongside its inputs the way it would be in Excel itself.
        /// </summary>
        /// <remarks>
        /// A reference workbook that cannot be copied into the session or opened is skipped,
        /// and the student is told why, instead of failing the exam. Afterwards the project's
        /// own workbook is made active again.
        /// </remarks>
        private void OpenAuxiliaryWorkbooks(int projectIndex, string workingName)
        {
            var aux = _contentReader.GetAuxiliaryWorkbooks(_examId, ProjectId(projectIndex));
            // With no reference workbooks the project workbook stays active as opened, and no
            // activation is attempted.
            if (aux.Count == 0) return;

            var notes = new List<string>();
            foreach (var sourcePath in aux)
            {
                var name = Path.GetFileName(sourcePath);
                string copyPath;
                var refusal = EnsureAuxiliaryCopy(sourcePath, out copyPath);
                // The opener may report failure without a reason, so a generic one is substituted.
                if (refusal == null && !_excelManager.OpenAuxiliaryWorkbook(copyPath, out refusal))
                    refusal = refusal ?? "Excel did not open it";

                if (refusal != null)
                {
                    notes.Add(name + ": " + refusal + ".");
                    GradeLog("[Aux] Reference workbook '" + name + "' of project '" + ProjectId(projectIndex) + "' not opened: " + refusal);
                }
                else GradeLog("[Aux] Opened reference workbook '" + name + "' read-only for project '" + ProjectId(projectIndex) + "'");
            }

            // Opening a workbook makes it active; the student must land on the task.
            if (!_excelManager.ActivateWorkbook(workingName)
                || !string.Equals(_excelManager.GetActiveWorkbookName(), workingName, StringComparison.OrdinalIgnoreCase))
            {
                GradeLog("[Aux] WARNING: could not make '" + workingName + "' the active workbook again after opening its reference workbooks");
            }

            // All refusals for the project are combined into one message instead of one per
            // workbook.
            if (notes.Count > 0)
            {
                _sendToUi("error", new
                {
                    message = "A reference workbook for this project could not be opened.",
                    details = string.Join(" ", notes) + " Close any other workbook with the same name in Excel, then switch to another project and back."
                });
            }
        }

        /// <summary>
        /// Makes sure a project's reference workbook is available in the session directory
        /// and returns why it cannot be, or null when it is.
        /// </summary>
        /// <remarks>
        /// A copy already in the session directory is reused rather than overwritten — the
        /// same rule working copies follow. The one refusal is a source file whose name is a
        /// project workbook's own: that file is the student's live copy.
        /// </remarks>
        private string EnsureAuxiliaryCopy(string source, out string copy)
        {
            var name = Path.GetFileName(source);
            copy = Path.Combine(_sessionDir, name);

            // Compared against every project's working copy name, not just the open one. That way
            // a later project's file is never taken over either.
            for (int i = 0; i < _projects.Length; i++)
            {
                if (string.Equals(WorkingCopyName(i), name, StringComparison.OrdinalIgnoreCase))
                {
                    return "its file name is the same as the workbook of project " + (i + 1) +
                           ", which is never overwritten";
                }
            }

            try
            {
                // An existing copy is left as is and counts as available.
                if (!File.Exists(copy))
                {
                    File.Copy(source, copy, false);
                    var attrs = File.GetAttributes(copy);
                    if ((attrs & FileAttributes.ReadOnly) != 0)
                        File.SetAttributes(copy, attrs & ~FileAttributes.ReadOnly);
                    GradeLog("[Aux] Copied reference workbook into the session: " + copy);
                }
                return null;
            }
            catch (Exception copyEx)
            {
                // Copy errors are returned as a refusal, never thrown, so one bad reference
                // workbook does not stop the project from opening.
                return "it could not be copied into the session folder (" + copyEx.Message + ")";
            }
        }
    }
}
