/*
 * Exercises the exam engine's jobs on a small content pack written into a temporary folder:
 * loading an exam and its projects, checking the pack for missing files, choosing a template,
 * saving and resuming a session, managing a project's working copy, grading a project and scaling
 * the final score. WritePack lays out a pack whose two projects share one definition and one
 * workbook, so every exam-wide total below is twice one project's. Grade finds a project's
 * template, opens it and passes the engine the bridge and the loaded project. Tests that start a
 * session remove it through SessionManager in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;
using MileLix.ExamEngine;
using MileLix.ExamEngine.Session;
using Xunit;

namespace MileLix.Tests.Engine
{
    /// <summary>The engine's jobs, on a small pack in the engine's layout (ContentPackLoader).</summary>
    public class EngineJobsTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder, deleted in
        /// Dispose, and no pack reaches another test.
        /// </summary>
        private readonly TempDir _dir = new TempDir();
        private readonly ExamEngineCore _engine = new ExamEngineCore();

        // P1: T1 (2 points) wants B1 = 42; T2 wants A1 = "Total" (3 points) and B2 = 7 (1 point).
        private const string Project = @"{""projectId"":""P1"",""title"":""Sales"",""tasks"":[
 {""taskId"":""T1"",""domain"":""ManageCharts"",""validators"":[
  {""validatorId"":""v1"",""type"":""ExcelCellValueEquals"",""points"":2,""target"":{""worksheet"":""Sheet1"",""cellReference"":""B1""},""expected"":{""value"":42}}]},
 {""taskId"":""T2"",""domain"":""ManageDataCellsAndRanges"",""validators"":[
  {""validatorId"":""v2"",""type"":""ExcelCellValueEquals"",""points"":3,""target"":{""worksheet"":""Sheet1"",""cellReference"":""A1""},""expected"":{""value"":""Total""}},
  {""validatorId"":""v3"",""type"":""ExcelCellValueEquals"",""points"":1,""target"":{""worksheet"":""Sheet1"",""cellReference"":""B2""},""expected"":{""value"":7}}]}]}";

        public void Dispose() { _dir.Dispose(); }

        /// <summary>
        /// The default exam fields end with a comma because they are spliced into exam.json just
        /// before timeLimitSeconds; an empty string drops maxScore and passingScore and still
        /// leaves valid JSON.
        /// </summary>
        private string WritePack(string examFields = @"""maxScore"":1000,""passingScore"":700,")
        {
            _dir.File("pack/manifest.json", @"{""packId"":""demo"",""examIds"":[""EX1""]}");
            _dir.File("pack/exams/EX1/exam.json", @"{""examId"":""EX1"",""title"":""Demo""," + examFields + @"""timeLimitSeconds"":600,""projectIds"":[""P1"",""P2""]}");
            foreach (var id in new[] { "P1", "P2" })
            {
                // "P1" appears in Project only as the project id, so Replace renames the project
                // and nothing else, and P2 gets the same tasks and points as P1.
                _dir.File($"pack/projects/{id}/project.json", Project.Replace("P1", id));
                // Both templates get the same cells, so both projects grade to 5 of 6.
                Xlsx.Save(_dir.File($"pack/projects/{id}/workbook-template.xlsx"), Xlsx.Book("", ("Sheet1", Cells)));
            }
            return Path.Combine(_dir.Path, "pack");
        }

        /// <summary>Each template holds A1 = Total, B1 = 42, B2 = 6: T1 passes, T2 earns 3 of 4.</summary>
        private const string Cells = "<sheetData><row r=\"1\"><c r=\"A1\" t=\"inlineStr\"><is><t>Total</t></is></c><c r=\"B1\"><v>42</v></c></row>"
            + "<row r=\"2\"><c r=\"B2\"><v>6</v></c></row></sheetData>";

        /// <summary>Grades the project's template, open in the Excel stand-in, through the launcher's bridge.</summary>
        private ProjectResult Grade(string pack, string projectId)
        {
            // The opened workbook is disposed as soon as GradeProject returns, so each call opens
            // the template again.
            using (var book = new OpenBook(new ContentPackLoader().GetWorkbookTemplatePath(pack, projectId)))
                return _engine.GradeProject(book.Bridge, _engine.LoadProject(pack, projectId));
        }

        [Fact]
        public void LoadExamAndProject_ReadThePack()
        {
            var pack = WritePack();
            var exam = _engine.LoadExam(pack, "EX1");
            var project = _engine.LoadProject(pack, "P1");

            Assert.Equal(new[] { "P1", "P2" }, exam.ProjectIds);
            Assert.Equal(new[] { "T1", "T2" }, project.Tasks.Select(t => t.TaskId));
            // Tasks[1] is T2, and its Validators[1] is v3, so the domain and validator type names
            // in the JSON must parse into their enums.
            Assert.Equal(Domain.ManageDataCellsAndRanges, project.Tasks[1].Domain);
            Assert.Equal(ValidatorType.ExcelCellValueEquals, project.Tasks[1].Validators[1].Type);
            // A project id that is not in the pack makes LoadProject throw
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => _engine.LoadProject(pack, "P9"));
        }

        [Fact]
        public void ValidateContentPack_NamesWhatIsMissing()
        {
            var pack = WritePack();
            var loader = new ContentPackLoader();
            Assert.True(loader.ValidateContentPack(pack, out var none));
            Assert.Empty(none);

            // One project loses its definition and the other its template. The report must name
            // both, each path including its project folder; Path.Combine keeps the separator right
            // for the platform.
            File.Delete(Path.Combine(pack, "projects", "P2", "project.json"));
            File.Delete(Path.Combine(pack, "projects", "P1", "workbook-template.xlsx"));

            Assert.False(loader.ValidateContentPack(pack, out var errors));
            // Exactly two errors, so the files that remain add nothing to the report.
            Assert.Equal(2, errors.Count);
            Assert.Contains(errors, e => e.Contains("Workbook template not found") && e.Contains(Path.Combine("P1", "workbook-template.xlsx")));
            Assert.Contains(errors, e => e.Contains("Project definition file not found") && e.Contains(Path.Combine("P2", "project.json")));
        }

        [Fact]
        public void TemplatePath_PrefersTheMacroEnabledTemplate()
        {
            var pack = WritePack();
            var loader = new ContentPackLoader();
            Assert.EndsWith(Path.Combine("P1", "workbook-template.xlsx"), loader.GetWorkbookTemplatePath(pack, "P1"));
            // This .xlsm file holds plain text, yet adding it beside the .xlsx is enough to switch
            // the returned path to it.
            _dir.File("pack/projects/P1/workbook-template.xlsm", "macro");
            Assert.EndsWith(Path.Combine("P1", "workbook-template.xlsm"), loader.GetWorkbookTemplatePath(pack, "P1"));
        }

        [Fact]
        public void Session_StartSaveAndResume()
        {
            var session = _engine.StartExam(_engine.LoadExam(WritePack(), "EX1"), ExamMode.Practice);
            try
            {
                Assert.Equal(new[] { "P1", "P2" }, session.ProjectSessions.Select(p => p.ProjectId));
                // A new session starts with the exam's full limit of 600 seconds.
                Assert.Equal(TimeSpan.FromSeconds(600), session.TimeRemaining);

                // A moved project index and a graded result of 5 points are set before saving, so
                // resuming must restore state, not just rebuild a fresh session.
                session.CurrentProjectIndex = 1;
                session.ProjectSessions[0].Result = Grade(WritePack(), "P1");
                _engine.SaveSession(session);
                var resumed = _engine.ResumeSession(session.SessionId);

                Assert.Equal(session.AttemptId, resumed.AttemptId);
                Assert.Equal(1, resumed.CurrentProjectIndex);
                Assert.Equal(5, resumed.ProjectSessions[0].Result.TotalPoints);
                // An unknown session id comes back as FileNotFoundException.
                Assert.Throws<FileNotFoundException>(() => _engine.ResumeSession("no-such-session"));
            }
            finally
            {
                new SessionManager().CleanupSession(session.SessionId);
            }
        }

        [Fact]
        public void WorkingCopy_MakeBackUpAndReset()
        {
            var macroTemplate = _dir.File("t.xlsm", "macro template");
            var plainTemplate = _dir.File("t.xlsx", "plain template");
            var work = Path.Combine(_dir.Path, "work");
            var manager = new WorkbookManager();

            // The working copy is named after the project id and keeps the template's extension,
            // here P1.xlsm.
            var copy = manager.PrepareWorkbook(macroTemplate, work, "P1");
            Assert.Equal(Path.Combine(work, "P1.xlsm"), copy);
            File.WriteAllText(copy, "student's work");

            // The backup holds the student's edits, not the template, and lands in a backups
            // folder inside the work folder.
            var backup = manager.BackupWorkbook(work, "P1");
            Assert.Equal(Path.Combine(work, "backups"), Path.GetDirectoryName(backup));
            Assert.Equal("student's work", File.ReadAllText(backup));

            // Resetting to a plain template drops the old macro-enabled copy, so the .xlsx one is found.
            var reset = manager.ResetWorkbook(plainTemplate, work, "P1");
            Assert.False(File.Exists(copy));
            Assert.Equal(reset, manager.GetWorkingPath(work, "P1"));
            Assert.Equal("plain template", File.ReadAllText(reset));
            // Preparing over a macro-enabled copy from a plain template leaves no stale copy to be found either.
            manager.PrepareWorkbook(macroTemplate, work, "P1");
            Assert.Equal(manager.PrepareWorkbook(plainTemplate, work, "P1"), manager.GetWorkingPath(work, "P1"));
            // P2 has no working copy, so there is nothing to back up and BackupWorkbook returns
            // null.
            Assert.Null(manager.BackupWorkbook(work, "P2"));
        }

        [Fact]
        public void GradeProject_GradesEachTaskThroughTheBridge()
        {
            var result = Grade(WritePack(), "P1");

            // T1 earns its 2 points. T2 earns 3 of 4 because A1 matches but B2 holds 6 instead of
            // 7, which gives 5 of 6 and a Partial for T2.
            Assert.Equal(5, result.TotalPoints);
            Assert.Equal(6, result.MaxPoints);
            Assert.True(result.AllTasksGraded);
            Assert.Equal(new[] { GradeResult.Pass, GradeResult.Partial }, result.TaskResults.Select(t => t.Result).ToArray());
            Assert.Equal(new[] { 2, 3 }, result.TaskResults.Select(t => t.PointsEarned));
            // The evidence quotes the value the cell actually holds.
            Assert.Contains("contains '6'", result.TaskResults[1].Evidence);
        }

        [Fact]
        public void Bridge_SaveAndCloseReportAWorkbookExcelCannotSave()
        {
            // Starts Excel through COM interop; Quit in the finally block closes it even when an
            // assert fails.
            var excel = new Microsoft.Office.Interop.Excel.Application();
            try
            {
                var path = SampleBook.Save(_dir.Path);
                // The workbook is opened read-only, so Excel cannot save it in place;
                // ProjectWorkbookName tells the bridge which open workbook belongs to the project.
                excel.Workbooks.Open(path, ReadOnly: true);
                var bridge = new MileLix.Launcher.ExcelBridge.ExcelBridgeService(excel) { ProjectWorkbookName = Path.GetFileName(path) };

                // A refused save is reported as false, and so is closing with a save. The workbook
                // is still open after that, so the last close, without saving, finds it and
                // succeeds.
                Assert.False(bridge.SaveWorkbook());
                Assert.False(bridge.CloseWorkbook(true));
                Assert.True(bridge.CloseWorkbook(false));
            }
            finally { excel.Quit(); }
        }

        // 5 of 6 points in each project: 833 of 1000, or 417 of 500.
        [Theory]
        [InlineData(@"""maxScore"":500,""passingScore"":450,", 417, false)]
        [InlineData("", 833, true)]
        [InlineData(@"""maxScore"":1000,""passingScore"":900,", 833, false)]
        public void FinishExam_ScalesToTheMaximumAndAppliesThePassMark(string examFields, int score, bool passed)
        {
            // Two projects at 5 of 6 make 10 of 12 points. 1000 × 10 / 12 = 833.3 and 500 × 10 /
            // 12 = 416.7, so the score is rounded to the nearest point, not cut off: 833 and 417.
            // 833 passes a mark of 700 but not 900, and 417 misses 450. With both fields left out,
            // the engine's defaults still give 833 and a pass.
            var pack = WritePack(examFields);
            var session = _engine.StartExam(_engine.LoadExam(pack, "EX1"), ExamMode.Practice);
            try
            {
                foreach (var project in session.ProjectSessions)
                    project.Result = Grade(pack, project.ProjectId);

                var result = _engine.FinishExam(session);

                Assert.Equal(score, result.Score);
                Assert.Equal(passed, result.Passed);
                Assert.Equal(2, result.ProjectResults.Count);
                // ManageCharts holds only T1, at 2 of 2 per project: 4 of 4 overall, or 100%.
                // ManageDataCellsAndRanges holds T2, at 3 of 4 per project: 6 of 8, or 75%. A
                // domain with no tasks still gets an entry, with 0 points possible.
                Assert.Equal(4, result.DomainScores[Domain.ManageCharts].PointsPossible);
                Assert.Equal(100, result.DomainScores[Domain.ManageCharts].Percentage);
                Assert.Equal(6, result.DomainScores[Domain.ManageDataCellsAndRanges].PointsEarned);
                Assert.Equal(75, result.DomainScores[Domain.ManageDataCellsAndRanges].Percentage);
                Assert.Equal(0, result.DomainScores[Domain.ManageAdvancedCharts].PointsPossible);
            }
            finally
            {
                new SessionManager().CleanupSession(session.SessionId);
            }
        }
    }
}
