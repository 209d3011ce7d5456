using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using MileLix.Launcher;
using MileLix.Launcher.Messaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

// The launcher keeps process-wide state (ExamEnvironment.Shared, the validator registry, the data
// folder taken from the environment), so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MileLix.Tests.Launcher
{
    /// <summary>
    /// Points LocalApplicationData (XDG_DATA_HOME under Mono) at a temporary folder for the launcher
    /// tests, so their sessions, logs and settings snapshot never touch the user's, and removes it.
    /// </summary>
    public sealed class LauncherData : IDisposable
    {
        private readonly string _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly string _root = Path.Combine(Path.GetTempPath(), "milelix-data-" + Guid.NewGuid().ToString("N"));

        public LauncherData()
        {
            Directory.CreateDirectory(_root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);
            Assert.StartsWith(_root, LauncherLog.AppDataDir);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
            try { Directory.Delete(_root, true); } catch { }
        }
    }

    [CollectionDefinition("Launcher")]
    public class LauncherCollection : ICollectionFixture<LauncherData> { }

    /// <summary>
    /// The launcher as MainForm wires it, with or without a form: the handler with the real ExcelManager over
    /// the Excel stand-in, a MessageRouter, and a record of every (type, payload) the handler sends to the UI.
    /// </summary>
    internal sealed class Ui : IDisposable
    {
        public const string ExamId = "mo210-sample";
        public readonly List<(string Type, JObject Payload)> Sent = new List<(string, JObject)>();
        public readonly ExcelManager Excel;
        public readonly LauncherMessageHandler Handler;
        private readonly MessageRouter _router = new MessageRouter();
        private bool _closed;

        public Ui(MainForm form = null)
        {
            Excel = form?.GetExcelManager() ?? new ExcelManager();
            Handler = new LauncherMessageHandler((type, payload) => Sent.Add((type, JObject.FromObject(payload ?? new object()))), Excel, form);
            Handler.RegisterAll(_router);
        }

        public static string SessionsRoot => Path.Combine(LauncherLog.AppDataDir, "Sessions");
        public static string SessionDir => Directory.GetDirectories(SessionsRoot).Single();
        public static JObject Snapshot => JsonConvert.DeserializeObject<JObject>(File.ReadAllText(Path.Combine(SessionDir, "session.json")),
            new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        public static string Template(string project) =>
            Path.Combine(FindUp("content-packs"), "sample", "exams", ExamId, "projects", project, project + ".xlsx");

        /// <summary>A launcher on a machine with no saved sessions.</summary>
        public static Ui Fresh()
        {
            if (Directory.Exists(SessionsRoot)) Directory.Delete(SessionsRoot, true);
            return new Ui();
        }

        /// <summary>A fresh launcher with the sample exam started.</summary>
        public static Ui Started(string mode = "Testing")
        {
            var ui = Fresh();
            ui.Send("startExam", new { mode, contentPackId = ExamId });
            Assert.True(ui.Last("examLoaded") != null, "examLoaded not sent: " + ui.Types);
            return ui;
        }

        public bool Send(string type, object payload = null) =>
            _router.RouteMessage(JsonConvert.SerializeObject(new { type, payload = payload ?? new { } }));

        public JObject Last(string type) => Sent.LastOrDefault(m => m.Type == type).Payload;
        public int Count(string type) => Sent.Count(m => m.Type == type);
        public string Types => string.Join(", ", Sent.Select(m => m.Type));

        /// <summary>Runs the message loop (the handler's timers tick on it) until a message of this type is sent.</summary>
        public JObject WaitFor(string type, int timeoutMs = 15000)
        {
            int before = Count(type);
            var watch = Stopwatch.StartNew();
            while (Count(type) == before)
            {
                if (watch.ElapsedMilliseconds > timeoutMs) Assert.Fail("No " + type + " within " + timeoutMs + " ms; sent: " + Types);
                Pump(10);
            }
            return Last(type);
        }

        public static void Pump(int ms)
        {
            var watch = Stopwatch.StartNew();
            do { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(5); } while (watch.ElapsedMilliseconds < ms);
        }

        /// <summary>Closes the launcher as the window's close does, keeping an exam in progress for resume.</summary>
        public void CloseApp()
        {
            Send("closeApp");
            _closed = true;
            Excel.Shutdown();
        }

        public void Dispose()
        {
            if (!_closed) Send("exitExam");
            Excel.Shutdown();
        }

        /// <summary>The student's work, as Excel would leave it in the file: the header in Sales!B1 changed to Q1 Sales.</summary>
        public static void RenameHeader(string workbook)
        {
            using (var zip = ZipFile.Open(workbook, ZipArchiveMode.Update))
            {
                var entry = zip.GetEntry("xl/worksheets/sheet1.xml");
                string xml;
                using (var reader = new StreamReader(entry.Open())) xml = reader.ReadToEnd();
                entry.Delete();
                using (var writer = new StreamWriter(zip.CreateEntry("xl/worksheets/sheet1.xml").Open()))
                    writer.Write(xml.Replace("<c r=\"B1\" t=\"s\"><v>1</v></c>", "<c r=\"B1\" t=\"inlineStr\"><is><t>Q1 Sales</t></is></c>"));
            }
        }

        /// <summary>A saved session as the launcher leaves it, with the given fields set or (null) left out.</summary>
        public static string WriteSession(string name, object fields)
        {
            var snapshot = new JObject
            {
                ["version"] = 2, ["sessionId"] = name, ["examId"] = ExamId, ["examTitle"] = "MO-210 Sample Exam",
                ["mode"] = 0, ["savedAt"] = DateTime.UtcNow.ToString("o")
            };
            foreach (var p in JObject.FromObject(fields).Properties())
                if (p.Value.Type == JTokenType.Null) snapshot.Remove(p.Name); else snapshot[p.Name] = p.Value;
            var dir = Path.Combine(SessionsRoot, name);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "session.json"), snapshot.ToString());
            return dir;
        }

        internal static string FindUp(string name)
        {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                if (Directory.Exists(Path.Combine(dir.FullName, name))) return Path.Combine(dir.FullName, name);
            throw new DirectoryNotFoundException(name);
        }
    }
}
