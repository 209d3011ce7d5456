/*
 * Drives each launcher job end to end by sending JSON messages through the Ui harness, then checks
 * the replies it records, the session folder's files and session.json, and the workbook the Excel
 * manager reports as active. Most tests begin from Ui.Started, which clears saved sessions and
 * starts the sample exam in Testing mode. They end in Ui.Dispose, which sends exitExam unless
 * CloseApp already ran. Timer behaviour shows up only while WaitFor or Pump runs the message loop.
 * One test instead runs the built executable under mono and talks to it over standard input and
 * output.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using MileLix.Launcher;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MileLix.Tests.Launcher
{
    /// <summary>
    /// The program's jobs, one message (or message story) each, through LauncherMessageHandler on the
    /// sample pack: sales (sales-1 done in the template, 80 points; sales-2 and sales-3 not, 80 and 60)
    /// and contacts (contacts-1 done, 80; contacts-2 not, 80).
    /// </summary>
    [Collection("Launcher")]
    public class LauncherJobsTests
    {
        /// <summary>
        /// Running the real executable covers the stdin and stdout message path, which the
        /// in-process harness skips by routing straight into MessageRouter.
        /// </summary>
        [Fact]
        public void Start_ListsTheExamsAndEndsAfterCloseApp()
        {
            // The launcher's own build, started as the README starts it, under this run's Xvfb and data folder.
            var config = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')).Parent.Name;
            // The configuration is the name of the test output folder's parent, for example Debug
            // when tests run from bin/Debug/net48, so the launcher built in the same configuration
            // is used; FindUp throws if no 003_MileLixLauncher folder lies above the output.
            var exe = Path.Combine(Ui.FindUp("003_MileLixLauncher"), "bin", config, "net48", "MileLix.Launcher.exe");
            // The path is quoted so a space in it stays one mono argument; both streams are
            // redirected, which needs UseShellExecute off, because messages go in on stdin and
            // come out as lines on stdout.
            var start = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var launcher = new Process { StartInfo = start })
            using (var discovered = new ManualResetEventSlim())
            {
                // Any output line holding the quoted examsDiscovered key counts; the null check
                // covers the null Data that marks the end of the stream.
                launcher.OutputDataReceived += (o, e) => { if (e.Data?.Contains("\"examsDiscovered\"") == true) discovered.Set(); };
                launcher.Start();
                // Output events only fire once asynchronous reading has begun, after Start.
                launcher.BeginOutputReadLine();
                try
                {
                    // The launcher gets up to 60 seconds to discover exams on its own, with no
                    // message sent to it.
                    Assert.True(discovered.Wait(60000), "no examsDiscovered");

                    // The closeApp line is flushed so it reaches the launcher, which must then
                    // exit within 30 seconds.
                    launcher.StandardInput.WriteLine("{\"type\":\"closeApp\",\"payload\":{}}");
                    launcher.StandardInput.Flush();
                    Assert.True(launcher.WaitForExit(30000), "still running after closeApp");
                }
                finally
                {
                    // A launcher still running after a failed assertion is killed so it does not
                    // outlive the test.
                    if (!launcher.HasExited) launcher.Kill();
                }
            }
        }

        [Fact]
        public void DiscoverExams_ListsTheSampleExam()
        {
            // Fresh deletes the Sessions folder, so no saved exam can be offered.
            using (var ui = Ui.Fresh())
            {
                ui.Send("discoverExams");

                // Single fails unless exactly one exam is listed.
                var exam = (JObject)ui.Last("examsDiscovered")["exams"].Single();
                Assert.Equal(Ui.ExamId, (string)exam["examId"]);
                Assert.Equal("MO-210", (string)exam["certificationCode"]);
                // The sample has 2 projects and 5 tasks (sales 3, contacts 2), a 30-minute limit
                // and a passing score of 700.
                Assert.Equal(new[] { 2, 5, 30, 700 }, new[] { "projects", "tasks", "timeLimitMinutes", "passingScore" }.Select(k => (int)exam[k]));
                // With no saved sessions, discoverExams sends no resumeAvailable.
                Assert.Equal(0, ui.Count("resumeAvailable"));
            }
        }

        [Theory]
        [InlineData("Testing")]
        [InlineData("Training")]
        public void StartExam_OpensTheWorkingCopyAndStartsTheClock(string mode)
        {
            using (var ui = Ui.Started(mode))
            {
                // Three progress messages must come first and examLoaded fourth; later messages
                // such as timer ticks may follow.
                Assert.StartsWith("examStartProgress, examStartProgress, examStartProgress, examLoaded", ui.Types);
                var loaded = ui.Last("examLoaded");
                Assert.Equal(Ui.ExamId, (string)loaded["exam"]["examId"]);
                // Testing is reported as mode 0 and Training as 1.
                Assert.Equal(mode == "Training" ? 1 : 0, (int)loaded["session"]["mode"]);
                // 1800 seconds is the 30-minute limit, before any tick.
                Assert.Equal(1800, (int)loaded["session"]["remainingSeconds"]);

                var copy = Path.Combine(Ui.SessionDir, "sales.xlsx");
                // The working copy starts byte-identical to the pack's template and is the active
                // workbook.
                Assert.Equal(File.ReadAllBytes(Ui.Template("sales")), File.ReadAllBytes(copy));
                Assert.Equal("sales.xlsx", ui.Excel.GetActiveWorkbookName());
                // session.json is already written at start and points at the first project.
                Assert.Equal(0, (int)Ui.Snapshot["currentProjectIndex"]);

                // WaitFor runs the message loop so the handler's timer can tick. A Testing tick
                // counts down from 1800, allowing up to 10 seconds to pass, while a Training tick
                // carries no remaining time.
                var tick = ui.WaitFor("timerTick", 5000);
                if (mode == "Testing") Assert.InRange((int)tick["remaining"], 1790, 1800);
                else Assert.Null(tick["remaining"]);
            }
        }

        [Fact]
        public void GradeProject_GradesEachTaskFromTheWorkbook()
        {
            using (var ui = Ui.Started())
            {
                ui.Send("gradeProject", new { projectId = "sales" });
                var result = ui.WaitFor("gradingComplete")["result"];

                Assert.Equal("sales", (string)ui.Last("gradingStarted")["projectId"]);
                // There is one gradingProgress for each of the three sales tasks.
                Assert.Equal(3, ui.Count("gradingProgress"));
                // Each entry reads taskId:grade:points. Only sales-1 is done in the template, so
                // it earns its 80 with grade 1, while the other two get grade 2 and 0.
                Assert.Equal(new[] { "sales-1:1:80", "sales-2:2:0", "sales-3:2:0" },
                    result["tasks"].Select(t => t["taskId"] + ":" + t["grade"] + ":" + t["pointsEarned"]));
                Assert.Equal(80, (int)result["pointsEarned"]);
                // 220 is 80 + 80 + 60 over the three sales tasks.
                Assert.Equal(220, (int)result["pointsPossible"]);
            }
        }

        [Fact]
        public void SaveProject_SavesTheOpenWorkingCopyAndTheSession()
        {
            using (var ui = Ui.Started())
            {
                // The savedAt written at start is kept as text, since Snapshot turns off date
                // parsing, so it compares exactly.
                var savedAt = (string)Ui.Snapshot["savedAt"];
                // This edits the working copy on disk as a student's work in Excel would; the
                // short sleep lets the next savedAt differ from this one.
                Ui.RenameHeader(Path.Combine(Ui.SessionDir, "sales.xlsx"));
                Thread.Sleep(20);

                ui.Send("saveProject");

                // After saveProject, the open workbook reports the edited header and session.json
                // has a new savedAt.
                Assert.Equal("Q1 Sales", ui.Excel.Bridge.GetCellValue("Sales", "B1"));
                Assert.NotEqual(savedAt, (string)Ui.Snapshot["savedAt"]);
                Assert.Equal(0, ui.Count("error"));
            }
        }

        [Fact]
        public void RestartProject_PutsAFreshWorkingCopyInPlace()
        {
            using (var ui = Ui.Started())
            {
                var copy = Path.Combine(Ui.SessionDir, "sales.xlsx");
                // The edit is saved first, so the restart has a changed file to replace.
                Ui.RenameHeader(copy);
                ui.Send("saveProject");

                ui.Send("restartProject", new { projectId = "sales" });

                Assert.Equal("sales", (string)ui.Last("projectReset")["projectId"]);
                // restartProject puts the template's bytes back and leaves sales.xlsx active
                // without the edit.
                Assert.Equal(File.ReadAllBytes(Ui.Template("sales")), File.ReadAllBytes(copy));
                Assert.NotEqual("Q1 Sales", ui.Excel.Bridge.GetCellValue("Sales", "B1"));
                Assert.Equal("sales.xlsx", ui.Excel.GetActiveWorkbookName());
            }
        }

        [Fact]
        public void NavigateToTask_SwitchesProjectsSavingAndGradingTheOneLeft()
        {
            using (var ui = Ui.Started())
            {
                // Leaving sales for contacts opens contacts.xlsx in the session folder and grades
                // sales without announcing it.
                ui.Send("navigateToTask", new { projectIndex = 1, taskIndex = 0 });

                Assert.Equal("contacts.xlsx", ui.Excel.GetActiveWorkbookName());
                Assert.True(File.Exists(Path.Combine(Ui.SessionDir, "contacts.xlsx")));
                // The grade kept for sales is the 80 from its done task, marked not explicit, and
                // no gradingStarted is sent for it.
                var sales = Ui.Snapshot["grades"]["sales"];
                Assert.Equal(80, (int)sales["result"]["pointsEarned"]);
                Assert.False((bool)sales["explicit"]);
                Assert.Equal(0, ui.Count("gradingStarted"));

                // Going back to the third sales task grades contacts the same way, 80 from
                // contacts-1, and stores both indices.
                ui.Send("navigateToTask", new { projectIndex = 0, taskIndex = 2 });

                Assert.Equal("sales.xlsx", ui.Excel.GetActiveWorkbookName());
                var snapshot = Ui.Snapshot;
                Assert.Equal(80, (int)snapshot["grades"]["contacts"]["result"]["pointsEarned"]);
                Assert.Equal(new[] { 0, 2 }, new[] { (int)snapshot["currentProjectIndex"], (int)snapshot["currentTaskIndex"] });
                Assert.Equal(0, ui.Count("error"));
            }
        }

        [Fact]
        public void MarkTaskStatus_IsKeptInTheSession()
        {
            using (var ui = Ui.Started())
            {
                // The status name markedForReview is stored as 3 in the snapshot's taskStatuses.
                ui.Send("markTaskStatus", new { taskId = "contacts-2", status = "markedForReview" });

                Assert.Equal(3, (int)Ui.Snapshot["taskStatuses"]["contacts-2"]);
            }
        }

        [Fact]
        public void RequestHelp_SendsTheTaskSolution()
        {
            using (var ui = Ui.Started())
            {
                // helpContent carries the task's title, summary, two steps and its verification
                // steps as plain strings.
                ui.Send("requestHelp", new { taskId = "sales-1" });

                var help = ui.Last("helpContent");
                Assert.Equal("Quarterly Sales", (string)help["title"]);
                Assert.Equal("Use SUM over the three regional values.", (string)help["summary"]);
                Assert.Equal(2, help["steps"].Count());
                Assert.Equal(new[] { "Type: =SUM(B2:B4)", "Press Enter" }, help["verificationSteps"].Select(s => (string)s));
            }
        }

        [Fact]
        public void FinishExam_ScoresEveryProjectByDomain()
        {
            using (var ui = Ui.Started())
            {
                // The folder is taken before finishing because finishing deletes it.
                var dir = Ui.SessionDir;
                ui.Send("finishExam");

                var result = ui.Last("examFinished")["result"];
                // 80 of 380 points: sales graded live from Excel, contacts never opened.
                Assert.Equal(211, (int)result["score"]);
                // 211 is below the passing score of 700, so passed is false.
                Assert.False((bool)result["passed"]);
                // The domain totals, sorted by name, add up to the 380 possible points; only the
                // formulas domain earns the 80.
                Assert.Equal(new[] { "ManageDataCellsAndRanges:0/60", "ManageWorksheetsAndWorkbooks:0/160", "PerformOperationsByUsingFormulasAndFunctions:80/160" },
                    result["domains"].Select(d => d["domain"] + ":" + d["pointsEarned"] + "/" + d["pointsPossible"]).OrderBy(s => s));
                // Projects keep exam order; contacts was never opened, so its first task is
                // reported as Not attempted.
                Assert.Equal(new[] { "sales:80", "contacts:0" }, result["projects"].Select(p => p["projectId"] + ":" + p["pointsEarned"]));
                Assert.Equal("Not attempted", (string)result["projects"][1]["tasks"][0]["evidence"]);
                Assert.False(Directory.Exists(dir));
            }
        }

        [Fact]
        public void TimeLimit_RunningOutFinishesTheExam()
        {
            using (var ui = Ui.Fresh())
            {
                // This saved session has one second left and sits on contacts; discoverExams must
                // run before resumeSession can find it.
                Ui.WriteSession("session-1", new { remainingSeconds = 1, currentProjectIndex = 1 });
                ui.Send("discoverExams");
                ui.Send("resumeSession");

                // The expiring clock finishes the exam by itself while WaitFor pumps the loop,
                // within 10 seconds.
                var result = ui.WaitFor("examFinished", 10000)["result"];

                Assert.Equal(0, (int)ui.Last("timerTick")["remaining"]);
                // Contacts, the project open at the end, earns its 80 and sales earns 0, the
                // reverse of FinishExam, for the same score of 211.
                Assert.Equal(new[] { "sales:0", "contacts:80" }, result["projects"].Select(p => p["projectId"] + ":" + p["pointsEarned"]));
                Assert.Equal(211, (int)result["score"]);
            }
        }

        [Fact]
        public void ExitExam_EndsTheExamWithoutScoring()
        {
            using (var ui = Ui.Started())
            {
                // The folder is taken before exiting because exitExam deletes it.
                var dir = Ui.SessionDir;
                ui.Send("exitExam");

                // Exiting sends examExited without any examFinished, deletes the session folder
                // and leaves no workbook active.
                Assert.NotNull(ui.Last("examExited"));
                Assert.Equal(0, ui.Count("examFinished"));
                Assert.False(Directory.Exists(dir));
                Assert.Null(ui.Excel.GetActiveWorkbookName());
            }
        }

        [Fact]
        public void CloseApp_KeepsTheExamForResumeOrDiscard()
        {
            // Four launchers run in turn over one saved session: the first closes with the exam
            // kept, the second resumes and closes again, the third discards it and the fourth
            // finds nothing.
            string dir;
            using (var first = Ui.Started())
            {
                // The exam is left on the second contacts task, with a status set on sales-2 and
                // contacts graded explicitly, all of which must come back on resume.
                first.Send("navigateToTask", new { projectIndex = 1, taskIndex = 1 });
                first.Send("markTaskStatus", new { taskId = "sales-2", status = 1 });
                first.Send("gradeProject", new { projectId = "contacts" });
                first.WaitFor("gradingComplete");
                dir = Ui.SessionDir;
                // CloseApp sends closeApp and shuts Excel without sending exitExam, so the session
                // folder survives.
                first.CloseApp();
            }
            Assert.True(File.Exists(Path.Combine(dir, "session.json")));

            // The test uses new Ui rather than Fresh, so the saved session is not deleted.
            using (var next = new Ui())
            {
                next.Send("discoverExams");
                var offer = next.Last("resumeAvailable");
                Assert.Equal(Ui.ExamId, (string)offer["examId"]);
                // The offer reports Testing as mode 0 and close to the full 30 minutes left.
                Assert.Equal(0, (int)offer["mode"]);
                Assert.InRange((int)offer["remainingSeconds"], 1790, 1800);

                next.Send("resumeSession");

                var session = next.Last("examLoaded")["session"];
                // The resumed session lands on project 1, task 1, with sales-2 at status 1,
                // contacts still graded and contacts.xlsx active.
                Assert.Equal(new[] { 1, 1 }, new[] { (int)session["currentProjectIndex"], (int)session["currentTaskIndex"] });
                Assert.Equal(1, (int)session["projects"][0]["tasks"][1]["status"]);
                Assert.True((bool)session["projects"][1]["isGraded"]);
                Assert.Equal("contacts.xlsx", next.Excel.GetActiveWorkbookName());
                // The explicit grade is delivered again, as gradingComplete is sent after grading.
                var regrade = next.Last("gradingComplete");
                // The grade sent again is the 80 that contacts earns from contacts-1.
                Assert.Equal("contacts", (string)regrade["projectId"]);
                Assert.Equal(80, (int)regrade["result"]["pointsEarned"]);
                next.CloseApp();
            }

            using (var again = new Ui())
            {
                again.Send("discoverExams");
                Assert.NotNull(again.Last("resumeAvailable"));

                // Discarding deletes the saved session's folder.
                again.Send("discardSavedSession");

                Assert.False(Directory.Exists(dir));
            }
            using (var later = new Ui())
            {
                later.Send("discoverExams");
                // Once the session is discarded, a later launcher has nothing to offer.
                Assert.Equal(0, later.Count("resumeAvailable"));
            }
        }

        [Fact]
        public void SetLayout_PlacesTheWindowOnTheRightOfTheWorkingArea()
        {
            // A real MainForm is wired in because setLayout moves that form's window.
            using (var form = new MainForm())
            using (var ui = new Ui(form))
            {
                // right-30 takes 30% of the primary screen's working area at its right edge at
                // full height. For a working area 1920 wide, the width is 576 and the left edge is
                // Right - 576; the int cast drops any fraction.
                ui.Send("setLayout", new { layout = "right-30" });

                var area = Screen.PrimaryScreen.WorkingArea;
                int width = (int)(area.Width * 0.3);
                Assert.Equal(new Rectangle(area.Right - width, area.Top, width, area.Height), form.Bounds);
            }
        }

        [Fact]
        public void PauseAndResumeTimer_StopAndRestartTheTrainingClock()
        {
            using (var ui = Ui.Started("Training"))
            {
                // While the timer is paused, 1.5 seconds of pumping must bring no tick; after
                // resumeTimer, one must arrive within 3 seconds.
                ui.Send("pauseTimer");
                Ui.Pump(1500);
                Assert.Equal(0, ui.Count("timerTick"));

                ui.Send("resumeTimer");
                ui.WaitFor("timerTick", 3000);
            }
        }

        [Fact]
        public void PerfMarks_LogsTheBrowserMarksAgainstProcessStart()
        {
            using (var ui = Ui.Fresh())
            {
                // timeOrigin is 1000 ms after the launcher process started, so each browser mark
                // is logged relative to process start: domContentLoaded 250 becomes 1250,
                // firstPaint 400 becomes 1400, and the negative load is logged as a dash.
                var origin = PerfLog.ProcessStartEpochMs + 1000;
                // Send returns the router's result, which must be true for perfMarks.
                Assert.True(ui.Send("perfMarks", new { timeOrigin = origin, domContentLoaded = 250, firstPaint = 400, load = -5 }));

                // The test checks the last grading.log line that holds the firstPaint mark.
                var line = File.ReadAllLines(Path.Combine(LauncherLog.AppDataDir, "grading.log")).Last(l => l.Contains("ui.firstPaint"));
                Assert.Contains("ms=1400 navigationStart=1000 domContentLoaded=1250 load=-", line);
            }
        }

        [Theory]
        [InlineData(false, "startExam", "{\"mode\":\"Testing\",\"contentPackId\":\"nope\"}", "Exam \"nope\" was not found")]
        [InlineData(true, "gradeProject", "{\"projectId\":\"nope\"}", "Project nope not found.")]
        [InlineData(true, "restartProject", "{\"projectId\":\"nope\"}", "Project nope not found.")]
        [InlineData(true, "navigateToTask", "{\"projectIndex\":5}", "Invalid project index: 5")]
        [InlineData(false, "resumeSession", "{}", "There is no saved exam to resume.")]
        // Grading with no exam running is refused without a reply.
        [InlineData(false, "gradeProject", "{\"projectId\":\"sales\"}", null)]
        public void WrongRequest_IsRefused(bool started, string type, string payload, string error)
        {
            using (var ui = started ? Ui.Started() : Ui.Fresh())
            {
                // What was sent already is counted, so only the replies to this request are
                // checked.
                int sent = ui.Sent.Count;
                ui.Send(type, JObject.Parse(payload));

                // examStartProgress messages are left out of the replies being compared.
                var replies = ui.Sent.Skip(sent).Where(m => m.Type != "examStartProgress").ToList();
                if (error == null) Assert.Empty(replies);
                else Assert.Contains(error, string.Join(" ", replies.Single(m => m.Type == "error").Payload.Properties().Select(p => (string)p.Value)));
                // No request here may begin grading, and examLoaded stays at the one sent by
                // Ui.Started, or at none.
                Assert.Equal(0, ui.Count("gradingStarted"));
                Assert.Equal(started ? 1 : 0, ui.Count("examLoaded"));
            }
        }
    }
}
