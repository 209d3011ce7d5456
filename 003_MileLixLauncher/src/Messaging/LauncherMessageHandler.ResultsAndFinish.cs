/*
 * Builds the final exam result and ends the exam session. RequestFinish checks several state flags
 * first. It ignores the request when no exam is running, finishing is already under way or the
 * exam is still starting, and it only queues the request while a project is being graded.
 * Otherwise it stops the timer and either runs RunFinish at once or polls Excel every second until
 * Excel is no longer busy or FinishBusyWaitMs has passed. RunFinish grades the current project
 * from the live workbook, reuses cached grades newer than each project's last open, regrades other
 * opened projects, and marks unopened ones Not attempted. BuildExamResult then turns these results
 * into the payload sent as examFinished, and CompleteExamTeardown closes the exam's workbooks and
 * windows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MileLix.Contracts;
using MileLix.Contracts.Interfaces;
using Newtonsoft.Json.Linq;

namespace MileLix.Launcher.Messaging
{
    public partial class LauncherMessageHandler
    {
        /// <summary>A project that could not be graded still gets a result row, so it cannot vanish from the report.</summary>
        private JObject BuildFailedProjectResult(int pi, string failure, List<string> errors)
        {
            // Each task of the project gets a row with grade 2 and 0 points, so the project's
            // pointsPossible still counts every task it defines.
            var taskResults = new JArray();
            for (int ti = 0, n = SafeTaskCount(pi); ti < n; ti++)
                taskResults.Add(BuildTaskResult(pi, ti, 2, 0, "Grading error: " + failure));
            // When errors is null nothing is recorded, but the row is still returned. The project
            // number in the message is 1-based.
            errors?.Add(string.Format("Project {0} ({1}): {2}", pi + 1, ProjectTitle(pi), failure));
            return BuildProjectResult(pi, taskResults);
        }

        /// <summary>
        /// Same shape as a failed project but with "Not attempted" evidence and no error entry.
        /// RunFinish uses it for projects that were never opened.
        /// </summary>
        private JObject BuildNotAttemptedResult(int pi)
        {
            var taskResults = new JArray();
            for (int ti = 0, n = SafeTaskCount(pi); ti < n; ti++)
                taskResults.Add(BuildTaskResult(pi, ti, 2, 0, "Not attempted"));
            return BuildProjectResult(pi, taskResults);
        }

        private JObject BuildProjectResult(int pi, JArray taskResults)
        {
            // isGraded is always true here. Both totals are summed from the task rows, so three
            // rows worth 2, 3 and 5 points with nothing earned give pointsPossible 10 and
            // pointsEarned 0.
            return new JObject
            {
                ["projectId"] = ProjectId(pi),
                ["projectNumber"] = ProjectNumber(pi),
                ["projectTitle"] = ProjectTitle(pi),
                ["isGraded"] = true,
                ["pointsEarned"] = taskResults.Sum(t => t.Value<int>("pointsEarned")),
                ["pointsPossible"] = taskResults.Sum(t => t.Value<int>("pointsPossible")),
                ["tasks"] = taskResults,
            };
        }

        private JObject BuildTaskResult(int pi, int ti, int grade, int earned, string evidence)
        {
            object task = null;
            // If the task cannot be looked up, the exception is swallowed and task stays null. The
            // Task* helpers then receive null, with ti passed to TaskId and TaskNumber.
            try { task = ProjectTasks(pi)[ti]; } catch { }
            // Earned points are clamped to the range 0 to possible: earned 7 with possible 5
            // stores 5, and earned -1 stores 0.
            int possible = TaskPoints(task);
            return new JObject
            {
                ["taskId"] = TaskId(task, ti),
                ["taskNumber"] = TaskNumber(task, ti),
                ["taskTitle"] = TaskTitle(task),
                ["grade"] = grade,
                ["pointsEarned"] = Math.Max(0, Math.Min(earned, possible)),
                ["pointsPossible"] = possible,
                ["evidence"] = evidence ?? string.Empty,
            };
        }

        /// <summary>The saved copies this pass created / rewrote, or 0 when the bridge is not an ExcelBridgeService.</summary>
        private static int CopiesMadeBy(IExcelBridge bridge)
        {
            // Both the cast and the null-conditional yield null for a null bridge or any other
            // bridge type, and the ?? turns that into 0.
            return (bridge as MileLix.Launcher.ExcelBridge.ExcelBridgeService)?.SavedCopiesMade ?? 0;
        }

        private static int CopiesReusedBy(IExcelBridge bridge)
        {
            return (bridge as MileLix.Launcher.ExcelBridge.ExcelBridgeService)?.SavedCopiesReused ?? 0;
        }

        /// <summary>
        /// Shares saved workbook copies across the opens of a grading pass. Returns null when the bridge is not an
        /// <see cref="MileLix.Launcher.ExcelBridge.ExcelBridgeService"/>.
        /// </summary>
        internal static IDisposable BeginGradingPass(IExcelBridge bridge)
        {
            // A using statement accepts a null resource, so callers can wrap a pass in using
            // whether or not sharing applies.
            return (bridge as MileLix.Launcher.ExcelBridge.ExcelBridgeService)?.ShareSavedCopies();
        }

        private void LogBridgeWorksheets(IExcelBridge bridge, string context, int pi)
        {
            // Diagnostics only, so any failure is logged and swallowed rather than interrupting
            // grading. A null bridge logs as NULL with an empty worksheet list.
            try
            {
                var names = bridge == null ? null : bridge.GetWorksheetNames();
                GradeLog($"[{context}] Project '{ProjectId(pi)}': " +
                         $"bridge={(bridge == null ? "NULL" : "OK")}, active workbook={_excelManager.GetActiveWorkbookName()}, " +
                         $"worksheets=[{string.Join(", ", names ?? new string[0])}]");
            }
            catch (Exception ex)
            {
                GradeLog($"[{context}] Bridge health check failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Centralised exam termination. Idempotent: re-entry and post-finish calls are ignored.
        /// If Excel is busy (a dialog is open), waits briefly before scoring so the open workbook
        /// isn't lost while the user closes the dialog.
        /// </summary>
        private void RequestFinish(string reason)
        {
            // The guards run in this order; only the grading-in-progress case records anything for
            // later.
            if (_exam == null || _examFinished)
            {
                GradeLog($"[FinishExam] Ignored ({reason}): no exam in progress or already finished");
                return;
            }
            if (_isFinishing)
            {
                GradeLog($"[FinishExam] Ignored ({reason}): already finishing");
                return;
            }
            if (_isStartingExam)
            {
                GradeLog($"[FinishExam] Ignored ({reason}): exam is still starting");
                return;
            }
            if (_isGradingProject)
            {
                // Only the first queued request is logged, so repeated requests during one grading
                // run do not flood the log.
                if (!_finishQueued)
                    GradeLog($"[FinishExam] ({reason}) A project is being graded — finishing as soon as grading completes");
                _finishQueued = true;
                return;
            }

            // _isFinishing is set before any waiting, so requests that arrive during the busy wait
            // stop at the earlier guard.
            _isFinishing = true;
            _pendingNavigation = null;
            StopTimer();
            GradeLog($"[FinishExam] Finishing ({reason})");

            // Any readiness state other than Busy scores immediately.
            if (_excelManager.CheckReady() != ExcelReadiness.Busy)
            {
                RunFinish(false);
                return;
            }

            GradeLog("[FinishExam] Excel is busy — waiting up to 10 s before scoring");
            _sendToUi("error", new
            {
                message = "Excel is busy, so your exam can't be scored yet.",
                detail = "Press Enter or Esc in Excel and close any open dialog boxes. Scoring starts automatically as soon as Excel is ready.",
            });

            // The stopwatch starts before polling, so the limit is measured from this request
            // rather than from the first tick.
            var waited = Stopwatch.StartNew();
            // Disposes any earlier wait timer so only one poll loop exists.
            StopFinishWaitTimer();
            _finishWaitTimer = new System.Windows.Forms.Timer();
            _finishWaitTimer.Interval = 1000;
            // Each tick stops the timer before checking Excel, so a slow CheckReady cannot overlap
            // the next tick. The timer restarts only while Excel stays busy within the limit.
            _finishWaitTimer.Tick += (s, e) =>
            {
                // A tick can still arrive after StopFinishWaitTimer has nulled the field; it is
                // ignored.
                if (_finishWaitTimer == null) return;
                _finishWaitTimer.Stop();
                var state = _excelManager.CheckReady();
                // When time runs out while Excel is still busy, scoring goes ahead with excelBusy
                // true, which marks every live-graded project incomplete.
                if (state != ExcelReadiness.Busy || waited.ElapsedMilliseconds >= FinishBusyWaitMs)
                {
                    StopFinishWaitTimer();
                    // State is re-checked because the exam may have ended or finishing may have
                    // been reset while waiting.
                    if (_exam != null && !_examFinished && _isFinishing)
                        RunFinish(state == ExcelReadiness.Busy);
                }
                else
                {
                    _finishWaitTimer?.Start();
                }
            };
            _finishWaitTimer.Start();
        }

        private void StopFinishWaitTimer()
        {
            // Safe to call repeatedly; the null check makes extra calls do nothing.
            if (_finishWaitTimer != null)
            {
                _finishWaitTimer.Stop();
                _finishWaitTimer.Dispose();
                _finishWaitTimer = null;
            }
        }

        /// <summary>
        /// Performs the actual scoring and the examFinished hand-off to the UI, and always leaves the handler
        /// in a state where RequestFinish can run again.
        /// </summary>
        private void RunFinish(bool excelBusy)
        {
            // The finally block clears _isFinishing on success and on the fatal path alike.
            try
            {
                GradeLog($"[FinishExam] Starting final grading for all projects{(excelBusy ? " (Excel still busy)" : "")}");
                var finishWatch = Stopwatch.StartNew();
                int gradedLive = 0, cachedUsed = 0, notAttempted = 0;
                int total = _projects.Length;
                // results is indexed by project index, and a non-null slot marks a project as
                // already handled.
                var results = new JObject[total];
                var gradingErrors = new List<string>();
                bool gradingIncomplete = false;

                // Grade the project open in Excel first, from its live workbook; for the others use an
                // up-to-date cached grade and reopen only those without one.
                using (OleMessageFilter.LimitRetry(excelBusy ? 0 : OleMessageFilter.DefaultMaxRetryMs))
                {
                    // The surrounding retry limit is 0 when Excel is busy, so COM calls fail fast
                    // instead of blocking. A current index of -1 means no project is open, so none
                    // is graded live first.
                    int cur = _currentProjectIndex;
                    if (cur >= 0)
                    {
                        results[cur] = GradeLiveForFinish(cur, excelBusy, gradingErrors, ref gradingIncomplete);
                        gradedLive++;
                    }

                    for (int pi = 0; pi < total; pi++)
                    {
                        if (results[pi] != null) continue;   // the live project, handled above
                        try
                        {
                            string id = ProjectId(pi);
                            // An unopened project is never reopened or graded.
                            if (!_openedProjects.Contains(pi))
                            {
                                GradeLog($"[FinishExam] Project {pi + 1}/{total} '{id}': never opened — Not attempted");
                                results[pi] = BuildNotAttemptedResult(pi);
                                notAttempted++;
                            }
                            else if (_gradeCache.TryGetValue(id, out var cached) && IsCacheCurrent(pi, cached))
                            {
                                // A cached result is used only when IsCacheCurrent passes. The
                                // DeepClone keeps the cache separate from the exam result built
                                // from it.
                                GradeLog($"[FinishExam] Project {pi + 1}/{total} '{id}': using result graded " +
                                         $"{cached.GradedAtUtc:o} ({(cached.Explicit ? "explicit grade" : "graded on leave")})");
                                results[pi] = (JObject)cached.Result.DeepClone();
                                cachedUsed++;
                            }
                            else
                            {
                                // No up-to-date result: reopen the workbook and grade it.
                                GradeLog($"[FinishExam] Project {pi + 1}/{total} '{id}': no up-to-date result — reopening its workbook");
                                // This reopens and grades the project, so it runs under the same
                                // retry limit as the current project.
                                results[pi] = GradeLiveForFinish(pi, excelBusy, gradingErrors, ref gradingIncomplete);
                                gradedLive++;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure is contained to this project: it gets a zero-point row
                            // and the whole exam is flagged incomplete, while the loop goes on.
                            GradeLog($"[FinishExam] Project {pi} CRASHED: {ex.Message}");
                            gradingIncomplete = true;
                            results[pi] = BuildFailedProjectResult(pi, ex.Message, gradingErrors);
                        }
                    }
                }

                var examResult = BuildExamResult(results, gradingIncomplete, gradingErrors);

                // _examFinished is set before dispatch so any later RequestFinish is ignored.
                _examFinished = true;
                GradeLog($"[FinishExam] Sending examFinished to UI: score={examResult.Value<int>("score")}, incomplete={gradingIncomplete}");
                _sendToUi("examFinished", new { result = examResult });
                GradeLog("[FinishExam] examFinished message dispatched to UI");
                PerfLog.Write("exam.finish", finishWatch.Elapsed.TotalMilliseconds,
                    $"exam={PerfLog.Value(_examId)} gradedLive={gradedLive} cached={cachedUsed} notAttempted={notAttempted} excelBusy={excelBusy}");

                CompleteExamTeardown();
            }
            catch (Exception ex)
            {
                // On a fatal error _examFinished may still be false. The timer restarts only if
                // the exam is running and it is a training session or time remains.
                GradeLog($"[FinishExam] FATAL: {ex.Message}\n{ex.StackTrace}");
                _sendToUi("error", new { message = "Failed to finish exam.", detail = ex.Message });
                // Leave the exam recoverable: if it isn't finished, keep the tracker running.
                if (ExamInProgress && (_sessionMode == (int)ExamMode.Training || RemainingSeconds() > 0))
                    StartTimer();
            }
            finally
            {
                _isFinishing = false;
            }
        }

        /// <summary>
        /// Grades whatever version of <paramref name="pi"/> is already open in Excel — no reopen. For the current
        /// project the Excel object model still holds that workbook's unsaved cell values, so grading from the
        /// live object is fresher than anything on disk. The current project is saved first so a later
        /// grade-from-disk agrees with this one.
        /// </summary>
        private JObject GradeLiveForFinish(int pi, bool excelBusy, List<string> gradingErrors, ref bool incomplete)
        {
            try
            {
                // For the current project, ReadVolatileBeforeSave runs before the save.
                // ClearVolatileBeforeSave runs in the finally even if grading throws.
                if (pi == _currentProjectIndex)
                {
                    ReadVolatileBeforeSave(pi);
                    // A failed save is only logged, and grading proceeds from the live workbook.
                    if (_excelManager.SaveWorkbook(WorkingCopyPath(pi), out var saveErr) == WorkbookSaveResult.Failed)
                        GradeLog($"[FinishExam] Save of project {pi + 1} failed (grading the live workbook): {saveErr}");
                }
                ProjectGrade grade;
                try { grade = GradeProjectNow(pi, true, false, "FinishExam"); }
                finally { ClearVolatileBeforeSave(); }

                // When Excel was busy, the grade is marked incomplete with an explanatory error
                // even if every value was read.
                if (excelBusy)
                {
                    grade.Incomplete = true;
                    grade.Errors.Add($"Project {pi + 1} ({ProjectTitle(pi)}): Excel was busy (a cell was being edited or a dialog box was open) during final scoring, so some answers may not have been read.");
                }
                // Incompleteness is passed back through the ref flag, and the errors are added to
                // the exam-wide list.
                if (grade.Incomplete) { incomplete = true; gradingErrors.AddRange(grade.Errors); }
                return grade.Result;
            }
            catch (Exception ex)
            {
                GradeLog($"[FinishExam] Project {pi + 1} grading crashed: {ex.Message}");
                incomplete = true;
                return BuildFailedProjectResult(pi, ex.Message, gradingErrors);
            }
        }

        /// <summary>
        /// A cached grade is current only if it is complete and was produced after the project was last opened,
        /// i.e. its <c>Seq</c> is past the project's <c>_openSeq</c> entry.
        /// </summary>
        private bool IsCacheCurrent(int pi, ProjectGrade cached)
        {
            // Seq must be strictly greater. With an open seq of 4, a cached Seq of 5 is current
            // but a Seq of 4 is not, and a project with no open entry accepts any complete cache.
            if (cached == null || cached.Incomplete) return false;
            return !_openSeq.TryGetValue(pi, out var openedAt) || cached.Seq > openedAt;
        }

        /// <summary>
        /// Combines the per-project results into the single <c>examFinished</c> payload the UI expects. Every
        /// task of every project counts toward the total, answered or not.
        /// </summary>
        private JObject BuildExamResult(JObject[] results, bool incomplete, List<string> gradingErrors)
        {
            // Points possible come from the project task definitions, not from the rows'
            // pointsPossible. A task missing from a result row therefore still counts fully toward
            // the total.
            int examEarned = 0, examPossible = 0;
            var domainTotals = new Dictionary<string, int[]>();
            for (int pi = 0; pi < results.Length; pi++)
            {
                // results[pi] may be null — fall back to an empty array so the project's tasks
                // simply earn 0 rather than NRE-ing the whole finish.
                var tasks = results[pi]?["tasks"] as JArray ?? new JArray();
                for (int ti = 0, n = SafeTaskCount(pi); ti < n; ti++)
                {
                    object task = ProjectTasks(pi)[ti];
                    string taskId = TaskId(task, ti);
                    int points = TaskPoints(task);
                    // The row is matched by taskId first, then by position when no id matches.
                    var tr = tasks.OfType<JObject>().FirstOrDefault(t => t.Value<string>("taskId") == taskId)
                             ?? (ti < tasks.Count ? tasks[ti] as JObject : null);
                    // A missing row earns 0, and earned points are clamped to the task's points
                    // just as in BuildTaskResult.
                    int earned = tr != null ? Math.Max(0, Math.Min(tr.Value<int>("pointsEarned"), points)) : 0;

                    examEarned += earned;
                    examPossible += points;

                    string domain = TaskDomain(task);
                    if (!domainTotals.TryGetValue(domain, out var totals))
                        domainTotals[domain] = totals = new int[2];
                    totals[0] += earned;
                    totals[1] += points;
                }
            }

            // The score is scaled to 1000; 37 of 50 points gives 740. Math.Round rounds halves to
            // even, so a ratio of 0.7405 gives 740.
            int examScore = examPossible > 0 ? (int)Math.Round((double)examEarned / examPossible * 1000) : 0;
            GradeLog($"[FinishExam] Score: {examEarned}/{examPossible} = {examScore}");

            var domainsArr = new JArray();
            foreach (var kv in domainTotals)
            {
                // Each domain's percentage is rounded to 0–100, and it is 0 when the domain has no
                // possible points.
                domainsArr.Add(new JObject
                {
                    ["domain"] = kv.Key,
                    ["domainName"] = DomainCatalog.DisplayName(kv.Key),
                    ["pointsEarned"] = kv.Value[0],
                    ["pointsPossible"] = kv.Value[1],
                    ["percentage"] = kv.Value[1] > 0 ? (int)Math.Round((double)kv.Value[0] / kv.Value[1] * 100) : 0,
                });
            }

            // 700 is used whenever the exam's passingScore cannot be read or converted.
            int passingScore = 700;
            try { passingScore = (int)_exam.passingScore; } catch { }

            // Duplicate error messages are removed, and completedAt is the current UTC time in
            // round-trip format.
            return new JObject
            {
                ["examId"] = _examId ?? "unknown",
                ["score"] = examScore,
                ["passed"] = examScore >= passingScore,
                ["passingScore"] = passingScore,
                ["domains"] = domainsArr,
                ["projects"] = new JArray(results.Select(r => (JToken)r)),
                ["completedAt"] = DateTime.UtcNow.ToString("o"),
                ["gradingIncomplete"] = incomplete,
                ["gradingErrors"] = new JArray(gradingErrors.Distinct().Select(e => (JToken)e)),
            };
        }

        private void CompleteExamTeardown()
        {
            var tearWatch = Stopwatch.StartNew();
            StopTimer();
            // Excel counts as busy only if it is running. A busy Excel gets 0 retries and
            // otherwise 5000 ms, and each step swallows its own exception so teardown always
            // continues.
            bool excelBusy = _excelManager.IsRunning && _excelManager.CheckReady() == ExcelReadiness.Busy;
            using (OleMessageFilter.LimitRetry(excelBusy ? 0 : 5000))
            {
                try { _environment.EndExam(_excelManager.ApplicationObject); } catch { }
                try { _excelManager.CloseAppOwnedWorkbooks(); } catch { }
            }
            // -1 marks that no project is open, the value RunFinish checks before live grading.
            _currentProjectIndex = -1;
            CleanupSessionDir();
            PerfLog.Write("exam.teardown", tearWatch.Elapsed.TotalMilliseconds, $"excelBusy={excelBusy}");
            // Close the solution window, then restore the main window from full screen.
            _mainForm?.CloseSolutionWindow();
            _mainForm?.RestoreFullScreen();
        }
    }
}
