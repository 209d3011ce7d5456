using System;
using System.IO;
using System.Linq;
using MileLix.Contracts.Enums;
using MileLix.ExamEngine;
using MileLix.ExamEngine.Session;
using MileLix.Launcher.ExcelBridge;
using Excel = Microsoft.Office.Interop.Excel;

namespace MileLix.Examples
{
    /// <summary>
    /// Takes an exam through the engine library: loads it and its projects from a content pack,
    /// starts a session, grades each project's workbook through the Excel bridge, saves and resumes
    /// the session, and prints the finished exam's result.
    /// Usage: EngineExample.exe &lt;pack folder&gt; &lt;exam id&gt;
    /// </summary>
    internal static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: EngineExample.exe <pack folder> <exam id>");
                return 2;
            }
            var packPath = Path.GetFullPath(args[0]);
            var examId = args[1];

            var engine = new ExamEngineCore();
            var exam = engine.LoadExam(packPath, examId);
            var projects = exam.ProjectIds.Select(id => engine.LoadProject(packPath, id)).ToList();
            var session = engine.StartExam(exam, ExamMode.Practice);
            Console.WriteLine($"Exam {exam.ExamId} \"{exam.Title}\": {projects.Count} projects, session {session.SessionId}");

            // Each project's template is copied into the session's folder; the copy is what is graded.
            var sessions = new SessionManager();
            var workingDir = sessions.GetWorkingDirectory(session.SessionId);
            var loader = new ContentPackLoader();
            var workbooks = new WorkbookManager();
            var excel = new Excel.Application();
            var bridge = new ExcelBridgeService(excel);

            for (int i = 0; i < projects.Count; i++)
            {
                var project = projects[i];
                var projectSession = session.ProjectSessions[i];
                var templatePath = loader.GetWorkbookTemplatePath(packPath, project.ProjectId);
                projectSession.WorkingWorkbookPath = workbooks.PrepareWorkbook(templatePath, workingDir, project.ProjectId);

                bridge.OpenWorkbook(projectSession.WorkingWorkbookPath);
                bridge.ProjectWorkbookName = Path.GetFileName(projectSession.WorkingWorkbookPath);
                projectSession.Result = engine.GradeProject(bridge, project);
                projectSession.IsGraded = true;
                bridge.CloseWorkbook(false);
            }
            excel.Quit();

            // The finished exam is scored from the resumed session, so the graded results are the
            // ones saved with it.
            engine.SaveSession(session);
            var resumed = engine.ResumeSession(session.SessionId);
            Console.WriteLine($"Saved and resumed session {resumed.SessionId}: {resumed.ProjectSessions.Count(p => p.IsGraded)} projects graded");
            var result = engine.FinishExam(resumed);

            Console.WriteLine($"Score: {result.Score} of {exam.MaxScore} ({(result.Passed ? "pass" : "fail")}, passing score {exam.PassingScore})");
            Console.WriteLine("Domains:");
            foreach (var domain in result.DomainScores.Values.Where(d => d.PointsPossible > 0))
                Console.WriteLine($"  {domain.DomainName}: {domain.PointsEarned}/{domain.PointsPossible} ({domain.Percentage}%)");
            foreach (var projectResult in result.ProjectResults)
            {
                Console.WriteLine($"Project {projectResult.ProjectId}: {projectResult.TotalPoints}/{projectResult.MaxPoints}");
                foreach (var task in projectResult.TaskResults)
                    Console.WriteLine($"  {task.TaskId}: {task.Result} {task.PointsEarned}/{task.PointsPossible} - {task.Evidence}");
            }

            sessions.CleanupSession(session.SessionId);
            return 0;
        }
    }
}
