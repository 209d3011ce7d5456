/*
 * Finds, offers and restores a saved exam session from disk, and answers project and task lookups
 * over the loaded exam. OfferResumeIfAvailable runs ScanForSavedSession at most once per handler.
 * The scan keeps the newest valid, unlocked snapshot in _resumeCandidateDir and _resumeSnapshot,
 * deletes the rest, and the offer then sends "resumeAvailable" to the UI. HandleResumeSession
 * rereads that snapshot, reloads the exam and runs the Restore helpers, which filter saved data
 * against the loaded projects through ProjectIndexOf, IsKnownTaskId and ResultMatchesProject. It
 * then takes the session lock, opens a workbook and restarts the timer. The lookups read the
 * dynamic exam objects and fall back to positional ids such as "project-1" when a field is missing
 * or access throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WinFormsControl = System.Windows.Forms.Control;
using WinFormsApplication = System.Windows.Forms.Application;

namespace MileLix.Launcher.Messaging
{
    public partial class LauncherMessageHandler
    {
        // Shows the resume banner when a saved session is available.
        private void OfferResumeIfAvailable()
        {
            // The banner is suppressed while an exam runs or is starting, so it never competes
            // with a live session.
            if (ExamInProgress || _isStartingExam)
            {
                return;
            }

            try
            {
                // The flag is set before scanning, so a scan that throws is not retried on later
                // calls; the catch below only logs it.
                if (!_resumeScanDone)
                {
                    _resumeScanDone = true;
                    ScanForSavedSession();
                }

                if (_resumeCandidateDir == null || _resumeSnapshot == null)
                {
                    return;
                }

                // The snapshot file can vanish after the scan. Clearing both fields keeps the UI
                // from offering a session that no longer exists on disk.
                if (!File.Exists(Path.Combine(_resumeCandidateDir, SessionFileName)))
                {
                    _resumeCandidateDir = null;
                    _resumeSnapshot = null;
                    return;
                }

                // Values are normalised for the UI: any mode other than Training, including a
                // missing one, is reported as Exam, and the title falls back to the exam id.
                // Remaining time is floored at zero and reads as 0 when missing, so a saved -5
                // shows as 0.
                _sendToUi("resumeAvailable", new
                {
                    examId = _resumeSnapshot.Value<string>("examId"),
                    examTitle = _resumeSnapshot.Value<string>("examTitle") ?? _resumeSnapshot.Value<string>("examId"),
                    mode = _resumeSnapshot.Value<int?>("mode") == (int)ExamMode.Training ? (int)ExamMode.Training : (int)ExamMode.Exam,
                    savedAt = _resumeSnapshot.Value<string>("savedAt"),
                    remainingSeconds = Math.Max(0, _resumeSnapshot.Value<int?>("remainingSeconds") ?? 0)
                });
            }
            catch (Exception ex)
            {
                GradeLog("[Resume] Offer failed: " + ex.Message);
            }
        }

        // Scans the sessions root for a version-2 snapshot that can be restored. Every invalid
        // session found is removed immediately. If several qualify, keep exactly one — the most
        // recently saved — and remove the others immediately too.
        private void ScanForSavedSession()
        {
            // With no sessions root there is nothing to resume, and the candidate fields are left
            // as they were.
            if (!Directory.Exists(SessionsRoot))
            {
                return;
            }

            string bestDir = null;
            JObject bestSnapshot = null;
            // The first valid snapshot is chosen by the bestSnapshot null check rather than by
            // this baseline date, so even a savedAt equal to MinValue is accepted.
            var bestSaved = DateTime.MinValue;

            foreach (var dir in Directory.GetDirectories(SessionsRoot))
            {
                // Locked folders are neither considered nor deleted. While this process holds its
                // own lock, its own folder also reads as locked, because sharing is enforced per
                // handle.
                if (IsSessionLockedByAnotherProcess(dir))
                {
                    // Another live process owns this session.
                    continue;
                }

                var snapshotPath = Path.Combine(dir, SessionFileName);
                if (!File.Exists(snapshotPath))
                {
                    // A folder with no snapshot can never be resumed, so it is removed rather than
                    // left to be rescanned.
                    GradeLog("[Resume] Removing session folder without a snapshot: " + dir);
                    TryDeleteDir(dir);
                    continue;
                }

                JObject snapshot = null;
                var saved = DateTime.MinValue;
                try
                {
                    // A parse failure leaves snapshot null, which sends the folder into the
                    // removal branch below.
                    snapshot = ParseJsonNoDates(File.ReadAllText(snapshotPath));
                }
                catch
                {
                    // Unreadable JSON — pruned below.
                }

                // A snapshot is rejected when it is null, when its version is below
                // SessionFormatVersion (a missing version reads as 0), when examId is empty, or
                // when savedAt does not parse.
                if (snapshot == null
                    || snapshot.Value<int?>("version").GetValueOrDefault() < SessionFormatVersion
                    || string.IsNullOrEmpty(snapshot.Value<string>("examId"))
                    || !TryParseUtc(snapshot.Value<string>("savedAt"), out saved))
                {
                    GradeLog("[Resume] Removing unreadable or outdated session snapshot: " + dir);
                    DeleteSessionDir(dir);
                    continue;
                }

                // The newest snapshot wins. Because the comparison is strict, on equal times the
                // folder seen first stays and the later one is deleted. Example: a folder saved at
                // t=1 becomes best, then one saved at t=2 replaces it and the t=1 folder is
                // deleted.
                if (bestSnapshot == null || saved > bestSaved)
                {
                    if (bestDir != null)
                    {
                        GradeLog("[Resume] Removing older saved session: " + bestDir);
                        DeleteSessionDir(bestDir);
                    }

                    bestDir = dir;
                    bestSnapshot = snapshot;
                    bestSaved = saved;
                }
                else
                {
                    GradeLog("[Resume] Removing older saved session: " + dir);
                    DeleteSessionDir(dir);
                }
            }

            if (bestSnapshot == null)
            {
                return;
            }

            var examId = bestSnapshot.Value<string>("examId");
            try
            {
                // Only the winner is checked against the exam content. If it fails to load, no
                // candidate remains, because the older folders were already deleted.
                _contentReader.LoadExam(examId);
            }
            catch (Exception ex)
            {
                // The exam is gone or no longer resumable; drop the saved session quietly.
                GradeLog("[Resume] Saved session for exam '" + examId + "' is not resumable (" + ex.Message + ") — removing it");
                DeleteSessionDir(bestDir);
                return;
            }

            // OfferResumeIfAvailable and HandleResumeSession read these two fields.
            _resumeCandidateDir = bestDir;
            _resumeSnapshot = bestSnapshot;

            GradeLog("[Resume] Found saved session at " + bestDir + " (exam " + examId + ", saved " + bestSnapshot.Value<string>("savedAt") + ")");
        }

        // Acquire (or re-acquire) the session lock for the current session dir.
        // If the lock can't be taken, the failure is logged and the session proceeds.
        private void AcquireSessionLock()
        {
            // Releasing first means a re-acquire never leaves an earlier stream open. When
            // _sessionDir is null, the old lock is dropped and no new one is taken.
            ReleaseSessionLock();
            if (_sessionDir == null)
            {
                return;
            }

            try
            {
                // OpenOrCreate creates the lock file if needed. FileShare.None makes probes by
                // other processes in IsSessionLockedByAnotherProcess hit an IOException for as
                // long as the stream stays in _sessionLock.
                _sessionLock = new FileStream(Path.Combine(_sessionDir, SessionLockFileName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (Exception ex)
            {
                GradeLog("[Sessions] Could not lock the session folder: " + ex.Message);
            }
        }

        private void ReleaseSessionLock()
        {
            if (_sessionLock == null)
            {
                return;
            }

            try
            {
                // Disposing closes the handle and frees the folder for other processes. The field
                // is cleared even when Dispose throws, so later calls do not retry.
                _sessionLock.Dispose();
            }
            catch
            {
                // Ignore.
            }

            _sessionLock = null;
        }

        // A session folder is claimed by another running process when its lock file is held
        // with FileShare.None. Undecidable cases read as free.
        private static bool IsSessionLockedByAnotherProcess(string dir)
        {
            // Without a lock file, nobody can own the folder.
            var lockPath = Path.Combine(dir, SessionLockFileName);
            if (!File.Exists(lockPath))
            {
                return false;
            }

            try
            {
                // The file is opened exclusively and closed at once. Success proves that no handle
                // was holding it.
                using (new FileStream(lockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                }

                return false;
            }
            catch (IOException)
            {
                // A sharing violation surfaces as an IOException and means the folder is taken.
                // Any other exception, such as an access denial, falls through to the general
                // catch.
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Does nothing when there is no candidate. Otherwise it deletes the folder and clears both
        /// fields, so a later offer or resume sees nothing.
        /// </summary>
        private void DiscardResumeCandidate(string reason)
        {
            if (_resumeCandidateDir == null)
            {
                return;
            }

            GradeLog("[Resume] Discarding saved session at " + _resumeCandidateDir + " (" + reason + ")");
            DeleteSessionDir(_resumeCandidateDir);
            _resumeCandidateDir = null;
            _resumeSnapshot = null;
        }

        // Resumes the discovered saved session with its saved remaining time.
        private void HandleResumeSession(JObject payload)
        {
            // The starting check comes first, so a double click gets a progress message instead of
            // an error.
            if (_isStartingExam)
            {
                _sendToUi("examStartProgress", new { message = "An exam is already starting. Please wait." });
                return;
            }

            if (ExamInProgress)
            {
                _sendToUi("error", new { message = "An exam is already in progress." });
                return;
            }

            // The file is rechecked on disk, since it may have been removed after the banner was
            // shown.
            if (string.IsNullOrEmpty(_resumeCandidateDir) || !File.Exists(Path.Combine(_resumeCandidateDir, SessionFileName)))
            {
                _sendToUi("error", new { message = "There is no saved exam to resume." });
                return;
            }

            // The flag is set before any work and cleared in the finally block, which also runs
            // for the early returns inside the try.
            _isStartingExam = true;
            var dir = _resumeCandidateDir;
            var totalWatch = Stopwatch.StartNew();
            double excelMs = 0;
            double openMs = 0;
            try
            {
                _sendToUi("examStartProgress", new { message = "Restoring your exam..." });

                // The snapshot is read from disk again instead of reusing _resumeSnapshot, so the
                // file's content at click time is used.
                var snapshot = ParseJsonNoDates(File.ReadAllText(Path.Combine(dir, SessionFileName)));
                var examId = snapshot.Value<string>("examId");
                object exam;
                object[] projects;
                try
                {
                    exam = _contentReader.LoadExam(examId);
                }
                catch (Exception ex)
                {
                    GradeLog("[Resume] Exam '" + examId + "' can no longer be loaded: " + ex.Message);
                    DiscardResumeCandidate("its exam is no longer available");
                    _sendToUi("error", new { message = "This exam is no longer available, so it can't be resumed.", detail = ex.Message });
                    return;
                }

                // The as-cast yields null when projects is not an object array. A missing property
                // throws at runtime and lands in the outer catch, which rolls back.
                projects = ((dynamic)exam).projects as object[];

                if (projects == null || projects.Length == 0)
                {
                    DiscardResumeCandidate("its exam has no projects");
                    _sendToUi("error", new { message = "This exam is no longer available, so it can't be resumed." });
                    return;
                }

                // The restore helpers below check indices against _projects, so they must run
                // after LoadExamState has set it.
                ResetExamState();
                LoadExamState(
                    exam,
                    projects,
                    examId,
                    snapshot.Value<int?>("mode") == (int)ExamMode.Training ? (int)ExamMode.Training : (int)ExamMode.Exam);

                _startedAt = snapshot.Value<string>("startedAt") ?? DateTime.UtcNow.ToString("o");
                // The saved remaining time is clamped into [0, _timeLimitSeconds], and a missing
                // value means the full limit. Example: with a 3600 s limit, a saved 4000 becomes
                // 3600 and a saved -10 becomes 0.
                var remaining = Math.Max(0, Math.Min(snapshot.Value<int?>("remainingSeconds") ?? _timeLimitSeconds, _timeLimitSeconds));
                // The project index is clamped to a valid slot, which exists because of the empty
                // check above. Example: a saved index of 7 with 3 projects resumes at index 2.
                var resumeIndex = Math.Max(0, Math.Min(snapshot.Value<int?>("currentProjectIndex") ?? 0, _projects.Length - 1));

                // Restore the student's task position before the first UI sync sends it.
                _currentTaskIndex = Math.Max(0, snapshot.Value<int?>("currentTaskIndex") ?? 0);
                // _seq is restored here and then raised below to the highest restored openSeq and
                // grade Seq, so new sequence numbers never fall below restored ones. Example: seq
                // 5 with an openSeq of 9 gives 9.
                _seq = Math.Max(0, snapshot.Value<long?>("seq") ?? 0);
                RestoreTaskStatuses(snapshot["taskStatuses"] as JObject);
                RestoreWorkingCopyNames(snapshot["workingCopies"] as JObject);
                RestoreOpenedProjects(snapshot["openedProjects"] as JObject);
                RestoreProjectAppSettings(snapshot["projectAppSettings"] as JObject);
                RestoreGrades(snapshot["grades"] as JObject, snapshot["explicitResults"] as JObject);
                RestoreVolatilePasses(snapshot["volatilePasses"] as JObject);
                foreach (var openSeq in _openSeq.Values)
                {
                    _seq = Math.Max(_seq, openSeq);
                }
                foreach (var grade in _gradeCache.Values)
                {
                    _seq = Math.Max(_seq, grade.Seq);
                }

                // The session id falls back to the folder name when the snapshot lacks one.
                _sessionDir = dir;
                _sessionId = snapshot.Value<string>("sessionId") ?? Path.GetFileName(dir);
                // If the lock cannot be taken, the failure is only logged and the resume
                // continues.
                AcquireSessionLock();
                _environment.BeginExam();

                _sendToUi("examStartProgress", new { message = "Starting Excel..." });
                excelMs = TimeExcelStart();
                _environment.BeginExamApp(_excelManager.ApplicationObject, _excelManager.OriginalDisplayAlerts);

                _sendToUi("examStartProgress", new { message = "Opening workbook..." });
                _currentProjectIndex = -1; // open fresh from the resume snapshot
                var openWatch = Stopwatch.StartNew();
                OpenProjectWorkbook(resumeIndex);
                openMs = openWatch.Elapsed.TotalMilliseconds;
                _mainForm?.EnterExamMode();
                _excelManager.RestoreExcel();

                // The deadline exists only in Exam mode and is counted from now, so time spent
                // while the launcher was closed is not charged. Training mode gets no deadline.
                _deadlineUtc = _sessionMode == (int)ExamMode.Exam ? (DateTime?)DateTime.UtcNow.AddSeconds(remaining) : null;
                // The candidate is cleared only after the workbook opened. If an earlier step
                // throws, both fields stay recorded.
                _resumeCandidateDir = null;
                _resumeSnapshot = null;

                _sendToUi("examLoaded", new
                {
                    exam = _exam,
                    session = BuildUiSession()
                });

                // Re-deliver already-final results so the reopened frontend shows their normal graded state.
                foreach (var item in _explicitResults)
                {
                    // Sent after examLoaded, one message for each explicit result, so the frontend
                    // already knows the projects they refer to.
                    _sendToUi("gradingComplete", new { projectId = item.Key, result = item.Value });
                }

                // The session is persisted under its restored id before the timer starts.
                PersistSession();
                StartTimer();

                GradeLog(string.Format("[Resume] Resumed session {0} for exam {1} at project {2}, {3}s remaining", _sessionId, examId, resumeIndex + 1, remaining));
                PerfLog.Write("exam.resume", totalWatch.Elapsed.TotalMilliseconds, "exam=" + PerfLog.Value(examId) + " excel=" + PerfLog.Ms(excelMs) + " open=" + PerfLog.Ms(openMs));
            }
            catch (Exception ex)
            {
                GradeLog(string.Format("[Resume] Failed: {0}", ex));
                RollBackFailedStart(false);
                _sendToUi("error", new { message = "Your saved exam could not be restored.", detail = ex.Message });
            }
            finally
            {
                _isStartingExam = false;
            }
        }

        // Discards the saved session — from the resume banner.
        private void HandleDiscardSavedSession(JObject payload)
        {
            try
            {
                DiscardResumeCandidate("the student discarded it");
                // The environment is only ended when no exam is running, so discarding from the
                // banner cannot tear down a live exam.
                if (!ExamInProgress) { _environment.EndExam(_excelManager.ApplicationObject); }
            }
            catch (Exception ex)
            {
                GradeLog("[Resume] Discard failed: " + ex.Message);
            }
        }

        // Restores the engine's per-task statuses from the snapshot. Unknown task ids and
        // invalid values are skipped.
        private void RestoreTaskStatuses(JObject statuses)
        {
            if (statuses == null)
            {
                return;
            }

            foreach (var prop in statuses.Properties())
            {
                int status;
                // Both filters must pass. Accepted statuses overwrite any entry already in
                // _taskStatuses.
                if (IsKnownTaskId(prop.Name) && TryParseTaskStatus(prop.Value, out status))
                {
                    _taskStatuses[prop.Name] = status;
                }
            }
        }

        private void RestoreWorkingCopyNames(JObject names)
        {
            if (names == null) return;
            foreach (var prop in names.Properties())
            {
                int pi;
                // Keys are project indices written as invariant integers. Keys that are
                // non-numeric or out of range are skipped.
                if (!int.TryParse(prop.Name, NumberStyles.Integer, CultureInfo.InvariantCulture, out pi)
                    || pi < 0 || pi >= _projects.Length) continue;
                // A value that is not a string becomes null and is skipped. A name must be a bare
                // file name with no invalid characters: "a/b.xlsx" differs from its GetFileName
                // result "b.xlsx" and is rejected.
                var name = prop.Value.Type == JTokenType.String ? prop.Value.Value<string>() : null;
                // Guard against a tampered snapshot steering workbook paths.
                if (string.IsNullOrEmpty(name) || name != Path.GetFileName(name)
                    || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) continue;
                _workingCopyNames[pi] = name;
            }
        }

        private void RestoreOpenedProjects(JObject opened)
        {
            if (opened == null) return;
            foreach (var prop in opened.Properties())
            {
                int pi;
                if (!int.TryParse(prop.Name, NumberStyles.Integer, CultureInfo.InvariantCulture, out pi)
                    || pi < 0 || pi >= _projects.Length) continue;
                // A project is marked as opened even when its value is not an object. In that
                // case, or when openSeq is missing, its openSeq reads as 0.
                _openedProjects.Add(pi);
                var meta = prop.Value as JObject;
                _openSeq[pi] = meta?.Value<long?>("openSeq") ?? 0L;
            }
        }

        // Volatile-set safety-save points; unknown projects dropped, counts clamped.
        private void RestoreVolatilePasses(JObject passes)
        {
            if (passes == null) return;
            foreach (var prop in passes.Properties())
            {
                var meta = prop.Value as JObject;
                // Keys take the form "projectId|rest", and the part before the first bar must be a
                // known project id. An index of 0 or below rejects keys with no bar or an empty
                // project part; "p1|x" checks "p1".
                var sep = prop.Name.IndexOf('|');
                if (meta == null || sep <= 0 || ProjectIndexOf(prop.Name.Substring(0, sep)) < 0) continue;
                // The full key is stored unchanged, and negative point counts are raised to 0.
                _volatilePasses[prop.Name] = new VolatilePass
                {
                    OpenSeq = meta.Value<long?>("openSeq") ?? 0L,
                    Points = Math.Max(0, meta.Value<int?>("points") ?? 0)
                };
            }
        }

        private void RestoreProjectAppSettings(JObject settings)
        {
            if (settings == null)
            {
                return;
            }

            foreach (var prop in settings.Properties())
            {
                int pi;
                if (!int.TryParse(prop.Name, NumberStyles.Integer, CultureInfo.InvariantCulture, out pi)
                    || pi < 0 || pi >= _projects.Length)
                {
                    continue;
                }

                // Values that are not objects are skipped, and object values are stored as they
                // are.
                var options = prop.Value as JObject;
                if (options != null)
                {
                    _projectAppSettings[pi] = options;
                }
            }
        }

        // Restores cached grades and explicit results; anything whose project or task ids / count
        // no longer match the loaded exam is dropped.
        private void RestoreGrades(JObject grades, JObject explicitResults)
        {
            if (grades != null)
            {
                foreach (var prop in grades.Properties())
                {
                    var entry = prop.Value as JObject;
                    var pi = ProjectIndexOf(prop.Name);
                    // The pattern variable binds the cached result, which must list exactly this
                    // project's current tasks.
                    if (entry == null || pi < 0 || !(entry["result"] is JObject result) || !ResultMatchesProject(pi, result))
                    {
                        GradeLog("[Resume] Dropping cached grade for '" + prop.Name + "' (no longer matches the exam)");
                        continue;
                    }

                    DateTime gradedAt;
                    // A missing or unparsable gradedAt is replaced with the restore time.
                    if (!TryParseUtc(entry.Value<string>("gradedAt"), out gradedAt))
                    {
                        gradedAt = DateTime.UtcNow;
                    }

                    // A non-array errors field gives an empty list, and each array item is stored
                    // as its ToString text.
                    _gradeCache[prop.Name] = new ProjectGrade
                    {
                        Result = result,
                        Seq = entry.Value<long?>("seq") ?? 0L,
                        GradedAtUtc = gradedAt,
                        Explicit = entry.Value<bool?>("explicit") ?? false,
                        Incomplete = entry.Value<bool?>("incomplete") ?? false,
                        Errors = entry["errors"] is JArray errorsArray
                            ? errorsArray.Select(t => t.ToString()).ToList()
                            : new List<string>()
                    };
                }
            }

            // Explicit results use the same project and task checks as the cache, but rejections
            // are not logged.
            if (explicitResults != null)
            {
                foreach (var prop in explicitResults.Properties())
                {
                    var pi = ProjectIndexOf(prop.Name);
                    var result = prop.Value as JObject;
                    if (pi >= 0 && result != null && ResultMatchesProject(pi, result))
                    {
                        _explicitResults[prop.Name] = result;
                    }
                }
            }
        }

        // A restored result is fresh only if it lists exactly this project's task ids in order.
        private bool ResultMatchesProject(int pi, JObject result)
        {
            // Example: for project tasks with ids a and b, a result listing [b, a] or just [a]
            // fails. Tasks without ids are compared by their fallback "task-N" ids on both sides.
            var tasks = result["tasks"] as JArray;
            var projectTasks = ProjectTasks(pi);
            if (tasks == null || tasks.Count != projectTasks.Length)
            {
                return false;
            }

            for (var ti = 0; ti < projectTasks.Length; ti++)
            {
                if (((tasks[ti] as JObject)?.Value<string>("taskId")) != TaskId(projectTasks[ti], ti))
                {
                    return false;
                }
            }

            return true;
        }

        private void SendExcelBusyError(string whatHappened)
        {
            // The detail text tells the student how to get Excel out of a modal state before
            // retrying.
            _sendToUi("error", new
            {
                message = "Excel is busy. " + whatHappened,
                detail = "Press Enter or Esc in Excel to finish editing the cell and close any open Excel dialog boxes (such as Excel Options), then try again."
            });
        }

        private int ProjectIndexOf(string projectId)
        {
            // Returns -1 when no exam is loaded or the id is empty. Ids are compared ordinally,
            // and the first match wins.
            if (_projects == null || string.IsNullOrEmpty(projectId))
            {
                return -1;
            }

            for (var pi = 0; pi < _projects.Length; pi++)
            {
                if (string.Equals(ProjectId(pi), projectId, StringComparison.Ordinal))
                {
                    return pi;
                }
            }

            return -1;
        }

        private bool IsKnownTaskId(string taskId)
        {
            if (_projects == null)
            {
                return false;
            }

            // Scans every task of every project and returns true as soon as any task id matches.
            for (var pi = 0; pi < _projects.Length; pi++)
            {
                var projectTasks = ProjectTasks(pi);
                for (var ti = 0; ti < projectTasks.Length; ti++)
                {
                    if (TaskId(projectTasks[ti], ti) == taskId)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private string ProjectId(int pi)
        {
            try
            {
                // A missing id, or an exception such as a missing member or a bad index, gives a
                // 1-based fallback: index 0 yields "project-1".
                return (string)((dynamic)_projects[pi]).id ?? string.Format("project-{0}", pi + 1);
            }
            catch
            {
                return string.Format("project-{0}", pi + 1);
            }
        }

        private string ProjectTitle(int pi)
        {
            try
            {
                // The title falls back the same way, with a 1-based "Project N".
                return (string)((dynamic)_projects[pi]).title ?? string.Format("Project {0}", pi + 1);
            }
            catch
            {
                return string.Format("Project {0}", pi + 1);
            }
        }

        private int ProjectNumber(int pi)
        {
            try
            {
                // A missing or unconvertible number falls back to the 1-based position.
                return (int)((dynamic)_projects[pi]).number;
            }
            catch
            {
                return pi + 1;
            }
        }

        private object[] ProjectTasks(int pi)
        {
            try
            {
                // A tasks value that is not an object array, or any access failure, gives an empty
                // array, so callers can loop without null checks.
                return ((dynamic)_projects[pi]).tasks as object[] ?? new object[0];
            }
            catch
            {
                return new object[0];
            }
        }

        private int SafeTaskCount(int pi)
        {
            return ProjectTasks(pi).Length;
        }

        private static string TaskId(object task, int ti)
        {
            try
            {
                // The task id falls back to a 1-based "task-N" from its position within its
                // project.
                return (string)((dynamic)task).id ?? string.Format("task-{0}", ti + 1);
            }
            catch
            {
                return string.Format("task-{0}", ti + 1);
            }
        }
    }
}
