/*
 * Answers UI messages for help, exam exit, layout, app close and timer pause or resume, and runs a
 * one-second timer that sends countdown ticks and writes periodic session snapshots. A help
 * request looks up a task by id across the loaded projects and sends one solution payload both to
 * a separate window and to the UI. Closing the app either keeps the session folder for resume
 * (saving the open workbook, persisting the snapshot, releasing the lock) or ends Excel work and
 * deletes the folder. Snapshots are written through a temp file that then replaces the target, and
 * deletion removes the snapshot before the folder so a partial delete never looks resumable.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using MileLix.Contracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace MileLix.Launcher.Messaging
{
    // Handles messages sent from the UI to the launcher.
    public partial class LauncherMessageHandler
    {
        // Request help: return the stored solution for a task.
        private void HandleRequestHelp(JObject payload)
        {
            try
            {
                var taskId = (string)payload["taskId"];
                // With no project list the handler returns silently and the UI gets no reply; the
                // same happens when no task matches the id.
                if (_projects == null) return;
                // Linear scan over every project's tasks; the first match returns, so a duplicate
                // id in a later project is never reached. A tasks value that is not an object
                // array throws and ends in the error reply.
                foreach (var p in _projects)
                    foreach (dynamic t in (object[])p.tasks)
                        if ((string)t.id == taskId)
                        {
                            string desc = t.description as string ?? "";
                            int number = 0;
                            // Falls back to 0 when the dynamic conversion throws, for example when
                            // the number field is missing or not an int.
                            try { number = (int)t.number; } catch { }
                            string title = p.title as string ?? "";
                            object solutionObj;
                            // Without a solution a placeholder with the same shape is still sent,
                            // so the UI and window can render it the same way.
                            if (t.solution == null)
                            {
                                solutionObj = new { taskId = taskId, number = number, title = title, description = desc, summary = "", steps = new[] { "No solution available for this task." }, navigationPath = "", verificationSteps = new string[0] };
                            }
                            else
                            {
                                // Only formulaAnswer decides whether verification hints exist;
                                // summary and navigation path default to empty strings, but a null
                                // formula answer yields an empty hint list.
                                string fa = t.solution.formulaAnswer as string;
                                string summary = t.solution.summary as string ?? "";
                                string navPath = t.solution.navigationPath as string ?? "";
                                solutionObj = new
                                {
                                    taskId = taskId,
                                    number = number,
                                    title = title,
                                    description = desc,
                                    summary = summary,
                                    steps = (string[])t.solution.steps,
                                    navigationPath = navPath,
                                    // Neutral verification hints — exactly enough to prove the result held; never how to get there by hand
                                    verificationSteps = fa != null
                                        ? new[] { "Type: " + fa, "Press Enter" }
                                        : new string[0]
                                };
                            }
                            // The window is shown before the UI reply; ShowSolutionInWindow
                            // swallows its own failures, so the UI still receives the content.
                            ShowSolutionInWindow(solutionObj);
                            _sendToUi("helpContent", solutionObj);
                            return;
                        }
            }
            catch (Exception ex)
            {
                // Any failure, including a bad cast of tasks or steps, becomes a generic error
                // carrying the exception text.
                _sendToUi("error", new { message = "Help request failed.", details = ex.Message });
            }
        }

        // Always show the solution in a dedicated window, regardless of layout
        private void ShowSolutionInWindow(object solutionPayload)
        {
            try
            {
                // A null main form or null window means nothing is shown and no error is raised.
                var win = _mainForm?.GetSolutionWindow();
                win?.ShowSolution(solutionPayload);
            }
            catch (Exception)
            {
                // Best-effort: the solution window may not be available
            }
        }

        /// <summary>
        /// Abandons the exam under a retry limit chosen from Excel's readiness, then closes the
        /// solution window, restores full screen and tells the UI.
        /// </summary>
        private void HandleExitExam(JObject payload)
        {
            try
            {
                // Bounded cap on Excel calls while abandoning; a busy Excel gets no retries at all.
                using (OleMessageFilter.LimitRetry(_excelManager.IsRunning && _excelManager.CheckReady() == ExcelReadiness.Busy ? 0 : OleMessageFilter.DefaultMaxRetryMs))
                    AbandonExam("the student exited the exam");
                // Runs only after AbandonExam returns; if it throws, the catch reports an error
                // and the window and full-screen steps are skipped.
                _mainForm?.CloseSolutionWindow();
                _mainForm?.RestoreFullScreen();
                _sendToUi("examExited", new { });
            }
            catch (Exception ex)
            {
                _sendToUi("error", new { message = "Exit failed.", details = ex.Message });
            }
        }

        private void HandleSetLayout(JObject payload)
        {
            try
            {
                // A missing layout falls back to "bottom-25"; any failure while applying it is
                // ignored without telling the UI.
                var layout = (string)payload["layout"] ?? "bottom-25";
                _mainForm?.ApplyLayout(layout);
            }
            catch (Exception)
            {
            }
        }

        private void HandleCloseApp(JObject payload)
        {
            // Passing true lets PrepareForAppClose block this close once when the save fails.
            if (!PrepareForAppClose(true))
                return;  // the save failed and close was just blocked — stay open

            _mainForm?.Close();
        }

        // Close can arrive more than once (app's Close button AND form-close events), hence the one-shot guard.
        // Either keeps the session for resuming (exam in progress) or abandons it and deletes the session folder.
        // Returns false ONLY on the one-time close-block path; every other outcome returns true.
        public bool PrepareForAppClose(bool canCancel)
        {
            // Later calls return true without work. The flag is set only at the end, so after the
            // blocked path returns false it stays unset and the next close runs everything again.
            if (_appCloseHandled) return true;

            try
            {
                // Stopped first so the finish-wait timer cannot fire during teardown.
                StopFinishWaitTimer();
                if (ExamInProgress)
                {
                    // KEEP the session for resume. First try to save the open project, so the retained
                    // session.json matches what is on disk. If Excel is busy (open dialog/cell edit),
                    // the save is skipped and counts as failed.
                    var excelBusy = _excelManager.IsRunning && _excelManager.CheckReady() == ExcelReadiness.Busy;
                    var saved = true;
                    var saveError = (string)null;
                    // A negative index means no project is open; saved stays true and nothing can
                    // block the close.
                    if (_currentProjectIndex >= 0)
                    {
                        if (excelBusy)
                        {
                            saved = false;
                            saveError = "Excel is busy (a cell is being edited or a dialog box is open).";
                        }
                        else
                        {
                            // Only a Failed result counts as a failure; any other save result
                            // counts as saved.
                            saved = _excelManager.SaveWorkbook(WorkingCopyPath(_currentProjectIndex), out saveError) != WorkbookSaveResult.Failed;
                        }
                    }
                    // The block happens at most once per run and only when the caller can cancel;
                    // the next attempt keeps the session even though the save failed.
                    if (!saved && canCancel && !_closeBlockedOnce)
                    {
                        _closeBlockedOnce = true;
                        GradeLog("[Close] Not closing — the open project could not be saved: " + saveError);
                        _sendToUi("error", new
                        {
                            message = "Your latest work could not be saved, so CertReady is still open.",
                            details = saveError + " Press Enter or Esc in Excel and close any open Excel dialog boxes, then close CertReady again. (Closing again without doing this loses your most recent unsaved changes.)"
                        });
                        return false;
                    }
                    // Timers stop only after the block decision, so a blocked close leaves the
                    // exam clock running.
                    StopGradeTimer();
                    _isGradingProject = false;
                    StopTimer();

                    // A busy Excel gets no retries; otherwise calls are retried for up to 3000 ms
                    // so the close cannot hang on Excel.
                    using (OleMessageFilter.LimitRetry(excelBusy ? 0 : 3000))
                    {
                        // App settings are captured only from a workbook that was saved, so the
                        // snapshot written next matches what is on disk.
                        if (_currentProjectIndex >= 0 && saved)
                            CaptureProjectAppSettings(_currentProjectIndex);
                        // The snapshot is written before workbooks close; PersistSession returns
                        // early when there is no session folder or the exam already finished.
                        PersistSession();
                        try { _environment.EndExam(_excelManager.ApplicationObject); } catch { }
                        try { _excelManager.CloseAppOwnedWorkbooks(); } catch { }
                    }
                    // The lock is released but the folder is kept, so a later start can find and
                    // resume this session.
                    ReleaseSessionLock();
                    GradeLog("[Close] Exam in progress — kept for resume in " + _sessionDir);
                }
                else
                {
                    StopGradeTimer();
                    StopTimer();

                    // No exam in progress (none loaded or already finished): cooperate only with a not-busy Excel; never let the close hang on Excel.
                    using (OleMessageFilter.LimitRetry(_excelManager.IsRunning && _excelManager.CheckReady() == ExcelReadiness.Busy ? 0 : 3000))
                    {
                        try { _environment.EndExam(_excelManager.ApplicationObject); } catch { }
                        try { _excelManager.CloseAppOwnedWorkbooks(); } catch { }
                    }
                    // Releases the lock and deletes this session's folder, since nothing is left
                    // to resume.
                    CleanupSessionDir();
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; the close is still marked handled and returns true, so
                // the app continues closing.
                GradeLog("[Close] Cleanup failed: " + ex.Message);
            }

            _appCloseHandled = true;
            return true;
        }

        private void HandlePauseTimer(JObject payload)
        {
            // The mode is stored as an int, hence the cast of the enum for comparison.
            if (_sessionMode != (int)ExamMode.Training)   // exams cannot be paused
            {
                GradeLog("[Timer] pauseTimer ignored — the clock only pauses in Training mode");
                return;
            }
            StopTimer();
        }

        private void HandleResumeTimer(JObject payload)
        {
            // Resume is ignored without a message outside Training, once the exam is no longer
            // running, or while finishing.
            if (_sessionMode != (int)ExamMode.Training || !ExamInProgress || _isFinishing) return;
            StartTimer();
        }

        private void StartTimer()
        {
            // Stopping first guarantees a single timer, so ticks never double after repeated
            // starts.
            StopTimer();
            // A Windows Forms timer raises Tick on the UI thread, so the tick handler runs
            // alongside message handling without extra locking.
            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = 1000;
            _timer.Tick += OnTimerTick;
            _timer.Start();
        }

        private void StopTimer()
        {
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Tick -= OnTimerTick;
                _timer.Dispose();
                _timer = null;
            }
        }

        private void OnTimerTick(object sender, EventArgs e)
        {
            // The timer stops itself once the exam is no longer in progress.
            if (!ExamInProgress)
            {
                StopTimer();
                return;
            }

            _tickCount++;

            // Only Exam mode with a deadline counts down; Training or a missing deadline sends an
            // empty tick.
            if (_sessionMode == (int)ExamMode.Exam && _deadlineUtc != null)
            {
                var remaining = RemainingSeconds();
                _sendToUi("timerTick", new { remaining = remaining });
                if (remaining <= 0)
                {
                    // The countdown expired: finish the exam.
                    GradeLog("[Timer] Time limit reached — finishing the exam");
                    // Returns before the persistence check, so the expiring tick itself writes no
                    // snapshot.
                    RequestFinish("time limit reached");
                    return;
                }
            }
            else
            {
                _sendToUi("timerTick", new { });
            }

            // With a 1000 ms interval, a PersistEveryTicks value of N writes a snapshot every N
            // seconds.
            if (_tickCount % PersistEveryTicks == 0)
                PersistSession();
        }

        private int RemainingSeconds()
        {
            if (_sessionMode == (int)ExamMode.Exam && _deadlineUtc != null)
            {
                // Ceiling rounds partial seconds up: 4.2 seconds left reports 5, and anything at
                // or below zero reports 0.
                var remaining = (_deadlineUtc.Value - DateTime.UtcNow).TotalSeconds;
                return remaining <= 0 ? 0 : (int)Math.Ceiling(remaining);
            }

            // Outside an Exam-mode countdown the configured limit is returned unchanged.
            return _timeLimitSeconds;
        }

        // --- Session persistence (crash recovery) ---

        private void PersistSession()
        {
            // Nothing is written without a session folder or loaded exam, or after the exam
            // finished, so a finished state is never saved as resumable.
            if (_sessionDir == null || _exam == null || _examFinished) return;
            try
            {
                // Integer keys become invariant-culture strings because JSON property names are
                // strings; project index 2 is stored as "2".
                var workingCopies = new JObject();
                foreach (var entry in _workingCopyNames)
                    workingCopies[entry.Key.ToString(CultureInfo.InvariantCulture)] = entry.Value;

                var openedProjects = new JObject();
                foreach (var entry in _openedProjects)
                    openedProjects[entry.ToString(CultureInfo.InvariantCulture)] = new JObject
                    {
                        ["openSeq"] = _openSeq.TryGetValue(entry, out var seq) ? seq : 0L
                    };

                var appSettings = new JObject();
                foreach (var entry in _projectAppSettings)
                    appSettings[entry.Key.ToString(CultureInfo.InvariantCulture)] = entry.Value.DeepClone();

                var grades = new JObject();
                foreach (var entry in _gradeCache)
                    grades[entry.Key] = new JObject
                    {
                        ["result"] = entry.Value.Result.DeepClone(),
                        ["seq"] = entry.Value.Seq,
                        ["gradedAt"] = entry.Value.GradedAtUtc.ToString("o"),
                        ["explicit"] = entry.Value.Explicit,
                        ["incomplete"] = entry.Value.Incomplete,
                        ["errors"] = new JArray(entry.Value.Errors.Select(e => (JToken)e))
                    };

                var explicitResults = new JObject();
                foreach (var entry in _explicitResults)
                    explicitResults[entry.Key] = entry.Value.DeepClone();

                var volatilePasses = new JObject();
                foreach (var entry in _volatilePasses)
                    volatilePasses[entry.Key] = new JObject
                    {
                        ["openSeq"] = entry.Value.OpenSeq,
                        ["points"] = entry.Value.Points
                    };

                var snapshot = new JObject
                {
                    ["version"] = SessionFormatVersion,
                    ["sessionId"] = _sessionId,
                    ["examId"] = _examId,
                    ["examTitle"] = _examTitle,
                    ["mode"] = _sessionMode,
                    ["savedAt"] = DateTime.UtcNow.ToString("o"),
                    ["startedAt"] = _startedAt,
                    ["remainingSeconds"] = RemainingSeconds(),
                    ["currentProjectIndex"] = Math.Max(0, _uiProjectIndex),
                    ["currentTaskIndex"] = Math.Max(0, _currentTaskIndex),
                    ["seq"] = _seq,
                    ["taskStatuses"] = JObject.FromObject(_taskStatuses),
                    ["workingCopies"] = workingCopies,
                    ["openedProjects"] = openedProjects,
                    ["projectAppSettings"] = appSettings,
                    ["grades"] = grades,
                    ["explicitResults"] = explicitResults,
                    ["volatilePasses"] = volatilePasses
                };

                // Any failure here is only logged; the next periodic tick tries again.
                WriteAllTextAtomic(Path.Combine(_sessionDir, SessionFileName), snapshot.ToString(Formatting.Indented));
            }
            catch (Exception ex)
            {
                GradeLog("[PersistSession] " + ex.Message);
            }
        }

        // Write to a .tmp file first, then replace — so session.json is never left half-written, even on a hard crash.
        private static void WriteAllTextAtomic(string path, string contents)
        {
            // The temp file sits beside the target, so the replace or move stays on one volume.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, contents);
            try
            {
                if (File.Exists(path))
                    File.Replace(tmp, path, null);
                else
                    File.Move(tmp, path);
            }
            catch
            {
                // If replace or move throws, the temp file is copied over the target and removed
                // best-effort; a failing copy throws to the caller.
                File.Copy(tmp, path, true);
                try { File.Delete(tmp); } catch { }
            }
        }

        // Parses JSON without turning timestamps into dates, so they stay plain strings.
        private static JObject ParseJsonNoDates(string json)
        {
            // DateParseHandling.None keeps "o" timestamps as strings instead of converting them to
            // DateTime values that could reformat on the next save.
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                return JObject.Load(reader);
        }

        /// <summary>
        /// AssumeUniversal treats text without a zone as UTC, and AdjustToUniversal returns a value
        /// with Utc kind.
        /// </summary>
        private static bool TryParseUtc(string text, out DateTime value)
            => DateTime.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value);

        // Best-effort deletion of a session folder (and the session.json inside it).
        private static void TryDeleteDir(string dir)
        {
            try
            {
                // Recursive delete; a folder that no longer exists is skipped.
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
            catch (Exception ex)
            {
                GradeLog("[Sessions] Could not delete '" + dir + "': " + ex.Message);
            }
        }

        // Delete a session folder. session.json is removed FIRST, so a delete that fails part-way
        // cannot leave the session looking resumable.
        private static void DeleteSessionDir(string dir)
        {
            // A null or empty path means there is no folder to delete.
            if (string.IsNullOrEmpty(dir)) return;
            try
            {
                var snapshot = Path.Combine(dir, SessionFileName);
                // A failure here is logged, but the folder delete is still attempted.
                if (File.Exists(snapshot)) File.Delete(snapshot);
            }
            catch (Exception ex)
            {
                GradeLog("[Sessions] Could not delete the snapshot in '" + dir + "': " + ex.Message);
            }
            TryDeleteDir(dir);
        }

        // Abandon the CURRENT session: release its lock and delete its session folder.
        private void CleanupSessionDir()
        {
            // The lock goes first; clearing the fields afterwards makes later PersistSession calls
            // return early instead of recreating the deleted folder's snapshot.
            ReleaseSessionLock();
            if (_sessionDir != null) DeleteSessionDir(_sessionDir);
            _sessionDir = null;
            _sessionId = null;
        }
    }
}
