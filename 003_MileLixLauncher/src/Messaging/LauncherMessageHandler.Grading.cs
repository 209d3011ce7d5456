/*
 * Grades one task by running each of its validators through the Excel bridge and summing the
 * points they earn. It returns status 1 (correct), 2 (incorrect) or 3 (partial), plus the points,
 * the joined evidence, and whether a retry could help. For trace-arrow and watch validators, the
 * result is first passed through UseReadingBeforeSave. When a project index is given, it also goes
 * through KeepEarlierVolatilePass. Per-validator and per-task timings, with saved-copy counts, go
 * to LastTaskTiming and PerfLog.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using MileLix.Contracts.Interfaces;
using MileLix.Contracts.Enums;
using MileLix.Contracts.DTOs;
using MileLix.ExamEngine.Validators;

namespace MileLix.Launcher.Messaging
{
    public partial class LauncherMessageHandler
    {
        // =============================================================
        // GRADE TASK WITH EXCEL (via COM Bridge)
        // =============================================================
        internal (int status, int earned, string evidence, bool retryable) GradeTaskWithExcel(dynamic taskObj, IExcelBridge bridge, int projectIndex = -1, int taskIndex = -1)
        {
            // The task total is the threshold for full credit; earned points at or above it are
            // capped to exactly this value.
            int taskPoints = (int)taskObj.points;
            var taskTimer = System.Diagnostics.Stopwatch.StartNew();
            var timing = new TaskTiming { TaskId = taskObj.id as string };
            // These counters are read before grading so the differences taken at the end cover
            // only this task. For example, copies made going from 4 to 6 gives 2.
            int copiesMade0 = CopiesMadeBy(bridge), copiesReused0 = CopiesReusedBy(bridge);
            // This is assigned before the early returns, so callers see this task's timing object
            // even when grading stops at once.
            LastTaskTiming = timing;
            GradeLog($"Task {taskObj.id}: totalPoints={taskPoints}, bridge={(bridge != null ? "OK" : "NULL")}");

            if (bridge == null)
            {
                GradeLog($"Task {taskObj.id}: No bridge → Incorrect");
                // A missing bridge is reported as incorrect but retryable, unlike the
                // missing-validator case below.
                return (2, 0, "No Excel bridge available", true);
            }

            // Anything that is not an object array becomes null here and is treated as having no
            // validators.
            object[] validators = taskObj.validators as object[];
            if (validators == null || validators.Length == 0)
            {
                return (2, 0, "No validators defined", false);
            }

            // Register all validators
            ValidatorFactory.RegisterAll();

            int earnedPoints = 0;
            int checkedCount = 0;
            int passedCount = 0;
            bool anyRetryable = false;
            var details = new List<string>();

            foreach (dynamic v in validators)
            {
                string type = v.type as string;
                int pts = 0;

                // Resilient points type coercion — content packs may have string or null
                try { pts = (int)v.points; } catch { pts = 0; }

                try
                {
                    // Parse validator type
                    if (!Enum.TryParse<ValidatorType>(type, true, out ValidatorType vType))
                    {
                        string validTypes = string.Join(", ", Enum.GetNames(typeof(ValidatorType)));
                        GradeLog($"[Grading] UNKNOWN VALIDATOR TYPE '{type}' — FAILING task. Check content pack JSON. Valid types: {validTypes}");
                        details.Add($"[{type}] FAILED: unknown validator type — check content pack");
                        checkedCount++;
                        continue;
                    }

                    // Build ValidatorRule
                    string targetJson = JsonConvert.SerializeObject(v.target);
                    string expectedJson = JsonConvert.SerializeObject(v.expected);
                    // Every iteration increments checkedCount once, so the fallback id is the
                    // validator's position. The third validator, for example, gets "v-2".
                    ValidatorRule rule = BuildRule(v, vType, pts, targetJson, expectedJson, $"v-{checkedCount}");

                    // Get validator from factory
                    IValidator validator = ValidatorFactory.GetValidator(vType);
                    if (validator == null)
                    {
                        GradeLog($"Validator {type}: NOT REGISTERED in factory — task will fail");
                        details.Add($"[{type}] FAILED: validator not registered in factory");
                        checkedCount++;
                        continue;
                    }

                    // Validate
                    var validatorTimer = System.Diagnostics.Stopwatch.StartNew();
                    TaskResult result;
                    // The finally block records this validator's time even when Validate throws;
                    // the exception still reaches the outer catch.
                    try { result = validator.Validate(bridge, rule); }
                    finally
                    {
                        timing.Validators.Add(new ValidatorTiming
                        {
                            ValidatorId = rule.ValidatorId,
                            Type = type,
                            Milliseconds = validatorTimer.Elapsed.TotalMilliseconds
                        });
                    }

                    // The result is adjusted by UseReadingBeforeSave first, and only afterwards
                    // may an earlier pass be kept for this project task.
                    if (IsNotSavedInWorkbook(vType))
                        result = UseReadingBeforeSave(taskObj.id as string, rule, result);

                    if (projectIndex >= 0 && IsNotSavedInWorkbook(vType))
                        result = KeepEarlierVolatilePass(projectIndex, TaskId(taskObj, taskIndex), rule, result);

                    GradeLog($"Validator {type}: result={result.Result}, earned={result.PointsEarned}/{rule.Points}, evidence={result.Evidence}");
                    details.Add($"[{type}] {result.Result}: {result.Evidence}");
                    checkedCount++;

                    // Correct and PartialCorrect both count as passed and add the validator's own
                    // PointsEarned. Any other result adds nothing.
                    if (result.Result == GradeResult.Correct)
                    {
                        passedCount++;
                        earnedPoints += result.PointsEarned;
                    }
                    else if (result.Result == GradeResult.PartialCorrect)
                    {
                        passedCount++;
                        earnedPoints += result.PointsEarned;
                    }
                }
                catch (Exception vex)
                {
                    // Only busy or disconnected COM errors make the task retryable; other
                    // exceptions are just logged as errors.
                    if (ComErrors.IsBusy(vex) || ComErrors.IsDisconnected(vex))
                        anyRetryable = true;

                    GradeLog($"Validator {type} EXCEPTION: {vex.Message}");
                    details.Add($"[{type}] ERROR: {vex.Message}");
                    checkedCount++;
                }
            }

            // Determine final status
            GradeLog($"Task {taskObj.id}: checked={checkedCount}, passed={passedCount}, earned={earnedPoints}/{taskPoints}");
            timing.Milliseconds = taskTimer.Elapsed.TotalMilliseconds;
            // Subtracting the starting counts yields the copies made and reused during this task.
            timing.SavedCopiesMade = CopiesMadeBy(bridge) - copiesMade0;
            timing.SavedCopiesReused = CopiesReusedBy(bridge) - copiesReused0;
            PerfLog.Write("grade.task", timing.Milliseconds,
                $"task={PerfLog.Value(timing.TaskId)} validators={timing.ValidatorSummary()} savedCopies={timing.SavedCopiesMade} " +
                $"reused={timing.SavedCopiesReused}");
            string combined = string.Join(" | ", details);
            if (checkedCount == 0)
                return (2, 0, "No validators checked", anyRetryable);
            // With taskPoints 10: earning 12 returns status 1 with 10 points, earning 4 returns
            // status 3 with 4, and earning 0 returns status 2.
            if (earnedPoints >= taskPoints)
                return (1, taskPoints, combined, anyRetryable);  // Correct
            if (earnedPoints > 0)
                return (3, earnedPoints, combined, anyRetryable); // Partial
            return (2, 0, combined, anyRetryable);                // Incorrect
        }

        // Validator types whose reading may depend on edits not yet saved in the workbook.
        private static bool IsNotSavedInWorkbook(ValidatorType type)
        {
            // Only these trace-arrow validators and WatchExists are treated as depending on state
            // that the saved workbook does not hold.
            switch (type)
            {
                case ValidatorType.TracePrecedentsVisible:
                case ValidatorType.TraceDependentsVisible:
                    return true;
                default:
                    return type == ValidatorType.WatchExists;
            }
        }
    }
}
