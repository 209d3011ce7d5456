/*
 * Checks launcher rules in isolation: which content-pack faults keep an exam out of discovery and
 * loading, how a resumed session clamps or drops saved values that no longer fit the sample exam,
 * which saved session folders discoverExams deletes, and how one task's grade and points follow
 * from its validators. Pack and grading cases build their files in a per-test TempDir. Session
 * cases write session.json through Ui.WriteSession under the shared test data folder, then send
 * discoverExams before resumeSession.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using MileLix.Launcher.Messaging;
using MileLix.Tests.Engine;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MileLix.Tests.Launcher
{
    /// <summary>What ContentPackReader leaves out of discovery, on a tiny pack built per case.</summary>
    public class ContentPackReaderTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own temporary folder, which Dispose removes.
        /// </summary>
        private readonly TempDir _dir = new TempDir();

        public void Dispose() { _dir.Dispose(); }

        /// <summary>
        /// Only the fault-free pack and the hidden release candidate under owner preview are
        /// listed. Structural faults make LoadExam throw InvalidDataException, and hidden packs
        /// that are not shown throw FileNotFoundException.
        /// </summary>
        [Theory]
        [InlineData("none", true, null)]
        [InlineData("unknown validator type", false, typeof(InvalidDataException))]
        [InlineData("numeric validator type", false, typeof(InvalidDataException))]
        [InlineData("no template", false, typeof(InvalidDataException))]
        [InlineData("project not found", false, typeof(InvalidDataException))]
        [InlineData("no projects", false, typeof(InvalidDataException))]
        [InlineData("missing auxiliary workbook", false, typeof(InvalidDataException))]
        [InlineData("workbook as source file", false, typeof(InvalidDataException))]
        [InlineData("hidden pack", false, typeof(FileNotFoundException))]
        [InlineData("hidden release candidate", false, typeof(FileNotFoundException))]
        [InlineData("hidden release candidate, owner preview", true, null)]
        [InlineData("release candidate as text, owner preview", false, typeof(FileNotFoundException))]
        public void DiscoverExams_LeavesOutWhatCannotRun(string fault, bool listed, Type loadError)
        {
            // A minimal valid pack has one exam with one project, p1, whose single task has one
            // ExcelCellValueEquals check worth 5 points; each case then breaks one part of it.
            var manifest = new JObject { ["packName"] = "Tiny", ["certificationCode"] = "MO-210" };
            var exam = new JObject { ["examId"] = "ex", ["title"] = "Tiny", ["projectIds"] = new JArray("p1"), ["timeLimitSeconds"] = 600 };
            var validator = new JObject { ["validatorId"] = "v", ["type"] = "ExcelCellValueEquals", ["points"] = 5,
                ["target"] = new JObject { ["worksheet"] = "Sheet1", ["cellReference"] = "A1" }, ["expected"] = new JObject { ["value"] = 1 } };
            var project = new JObject { ["projectId"] = "p1", ["title"] = "P1", ["workbookTemplate"] = "p1.xlsx",
                ["tasks"] = new JArray(new JObject { ["taskId"] = "t1", ["taskNumber"] = 1, ["instruction"] = "Do it", ["validators"] = new JArray(validator) }) };
            // A case ending in owner preview sets the preview variable and then uses the setup of
            // the case named before the comma.
            bool template = true, preview = fault.EndsWith("owner preview");
            switch (fault.Replace(", owner preview", ""))
            {
                // An unknown type name and a numeric string are both refused as validator types.
                case "unknown validator type": validator["type"] = "CellLooksRight"; break;
                case "numeric validator type": validator["type"] = "3"; break;
                case "no template": template = false; break;
                // p2 is listed in the exam but has no project folder.
                case "project not found": exam["projectIds"] = new JArray("p1", "p2"); break;
                case "no projects": exam["projectIds"] = new JArray(); break;
                // The auxiliary workbook is named but never written.
                case "missing auxiliary workbook": project["auxiliaryWorkbooks"] = new JArray("lookup.xlsx"); break;
                // The source file exists but has a workbook extension, and the pack is still
                // refused.
                case "workbook as source file": project["sourceFiles"] = new JArray("data.xls"); _dir.File("pack/exams/ex/projects/p1/data.xls", "x"); break;
                case "hidden pack": manifest["hidden"] = true; break;
                case "hidden release candidate": manifest["hidden"] = true; manifest["releaseCandidate"] = true; break;
                // releaseCandidate as the string "true" is not taken as the boolean, so the pack
                // stays hidden even under preview.
                case "release candidate as text": manifest["hidden"] = true; manifest["releaseCandidate"] = "true"; break;
            }
            _dir.File("pack/manifest.json", manifest.ToString());
            _dir.File("pack/exams/ex/exam.json", exam.ToString());
            _dir.File("pack/exams/ex/projects/p1/project.json", project.ToString());
            // The template only has to exist for the fault-free pack to load; its content is not a
            // real workbook.
            if (template) _dir.File("pack/exams/ex/projects/p1/p1.xlsx", "workbook");

            var previous = Environment.GetEnvironmentVariable(ContentPackReader.PreviewVariable);
            // Setting null removes the variable, so non-preview cases run with it unset; the
            // previous value is restored in finally.
            Environment.SetEnvironmentVariable(ContentPackReader.PreviewVariable, preview ? "1" : null);
            try
            {
                var reader = new ContentPackReader(Path.Combine(_dir.Path));
                // Exam ids are read through JObject.FromObject, whatever type DiscoverExams
                // returns.
                var ids = reader.DiscoverExams().Select(e => (string)JObject.FromObject(e)["examId"]);

                Assert.Equal(listed ? new[] { "ex" } : new string[0], ids);
                // LoadExam is tried even for exams left out of the list, to show how each fault
                // fails.
                if (loadError == null) Assert.NotNull(reader.LoadExam("ex"));
                else Assert.Throws(loadError, () => reader.LoadExam("ex"));
            }
            finally
            {
                Environment.SetEnvironmentVariable(ContentPackReader.PreviewVariable, previous);
            }
        }
    }

    /// <summary>What a resumed session takes from its saved snapshot, and which saved sessions are thrown away.</summary>
    [Collection("Launcher")]
    public class SessionResumeTests
    {
        /// <summary>
        /// Remaining time is clamped to 0..1800 and the project index to 0..1 for the two-project
        /// exam. 9999 and 7 become 1800 and 1, negatives become 0 and 0, and missing values give
        /// the full 1800 and project 0.
        /// </summary>
        [Theory]
        [InlineData(9999, 7, 1800, 1)]
        [InlineData(-5, -3, 0, 0)]
        [InlineData(null, null, 1800, 0)]
        public void Resume_ClampsTheClockAndProjectToTheExam(int? savedRemaining, int? savedProject, int remaining, int project)
        {
            using (var ui = Ui.Fresh())
            {
                // WriteSession leaves null fields out of the snapshot.
                Ui.WriteSession("session-1", new { remainingSeconds = savedRemaining, currentProjectIndex = savedProject });
                ui.Send("discoverExams");
                ui.Send("resumeSession");

                var session = ui.Last("examLoaded")["session"];
                Assert.Equal(remaining, (int)session["remainingSeconds"]);
                Assert.Equal(project, (int)session["currentProjectIndex"]);
                // The workbook that opens follows the clamped project index.
                Assert.Equal(project == 0 ? "sales.xlsx" : "contacts.xlsx", ui.Excel.GetActiveWorkbookName());
            }
        }

        [Fact]
        public void Resume_DropsSavedStateThatNoLongerFitsTheExam()
        {
            using (var ui = Ui.Fresh())
            {
                var staleGrade = new JObject { ["projectId"] = "sales", ["tasks"] = new JArray(new JObject { ["taskId"] = "old-task" }) };
                // The saved values are a status 3 on sales-2, a status for a task the exam lacks,
                // a status 7 on sales-3, working copies that point outside the session folder or
                // at project index 9, and a sales grade naming a task the exam lacks.
                var dir = Ui.WriteSession("session-1", new
                {
                    taskStatuses = new Dictionary<string, object> { ["sales-2"] = 3, ["ghost-task"] = 2, ["sales-3"] = 7 },
                    workingCopies = new Dictionary<string, string> { ["0"] = "../escaped.xlsx", ["9"] = "other.xlsx" },
                    grades = new { sales = new { result = staleGrade, seq = 1 } },
                    explicitResults = new { sales = staleGrade }
                });
                ui.Send("discoverExams");
                ui.Send("resumeSession");

                var tasks = ui.Last("examLoaded")["session"]["projects"][0]["tasks"];
                // Only sales-2's status 3 survives; sales-3's 7 is dropped.
                Assert.Equal(3, (int)tasks[1]["status"]);
                Assert.Null(tasks[2]["status"]);
                // The stale grade is neither marked on the project nor sent again as
                // gradingComplete.
                Assert.Null(ui.Last("examLoaded")["session"]["projects"][0]["isGraded"]);
                Assert.Equal(0, ui.Count("gradingComplete"));
                // The sales working copy is recreated inside the session folder, and nothing is
                // written at the ../escaped.xlsx path.
                Assert.True(File.Exists(Path.Combine(dir, "sales.xlsx")));
                Assert.False(File.Exists(Path.Combine(Ui.SessionsRoot, "escaped.xlsx")));
                // The snapshot saved after resuming keeps only the surviving status and has no
                // sales grade.
                Assert.Equal(new[] { "sales-2" }, ((JObject)Ui.Snapshot["taskStatuses"]).Properties().Select(p => p.Name));
                Assert.Null(Ui.Snapshot["grades"]["sales"]);
            }
        }

        /// <summary>
        /// Each fault leaves a folder that discoverExams deletes; only in the older-of-two case is
        /// another session offered, the newer one, which stays.
        /// </summary>
        [Theory]
        [InlineData("no snapshot")]
        [InlineData("unreadable snapshot")]
        [InlineData("version 1")]
        [InlineData("no exam id")]
        [InlineData("unreadable savedAt")]
        [InlineData("exam gone")]
        [InlineData("older of two")]
        public void SavedSession_ThatCannotBeResumedIsDeleted(string fault)
        {
            using (var ui = Ui.Fresh())
            {
                var dir = Path.Combine(Ui.SessionsRoot, "session-bad");
                string newer = null;
                switch (fault)
                {
                    case "no snapshot": Directory.CreateDirectory(dir); break;
                    // A complete snapshot is written first and then overwritten with truncated
                    // JSON.
                    case "unreadable snapshot": Ui.WriteSession("session-bad", new { }); File.WriteAllText(Path.Combine(dir, "session.json"), "{\"version\":"); break;
                    case "version 1": Ui.WriteSession("session-bad", new { version = 1 }); break;
                    // Passing null drops examId from the snapshot.
                    case "no exam id": Ui.WriteSession("session-bad", new { examId = (string)null }); break;
                    case "unreadable savedAt": Ui.WriteSession("session-bad", new { savedAt = "yesterday" }); break;
                    // retired-exam is not an exam in the sample pack.
                    case "exam gone": Ui.WriteSession("session-bad", new { examId = "retired-exam" }); break;
                    case "older of two":
                        // The bad session's savedAt is an hour before the good one's.
                        Ui.WriteSession("session-bad", new { savedAt = DateTime.UtcNow.AddHours(-1).ToString("o") });
                        newer = Ui.WriteSession("session-good", new { });
                        break;
                }

                ui.Send("discoverExams");

                Assert.False(Directory.Exists(dir));
                Assert.Equal(newer != null ? 1 : 0, ui.Count("resumeAvailable"));
                if (newer != null) Assert.True(Directory.Exists(newer));
            }
        }
    }

    /// <summary>How a task's grade follows from the points its validators earn (GradeTaskWithExcel).</summary>
    [Collection("Launcher")]
    public class TaskGradeTests : IDisposable
    {
        private readonly TempDir _dir = new TempDir();

        public void Dispose() { _dir.Dispose(); }

        // A1 holds 1 and A2 holds 2; the task's first check (4 points) wants a1, its second (6 points) wants a2.
        [Theory]
        [InlineData(1, 0, 10, 3, 4)]
        [InlineData(0, 0, 10, 2, 0)]
        [InlineData(1, 2, 5, 1, 5)]
        public void Task_GradeFollowsTheValidatorPoints(int a1, int a2, int taskPoints, int grade, int earned)
        {
            // A one-sheet workbook holds 1 in A1 and 2 in A2, which the two checks compare with a1
            // and a2.
            var path = Xlsx.Save(Path.Combine(_dir.Path, "t.xlsx"), Xlsx.Book("", ("Sheet1",
                "<sheetData><row r=\"1\"><c r=\"A1\"><v>1</v></c></row><row r=\"2\"><c r=\"A2\"><v>2</v></c></row></sheetData>")));
            // The task is an ExpandoObject with id, points and validators members.
            var task = Expando(("id", "t1"), ("points", taskPoints), ("validators", new object[]
            {
                Check("v1", "A1", a1, 4),
                Check("v2", "A2", a2, 6)
            }));
            // The handler's sender does nothing and it has no form; only GradeTaskWithExcel is
            // used, reading cells through the open book's Bridge.
            var handler = new LauncherMessageHandler((t, p) => { }, new MileLix.Launcher.ExcelManager(), null);

            using (var book = new OpenBook(path))
            {
                var graded = handler.GradeTaskWithExcel(task, book.Bridge);

                // With a1 1 and a2 0, only the 4-point check passes, giving grade 3 and 4 earned.
                // With both checks failing, the result is grade 2 and 0. With both passing, the
                // result is grade 1 and the task's 5 points, not the 10 that the checks total.
                Assert.Equal((grade, earned), (graded.status, graded.earned));
            }
        }

        /// <summary>
        /// Each check is an ExcelCellValueEquals on Sheet1 with its own point value, and its
        /// description is set to its id.
        /// </summary>
        private static object Check(string id, string cell, int value, int points) =>
            Expando(("validatorId", id), ("type", "ExcelCellValueEquals"), ("points", points), ("description", id),
                ("target", new JObject { ["worksheet"] = "Sheet1", ["cellReference"] = cell }),
                ("expected", new JObject { ["value"] = value }));

        private static object Expando(params (string Name, object Value)[] members)
        {
            // Members are added through the IDictionary view, which lets an ExpandoObject take
            // names given as strings.
            IDictionary<string, object> o = new ExpandoObject();
            foreach (var m in members) o[m.Name] = m.Value;
            return o;
        }
    }
}
