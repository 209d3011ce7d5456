using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.Contracts.Interfaces;
using MileLix.ExamEngine.Scoring;
using MileLix.ExamEngine.Session;
using MileLix.ExamEngine.Validators;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MileLix.ExamEngine;

/// <summary>
/// Core implementation of <see cref="IExamEngine"/> that orchestrates loading content packs,
/// starting exam sessions, grading projects, and computing results.
/// </summary>
public class ExamEngineCore : IExamEngine
{
    private readonly ContentPackLoader _contentPackLoader;
    private readonly SessionManager _sessionManager;
    private readonly Dictionary<string, ExamDefinition> _loadedExams;
    private readonly Dictionary<string, ProjectDefinition> _loadedProjects;

    public ExamEngineCore()
    {
        _contentPackLoader = new ContentPackLoader();
        _sessionManager = new SessionManager();
        // Ids are matched without regard to case, so "ABC" and "abc" share one cache entry and the
        // later load replaces the earlier one.
        _loadedExams = new Dictionary<string, ExamDefinition>(StringComparer.OrdinalIgnoreCase);
        _loadedProjects = new Dictionary<string, ProjectDefinition>(StringComparer.OrdinalIgnoreCase);

        // Register all known validator types on startup
        ValidatorFactory.RegisterAll();
    }

    /// <summary>
    /// Loads an exam definition from the given content pack path.
    /// </summary>
    /// <param name="contentPackPath">Absolute path to the content pack root.</param>
    /// <param name="examId">The exam identifier (e.g., "77-482").</param>
    /// <returns>The loaded <see cref="DTOs.ExamDefinition"/>.</returns>
    /// <exception cref="InvalidOperationException">Thrown when the exam cannot be loaded.</exception>
    public ExamDefinition LoadExam(string contentPackPath, string examId)
    {
        if (string.IsNullOrWhiteSpace(contentPackPath)) throw new ArgumentNullException(nameof(contentPackPath));
        if (string.IsNullOrWhiteSpace(examId)) throw new ArgumentNullException(nameof(examId));

        try
        {
            var exam = _contentPackLoader.LoadExamDefinition(contentPackPath, examId);
            // The cache is filled only by LoadExam and LoadProject; FinishExam relies on these
            // entries and falls back to defaults for anything not loaded through this instance.
            _loadedExams[examId] = exam;
            return exam;
        }
        catch (FileNotFoundException ex)
        {
            throw new InvalidOperationException($"Exam definition '{examId}' not found in content pack at '{contentPackPath}'.", ex);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException($"Failed to deserialize exam definition '{examId}'.", ex);
        }
    }

    /// <summary>
    /// Loads a project definition from the given content pack path.
    /// </summary>
    /// <param name="contentPackPath">Absolute path to the content pack root.</param>
    /// <param name="projectId">The project identifier (e.g., "PPP-PPT").</param>
    /// <returns>The loaded <see cref="DTOs.ProjectDefinition"/>.</returns>
    /// <exception cref="InvalidOperationException">Thrown when the project cannot be loaded.</exception>
    public ProjectDefinition LoadProject(string contentPackPath, string projectId)
    {
        if (string.IsNullOrWhiteSpace(contentPackPath)) throw new ArgumentNullException(nameof(contentPackPath));
        if (string.IsNullOrWhiteSpace(projectId)) throw new ArgumentNullException(nameof(projectId));

        try
        {
            var project = _contentPackLoader.LoadProjectDefinition(contentPackPath, projectId);
            _loadedProjects[projectId] = project;
            return project;
        }
        catch (FileNotFoundException ex)
        {
            throw new InvalidOperationException($"Project definition '{projectId}' not found in content pack at '{contentPackPath}'.", ex);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException($"Failed to deserialize project definition '{projectId}'.", ex);
        }
    }

    /// <summary>
    /// Starts a new exam or practice session for the specified exam definition.
    /// </summary>
    /// <param name="exam">The exam definition to start a session for.</param>
    /// <param name="mode">Exam mode (Practice, GuidedProject, or FullExam).</param>
    /// <returns>A new <see cref="DTOs.ExamSession"/>.</returns>
    /// <exception cref="ArgumentNullException">Thrown when exam is null.</exception>
    public ExamSession StartExam(ExamDefinition exam, ExamMode mode)
    {
        if (exam == null) throw new ArgumentNullException(nameof(exam));

        return _sessionManager.CreateSession(exam, mode);
    }

    /// <summary>
    /// Grades a single project by reading the live workbook state and executing each task's validators.
    /// </summary>
    /// <param name="excel">Active Excel bridge connected to the live workbook.</param>
    /// <param name="project">The project definition to grade against.</param>
    /// <returns>A <see cref="DTOs.ProjectResult"/> with per-task results and aggregated score.</returns>
    public ProjectResult GradeProject(IExcelBridge excel, ProjectDefinition project)
    {
        // A null project produces an empty, ungraded result instead of an exception, so the caller
        // can always record something.
        if (project == null)
        {
            return new ProjectResult
            {
                ProjectId = "unknown",
                TaskResults = new List<TaskResult>(),
                TotalPoints = 0,
                MaxPoints = 0,
                AllTasksGraded = false
            };
        }

        var taskResults = new List<TaskResult>();
        var totalPoints = 0;
        var maxPointsPossible = 0;

        if (excel == null)
        {
            // No Excel bridge available — can't grade. Return a zero-score result
            // so the user sees the points that were possible.
            foreach (var task in project.Tasks ?? new List<TaskDefinition>())
            {
                // A task without validators contributes 0 possible points; Sum over Points also
                // gives 0 for an empty list.
                var taskMax = task?.Validators?.Sum(v => v.Points) ?? 0;
                maxPointsPossible += taskMax;

                taskResults.Add(new TaskResult
                {
                    TaskId = task?.TaskId ?? "unknown",
                    Result = GradeResult.Fail,
                    PointsEarned = 0,
                    PointsPossible = taskMax,
                    Evidence = "No Excel bridge available — workbook may have been closed",
                    ExpectedDescription = "",
                    GradedAt = DateTime.UtcNow
                });
            }

            // AllTasksGraded is true here even though nothing was graded, because every task has a
            // definite Fail result and none is Pending.
            return new ProjectResult
            {
                ProjectId = project.ProjectId,
                TaskResults = taskResults,
                TotalPoints = 0,
                MaxPoints = maxPointsPossible,
                AllTasksGraded = true
            };
        }

        foreach (var task in project.Tasks ?? new List<TaskDefinition>())
        {
            try
            {
                // GradeTask catches validator errors itself, so this outer catch only sees
                // failures outside a validator, such as a null task.
                var taskResult = GradeTask(excel, task);
                taskResults.Add(taskResult);
                totalPoints += taskResult.PointsEarned;
                maxPointsPossible += taskResult.PointsPossible;
            }
            catch (Exception ex)
            {
                // Task grading error — record it but continue with other tasks
                var taskMax = task?.Validators?.Sum(v => v.Points) ?? 0;
                // Recomputed from the definition because the crashed GradeTask produced no
                // PointsPossible; this keeps MaxPoints the same whether or not grading throws.
                maxPointsPossible += taskMax;

                taskResults.Add(new TaskResult
                {
                    TaskId = task?.TaskId ?? "unknown",
                    Result = GradeResult.Fail,
                    PointsEarned = 0,
                    PointsPossible = taskMax,
                    Evidence = $"Task grading crashed: {ex.Message}",
                    ExpectedDescription = "",
                    GradedAt = DateTime.UtcNow
                });
            }
        }

        return new ProjectResult
        {
            ProjectId = project.ProjectId,
            TaskResults = taskResults,
            TotalPoints = totalPoints,
            MaxPoints = maxPointsPossible,
            AllTasksGraded = taskResults.All(r => r.Result != GradeResult.Pending)
        };
    }

    /// <summary>
    /// Finalizes an exam session, computing aggregated scores, domain breakdowns,
    /// and pass/fail determination from all project results.
    /// </summary>
    /// <param name="session">The active exam session.</param>
    /// <returns>A complete <see cref="DTOs.ExamResult"/> with score and domain breakdowns.</returns>
    public ExamResult FinishExam(ExamSession session)
    {
        // Taken once at the start so FinishedAt and TimeSpent agree, including in the fallback
        // results.
        var finishedAt = DateTime.UtcNow;

        if (session == null)
        {
            return new ExamResult
            {
                AttemptId = "unknown",
                ExamId = "unknown",
                Mode = ExamMode.Practice,
                Score = 0,
                Passed = false,
                DomainScores = new Dictionary<Domain, DomainScore>(),
                ProjectResults = new List<ProjectResult>(),
                TimeSpent = TimeSpan.Zero,
                StartedAt = finishedAt,
                FinishedAt = finishedAt
            };
        }

        try
        {
            // Collect project results
            var projectResults = (session.ProjectSessions ?? new List<ProjectSession>())
                .Where(ps => ps?.Result != null)
                .Select(ps => ps.Result)
                .ToList();

            // Collect loaded project definitions
            var projectDefs = (session.ProjectSessions ?? new List<ProjectSession>())
                .Select(ps =>
                {
                    if (ps?.ProjectId == null) return null;
                    // Projects not loaded through LoadProject on this instance give no definition
                    // and are dropped from the domain breakdown only, not from the overall score.
                    _loadedProjects.TryGetValue(ps.ProjectId, out var def);
                    return def;
                })
                .Where(p => p != null)
                .ToList();

            // Calculate exam score
            var examDef = session.ExamId != null
                ? (_loadedExams.TryGetValue(session.ExamId, out var loadedExam) ? loadedExam : null)
                : null;

            // Defaults apply when the exam was not loaded through LoadExam on this instance or has
            // no value set (0), e.g. 1000 maximum with 700 to pass.
            int maxScore = examDef?.MaxScore > 0 ? examDef.MaxScore : 1000;
            int passingScore = examDef?.PassingScore > 0 ? examDef.PassingScore : 700;

            var score = ScoreCalculator.CalculateExamScore(projectResults, maxScore);
            var domainScores = ScoreCalculator.CalculateDomainScores(projectResults, projectDefs);
            var passed = ScoreCalculator.DeterminePassFail(score, passingScore);

            return new ExamResult
            {
                AttemptId = session.AttemptId ?? "unknown",
                ExamId = session.ExamId ?? "unknown",
                Mode = session.Mode,
                Score = score,
                Passed = passed,
                DomainScores = domainScores,
                ProjectResults = projectResults,
                TimeSpent = finishedAt - session.StartedAt,
                StartedAt = session.StartedAt,
                FinishedAt = finishedAt
            };
        }
        catch (Exception)
        {
            // Any scoring error yields a failed, zero-score result that keeps the session's
            // identity and timing but discards all project results.
            return new ExamResult
            {
                AttemptId = session.AttemptId ?? "unknown",
                ExamId = session.ExamId ?? "unknown",
                Mode = session.Mode,
                Score = 0,
                Passed = false,
                DomainScores = new Dictionary<Domain, DomainScore>(),
                ProjectResults = new List<ProjectResult>(),
                TimeSpent = finishedAt - session.StartedAt,
                StartedAt = session.StartedAt,
                FinishedAt = finishedAt
            };
        }
    }

    /// <summary>
    /// Persists the current session state for resume capability.
    /// </summary>
    /// <param name="session">The session to save.</param>
    /// <exception cref="ArgumentNullException">Thrown when session is null.</exception>
    public void SaveSession(ExamSession session)
    {
        if (session == null) throw new ArgumentNullException(nameof(session));

        _sessionManager.SaveSessionState(session);
    }

    /// <summary>
    /// Resumes a previously saved session by loading its saved state.
    /// </summary>
    /// <param name="sessionId">The session identifier.</param>
    /// <returns>The loaded <see cref="DTOs.ExamSession"/>.</returns>
    /// <exception cref="ArgumentNullException">Thrown when sessionId is null or empty.</exception>
    public ExamSession ResumeSession(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) throw new ArgumentNullException(nameof(sessionId));

        return _sessionManager.LoadSessionState(sessionId);
    }

    /// <summary>
    /// Grades a single task by executing all its validators.
    /// </summary>
    private TaskResult GradeTask(IExcelBridge excel, TaskDefinition task)
    {
        int pointsEarned = 0;
        int pointsPossible = 0;
        List<string> evidenceParts = new List<string>();
        List<string> expectedParts = new List<string>();
        bool allPassed = true;
        bool anyCredit = false;

        // A task without validators is a Fail worth 0 of 0 points, so it cannot affect the totals.
        if (task?.Validators == null || task.Validators.Count == 0)
        {
            return new TaskResult
            {
                TaskId = task?.TaskId ?? "unknown",
                Result = GradeResult.Fail,
                PointsEarned = 0,
                PointsPossible = 0,
                Evidence = "No validators defined for this task",
                ExpectedDescription = "",
                GradedAt = DateTime.UtcNow
            };
        }

        foreach (var validatorRule in task.Validators)
        {
            // Points are counted as possible before the validator runs, so a missing or throwing
            // validator still counts toward the maximum with nothing earned.
            pointsPossible += validatorRule.Points;

            try
            {
                var validator = ValidatorFactory.GetValidator(validatorRule.Type);
                if (validator == null)
                {
                    allPassed = false;
                    evidenceParts.Add($"No validator registered for type '{validatorRule.Type}'");
                    expectedParts.Add(validatorRule.Description ?? validatorRule.Type.ToString());
                    continue;
                }

                var validatorResult = validator.Validate(excel, validatorRule);
                pointsEarned += validatorResult.PointsEarned;

                if (validatorResult.Result == GradeResult.Pass)
                {
                    // A Pass alone also sets this flag, so a task where some validators pass and
                    // the rest fail with 0 points is graded Partial, not Fail.
                    anyCredit = true;
                }
                else if (validatorResult.Result == GradeResult.Partial)
                {
                    anyCredit = true;
                    allPassed = false;
                }
                else
                {
                    allPassed = false;
                }

                if (!string.IsNullOrEmpty(validatorResult.Evidence))
                    evidenceParts.Add(validatorResult.Evidence!);

                if (!string.IsNullOrEmpty(validatorResult.ExpectedDescription))
                    expectedParts.Add(validatorResult.ExpectedDescription!);
            }
            catch (Exception ex)
            {
                allPassed = false;
                evidenceParts.Add($"Validator error ({validatorRule.Type}): {ex.Message}");
                expectedParts.Add(validatorRule.Description ?? validatorRule.Type.ToString());
            }
        }

        GradeResult taskGradeResult;
        // Both conditions are needed: every validator must report Pass and the earned points must
        // equal the total. E.g. validators worth 2 and 3 that both pass but earn 2 and 2 give 4 of
        // 5, which is Partial.
        if (allPassed && pointsEarned == pointsPossible)
        {
            taskGradeResult = GradeResult.Pass;
        }
        else if (anyCredit || pointsEarned > 0)
        {
            taskGradeResult = GradeResult.Partial;
        }
        else
        {
            taskGradeResult = GradeResult.Fail;
        }

        return new TaskResult
        {
            TaskId = task.TaskId,
            Result = taskGradeResult,
            PointsEarned = pointsEarned,
            PointsPossible = pointsPossible,
            Evidence = string.Join("; ", evidenceParts),
            ExpectedDescription = string.Join("; ", expectedParts),
            GradedAt = DateTime.UtcNow
        };
    }
}
