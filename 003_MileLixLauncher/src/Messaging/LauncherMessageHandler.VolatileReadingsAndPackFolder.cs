using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Interfaces;
using MileLix.Contracts.Enums;
using MileLix.ExamEngine.Validators;

namespace MileLix.Launcher.Messaging
{
    /// <summary>
    /// Routes WebView2 messages to the appropriate services.
    /// </summary>
    public partial class LauncherMessageHandler
    {
        #region Tracer arrows and Watch Window entries, graded before the save
        // Excel clears tracer arrows when it saves the workbook, so checks on
        // tracer arrows and Watch Window entries are read once, just before the
        // working copy is saved, and a check that passed then is graded on that
        // reading.

        internal void CaptureVolatileBeforeSave(System.Collections.Generic.IEnumerable<object> tasks, IExcelBridge bridge)
        {
            // Cleared first, so a reading from an earlier save cannot be used, even when tasks or
            // bridge is null.
            _volatileBeforeSave.Clear();
            if (tasks == null || bridge == null) return;
            ValidatorFactory.RegisterAll();
            foreach (dynamic t in tasks)
            {
                string id = null;
                try
                {
                    id = t.id as string;
                    object[] vs = t.validators as object[];
                    if (id == null || vs == null) continue;
                    foreach (dynamic v in vs)
                    {
                        ValidatorType vt;
                        // Only validator types that Excel does not keep in the workbook are read
                        // here. Unknown or missing types are skipped.
                        if (!Enum.TryParse((v.type as string) ?? string.Empty, true, out vt) || !IsNotSavedInWorkbook(vt)) continue;
                        int pts = 0;
                        // A missing or non-integer points value counts as 0 instead of failing the
                        // task.
                        try { pts = (int)v.points; } catch { }
                        ValidatorRule rule = BuildRule(v, vt, pts, JsonConvert.SerializeObject(v.target), JsonConvert.SerializeObject(v.expected), null);
                        var validator = ValidatorFactory.GetValidator(vt);
                        // A rule without a validator id cannot be matched after the save, so it is
                        // not read.
                        if (rule.ValidatorId != null && validator != null)
                        {
                            var res = validator.Validate(bridge, rule);
                            // The key is task id and validator id joined by "|".
                            // UseReadingBeforeSave builds the same key, so both must stay in step.
                            _volatileBeforeSave[id + "|" + rule.ValidatorId] = res;
                            GradeLog(string.Format("[Grading] {0} {1} read before the save: {2} ({3})", id, vt, res.Result, res.Evidence));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure skips the rest of this task's validators but leaves readings
                    // already stored for it, and moves on to the next task.
                    GradeLog("[Grading] " + (id ?? "a task") + ": reading tracer arrows / watches before the save failed: " + ex.Message);
                    continue;
                }
            }
        }

        internal void ClearVolatileBeforeSave()
        {
            _volatileBeforeSave.Clear();
        }

        // The reading taken just before the save, for trace arrows / watches only:
        // Excel removes them when it saves, so the read after the save can fail
        // for an answer that was right when the trainee handed in.
        private TaskResult UseReadingBeforeSave(string taskId, ValidatorRule rule, TaskResult result)
        {
            TaskResult before;
            // Only a wrong answer after the save is replaced, and only when the reading before the
            // save was Correct. A missing task id or a key not in the map leaves the result as
            // graded.
            if (result.Result == GradeResult.Correct || taskId == null || !_volatileBeforeSave.TryGetValue(taskId + "|" + rule.ValidatorId, out before) || before.Result != GradeResult.Correct)
                return result;
            GradeLog(string.Format("[Grading] {0} {1}: using the reading from before the save ({2} after it)", taskId, rule.ValidatorId, result.Result));
            return new TaskResult
            {
                TaskId = result.TaskId,
                Result = GradeResult.Correct,
                PointsEarned = before.PointsEarned,
                PointsPossible = result.PointsPossible,
                Evidence = before.Evidence + " (read before the workbook was saved: Excel clears tracer arrows when it saves or recalculates)",
                ExpectedDescription = result.ExpectedDescription,
                GradedAt = DateTime.UtcNow
            };
        }

        // For a project with trace arrow or Watch Window checks, the trainee's
        // working copy is activated and read before it is saved.
        private void ReadVolatileBeforeSave(int pi)
        {
            // Cleared before the early returns, so a project without these checks, or with Excel
            // not running, is graded on the read after the save only.
            _volatileBeforeSave.Clear();
            try
            {
                var tasks = ProjectTasks(pi);
                if (!System.Linq.Enumerable.Any(tasks, HasVolatileValidator) || !_excelManager.IsRunning) return;
                string wb = WorkingCopyName(pi);
                // If the working copy cannot be activated, nothing is read, since the bridge would
                // be looking at another workbook.
                if (!_excelManager.ActivateWorkbook(wb)) return;
                // Makes the working copy the project workbook before the validators read through
                // the bridge.
                _excelManager.SetProjectWorkbook(wb);
                CaptureVolatileBeforeSave(tasks, _excelManager.Bridge);
            }
            catch (Exception ex)
            {
                // The project number is shown counting from 1; pi counts from 0.
                GradeLog(string.Format("[Grading] Reading tracer arrows / watches before the save of project {0} failed: {1}", pi + 1, ex.Message));
            }
        }

        private static bool HasVolatileValidator(object taskObj)
        {
            try
            {
                var vs = ((dynamic)taskObj).validators as object[];
                if (vs == null) return false;
                foreach (dynamic v in vs)
                {
                    ValidatorType vt;
                    if (Enum.TryParse((v.type as string) ?? string.Empty, true, out vt) && IsNotSavedInWorkbook(vt))
                        return true;
                }
            }
            catch { }
            return false;
        }

        #endregion

        #region Passes kept across a reopened workbook, and a trace seen once

        // A trace arrow or watch check that passed counts for the attempt: once the
        // project's workbook has been reopened since that pass, the earlier pass is
        // kept. A failure while the same opening is still current forgets it.
        private TaskResult KeepEarlierVolatilePass(int pi, string taskId, ValidatorRule rule, TaskResult result)
        {
            long open;
            // A project with no recorded opening reads as 0, so a pass stored then is kept only
            // after an opening number above 0 is recorded.
            _openSeq.TryGetValue(pi, out open);
            // The key includes the project id as well as task and validator, so equal task ids in
            // different projects do not share a pass.
            string key = ProjectId(pi) + "|" + taskId + "|" + rule.ValidatorId;
            if (result.Result == GradeResult.Correct)
            {
                // Every pass overwrites the stored one, recording the current opening and the
                // points just earned.
                _volatilePasses[key] = new VolatilePass { OpenSeq = open, Points = result.PointsEarned };
                return result;
            }
            VolatilePass pass;
            if (!_volatilePasses.TryGetValue(key, out pass)) return result;
            // OpenSeq at or above the current opening means the pass came from this same opening,
            // so the failure is real and the stored pass is dropped. Only a pass from an earlier
            // opening survives a failure.
            if (pass.OpenSeq >= open)
            {
                _volatilePasses.Remove(key);
                return result;
            }
            GradeLog(string.Format("[Grading] {0}: kept the pass seen before the workbook was reopened ({1} now)", key, result.Result));
            return new TaskResult
            {
                TaskId = result.TaskId,
                Result = GradeResult.Correct,
                PointsEarned = pass.Points,
                PointsPossible = result.PointsPossible,
                Evidence = "Checked and correct earlier. Excel does not save trace arrows or Watch Window entries in the workbook, and this project's workbook has been reopened since, so the earlier check counts.",
                ExpectedDescription = result.ExpectedDescription,
                GradedAt = DateTime.UtcNow
            };
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Finds the content-packs directory by searching upward from the given directory.
        /// Setup installs the launcher under Program Files,
        /// while content-packs ship beside the root executable on removable media (F:\content-packs)
        /// or a local copy (C:\certready\content-packs). Searching upward covers any layout.
        /// </summary>
        private static string FindContentPacksDir(string startDir)
        {
            // A packaged app looks only beside the start directory, without searching upward.
            if (PackagedApp.IsPackaged)
                return Path.Combine(startDir, "content-packs");
            string dir = startDir;
            // At most ten levels are searched: the start directory and up to nine parents,
            // stopping at the root.
            for (int i = 0; i < 10; i++)
            {
                string candidate = Path.Combine(dir, "content-packs");
                if (Directory.Exists(candidate))
                    return candidate;
                var parent = Directory.GetParent(dir);
                if (parent == null) break;
                dir = parent.FullName;
            }
            // When nothing is found, the path beside the start directory is returned even though
            // it does not exist.
            return Path.Combine(startDir, "content-packs");
        }

        #endregion

        private sealed class VolatilePass
        {
            public long OpenSeq;
            public int Points;
        }

        private sealed class ProjectGrade
        {
            public JObject Result;
            public long Seq;
            public DateTime GradedAtUtc;
            public bool Explicit;
            public bool Incomplete;
            public List<string> Errors = new List<string>();
        }
    }
}
