using System.Collections.Generic;
using MileLix.Contracts.Enums;
using MileLix.Contracts.DTOs;

namespace MileLix.ExamEngine.Scoring
{
    /// <summary>
    /// Scores an exam from task and project results.
    /// </summary>
    /// <remarks>
    /// Scales the earned total to the maximum score by a single round at the end, so the
    /// result is exact whatever the scale (Microsoft's 1000-point maximum) instead of accumulating
    /// a per-project remainder.
    /// </remarks>
    public static class ScoreCalculator
    {
        /// <summary>
        /// Calculates exam score from list of project results (scaled to maxScore).
        /// </summary>
        public static int CalculateExamScore(
            List<ProjectResult> projectResults,
            int maxScore = 1000)
        {
            if (projectResults == null || projectResults.Count == 0)
                return 0;

            int totalPoints = 0;
            int totalMaxPoints = 0;
            foreach (var result in projectResults)
            {
                // Projects are pooled before scaling, so a project with more points weighs more;
                // example: 30/40 and 10/60 give 40/100, which is 400 out of 1000.
                totalPoints += result.TotalPoints;
                totalMaxPoints += result.MaxPoints;
            }

            // When every project has zero max points, the score is 0 instead of dividing by zero.
            if (totalMaxPoints == 0)
                return 0;

            // A midpoint is rounded up, so 699.5 becomes 700 and passes at the default mark.
            return (int)System.Math.Round((double)totalPoints / totalMaxPoints * maxScore,
                System.MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Per-domain points and percentage across all task results.
        /// </summary>
        /// <remarks>
        /// Every domain the exam defines is returned, including ones with no points, so a reader can
        /// see which areas were untested rather than having to know the syllabus. A task result names
        /// only its task, so the definitions are what tie results back to domains.
        /// </remarks>
        public static Dictionary<Domain, DomainScore> CalculateDomainScores(
            List<ProjectResult> projectResults,
            List<ProjectDefinition> projects)
        {
            var scores = new Dictionary<Domain, DomainScore>();

            // Every defined domain, so untested ones read as zero rather than absent.
            foreach (Domain domain in System.Enum.GetValues(typeof(Domain)))
            {
                scores[domain] = new DomainScore
                {
                    Domain = domain,
                    DomainName = GetDomainName(domain),
                    PointsEarned = 0,
                    PointsPossible = 0,
                    Percentage = 0
                };
            }

            if (projectResults == null || projects == null)
                return scores;

            // Results carry their task's id but not its domain, so the definitions supply it.
            var taskDomain = new Dictionary<string, Domain>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var project in projects)
            {
                if (project?.Tasks == null) continue;
                foreach (var task in project.Tasks)
                {
                    if (task?.TaskId != null) taskDomain[task.TaskId] = task.Domain;
                }
            }

            foreach (var projectResult in projectResults)
            {
                if (projectResult?.TaskResults == null) continue;
                foreach (var taskResult in projectResult.TaskResults)
                {
                    if (taskResult?.TaskId == null) continue;
                    // A result whose task is not defined is left out of every domain, but it still
                    // counts in the exam score.
                    if (!taskDomain.TryGetValue(taskResult.TaskId, out var domain)) continue;

                    scores[domain].PointsEarned += taskResult.PointsEarned;
                    scores[domain].PointsPossible += taskResult.PointsPossible;
                }
            }

            foreach (var score in scores.Values)
            {
                // The percentage is rounded to one decimal, e.g. 2 of 3 gives 66.7; a domain with
                // no points possible reads as 0, not as a division by zero.
                score.Percentage = score.PointsPossible > 0
                    ? System.Math.Round((double)score.PointsEarned / score.PointsPossible * 100, 1)
                    : 0;
            }

            return scores;
        }

        /// <summary>
        /// Points earned and points possible for one project. A null result scores zero of zero
        /// rather than failing.
        /// </summary>
        public static (int pointsEarned, int totalPoints) CalculateProjectScore(ProjectResult result)
        {
            if (result == null)
                return (0, 0);

            return (result.TotalPoints, result.MaxPoints);
        }

        /// <summary>
        /// Whether a score clears the passing mark.
        /// </summary>
        public static bool DeterminePassFail(int score, int passingScore = 700)
        {
            // The mark is inclusive: a score equal to the passing score passes.
            return score >= passingScore;
        }

        private static string GetDomainName(Domain domain)
        {
            switch (domain)
            {
                case Domain.ManageWorkbookOptions:
                    return "Manage Workbook Options and Settings";
                case Domain.ManageAndFormatData:
                    return "Manage and Format Data";
                case Domain.CreateAdvancedFormulas:
                    return "Create Advanced Formulas and Macros";
                case Domain.ManageAdvancedCharts:
                    return "Manage Advanced Charts and Tables";
                case Domain.ManageWorksheetsAndWorkbooks:
                    return "Manage Worksheets and Workbooks";
                case Domain.ManageDataCellsAndRanges:
                    return "Manage Data Cells and Ranges";
                case Domain.ManageTablesAndTableData:
                    return "Manage Tables and Table Data";
                case Domain.PerformOperationsByFormulas:
                    return "Perform Operations by Using Formulas and Functions";
                case Domain.ManageCharts:
                    return "Manage Charts";
                default:
                    // An enum value without a display name here falls back to its identifier.
                    return domain.ToString();
            }
        }
    }
}
