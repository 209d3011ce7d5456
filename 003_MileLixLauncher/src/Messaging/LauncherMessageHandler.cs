/*
 * Handles messages from the web UI and holds all exam-session state in one place. The constructor
 * checks its collaborators and finds the content packs. RegisterAll maps each message name to a
 * handler. Exam discovery defers its first call when a form is present, then loads each exam to
 * count its projects and tasks. It sends the list to the UI and then offers any saved session for
 * resume. Browser timing marks are shifted onto the process-start timeline and logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Threading;
using MileLix.Contracts.DTOs;

namespace MileLix.Launcher.Messaging
{
    /// <summary>
    /// Handles messages from JavaScript UI.
    /// Orchestrates the exam lifecycle: discover, start, grade, finish.
    /// </summary>
    public partial class LauncherMessageHandler
    {
        /// <summary>
        /// HandlePerfMarks uses this to log the timing payloads it drops.
        /// </summary>
        private static void GradeLog(string message) { LauncherLog.Write(message); }

        private readonly Action<string, object> _sendToUi;
        private readonly ExcelManager _excelManager;
        private readonly MainForm _mainForm;
        private readonly ContentPackReader _contentReader;

        private dynamic _exam;          // exam object tree from ContentPackReader.LoadExam (dynamic)
        private dynamic[] _projects;    // its project objects, from the exam tree's projects array (dynamic)
        private string _examId;
        private string _examTitle;
        private int _timeLimitSeconds;
        private string _startedAt;
        private int _sessionMode;
        private int _uiProjectIndex;
        private int _currentTaskIndex;
        // Candidate session persistence
        private string _sessionId;
        private string _sessionDir;
        private System.IO.FileStream _sessionLock;
        private bool _examFinished;
        private long _seq; // monotonic sequence for persisted operations (per session)
        private System.Windows.Forms.Timer _timer;
        private DateTime? _deadlineUtc;
        private int _tickCount;
        private int _currentProjectIndex = -1;
        private bool _isStartingExam;
        private bool _isGradingTask;
        private bool _isGradingProject;
        private bool _isFinishing;
        private bool _finishQueued;
        private JObject _pendingNavigation;
        private System.Windows.Forms.Timer _gradeTimer;
        private System.Windows.Forms.Timer _finishWaitTimer;
        private const int SessionFormatVersion = 2;
        private const string SessionFileName = "session.json";
        private const string SessionLockFileName = ".lock";
        private const int PersistEveryTicks = 15;
        /// <summary>
        /// Upper bound in milliseconds that RequestFinish waits for a busy Excel to become ready
        /// before scoring anyway.
        /// </summary>
        private const int FinishBusyWaitMs = 10000;

        // ── Explicit grade performance instrumentation ────────────────────
        private System.Diagnostics.Stopwatch _explicitGradePerf;
        private double _explicitGradePrepMs;
        private int _explicitGradeCopiesAtStart;
        private int _explicitGradeReusedAtStart;

        private IDisposable _explicitGradePass;
        internal TaskTiming LastTaskTiming { get; private set; }
        private readonly ExamEnvironment _environment = ExamEnvironment.Shared;
        private readonly Dictionary<int, string> _workingCopyNames = new Dictionary<int, string>();
        private readonly Dictionary<string, int> _taskStatuses = new Dictionary<string, int>();
        private readonly HashSet<int> _openedProjects = new HashSet<int>();
        // Per-project open sequence
        private readonly Dictionary<int, long> _openSeq = new Dictionary<int, long>();
        // Per-project app settings from content pack JSON
        private readonly Dictionary<int, JObject> _projectAppSettings = new Dictionary<int, JObject>();
        private readonly Dictionary<string, ProjectGrade> _gradeCache = new Dictionary<string, ProjectGrade>();
        private readonly Dictionary<string, JObject> _explicitResults = new Dictionary<string, JObject>();
        private readonly Dictionary<string, VolatilePass> _volatilePasses =
            new Dictionary<string, VolatilePass>();
        private readonly Dictionary<string, TaskResult> _volatileBeforeSave =
            new Dictionary<string, TaskResult>();
        // Candidate session-local resume state
        private string _resumeCandidateDir;
        private JObject _resumeSnapshot;
        private bool _resumeScanDone;
        private bool _startupDiscoveryDeferred;
        private bool _appCloseHandled;     // host-side close commit is exactly-once
        private bool _closeBlockedOnce;

        public LauncherMessageHandler(Action<string, object> sendToUi, ExcelManager excelManager, MainForm mainForm)
        {
            _sendToUi = sendToUi ?? throw new ArgumentNullException(nameof(sendToUi));
            _excelManager = excelManager ?? throw new ArgumentNullException(nameof(excelManager));
            // Unlike the other two arguments, mainForm may be null. The window handlers call it
            // through ?., and HandleDiscoverExams skips its deferral when it is absent.
            _mainForm = mainForm;
            // Content packs are searched for starting at the application's base directory, so
            // their location follows the executable and not the working directory.
            string packsDir = FindContentPacksDir(AppDomain.CurrentDomain.BaseDirectory);
            _contentReader = new ContentPackReader(packsDir);
            if (mainForm != null)
            {
                PerfLog.Mark("app.webview2Ready", null);
            }
        }

        /// <summary>
        /// Call this once with the router so that each UI message name reaches its handler. Names
        /// registered here must match the message names the web UI sends.
        /// </summary>
        public void RegisterAll(MessageRouter router)
        {
            router.RegisterHandler("discoverExams", new Action<JObject>(HandleDiscoverExams));
            router.RegisterHandler("startExam", new Action<JObject>(HandleStartExam));
            router.RegisterHandler("resumeSession", new Action<JObject>(HandleResumeSession));
            router.RegisterHandler("discardSavedSession", new Action<JObject>(HandleDiscardSavedSession));
            router.RegisterHandler("gradeProject", new Action<JObject>(HandleGradeProject));
            router.RegisterHandler("saveProject", new Action<JObject>(HandleSaveProject));
            router.RegisterHandler("restartProject", new Action<JObject>(HandleRestartProject));
            // The payload is ignored; finishing always goes through RequestFinish with a fixed
            // reason string.
            router.RegisterHandler("finishExam", new Action<JObject>(_ => RequestFinish("finishExam message")));
            router.RegisterHandler("navigateToTask", new Action<JObject>(HandleNavigateToTask));
            router.RegisterHandler("markTaskStatus", new Action<JObject>(HandleMarkTaskStatus));
            router.RegisterHandler("requestHelp", new Action<JObject>(HandleRequestHelp));
            router.RegisterHandler("exitExam", new Action<JObject>(HandleExitExam));
            router.RegisterHandler("setLayout", new Action<JObject>(HandleSetLayout));
            router.RegisterHandler("closeApp", new Action<JObject>(HandleCloseApp));
            // Without a form, the minimize and maximize messages do nothing instead of throwing.
            router.RegisterHandler("minimizeWindow", new Action<JObject>(_ => _mainForm?.MinimizeWindow()));
            router.RegisterHandler("toggleMaximize", new Action<JObject>(_ => _mainForm?.ToggleMaximize()));
            router.RegisterHandler("pauseTimer", new Action<JObject>(HandlePauseTimer));
            router.RegisterHandler("resumeTimer", new Action<JObject>(HandleResumeTimer));
            router.RegisterHandler("perfMarks", new Action<JObject>(HandlePerfMarks));
        }

        #region Session persistence

        private static string SessionsRoot { get { return Path.Combine(LauncherLog.AppDataDir, "Sessions"); } }
        /// <summary>
        /// All three conditions must hold: an exam is loaded, a session directory exists, and the
        /// exam has not been marked finished.
        /// </summary>
        private bool ExamInProgress { get { return _exam != null && _sessionDir != null && !_examFinished; } }
        #endregion Session persistence

        private void HandleDiscoverExams(JObject payload)
        {
            // The flag is set before posting, so the re-entrant call runs discovery instead of
            // deferring again. Deferral therefore happens at most once per handler instance.
            if (!_startupDiscoveryDeferred && _mainForm != null)
            {
                _startupDiscoveryDeferred = true;

                // The first discovery runs on the next message-loop turn.
                Post(() => HandleDiscoverExams(payload));
                return;
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            // This stays -1 when discovery throws, so the perf log then records exams=-1.
            int discovered = -1;
            try
            {
                var exams = _contentReader.DiscoverExams();
                var result = new List<object>();
                foreach (dynamic e in exams)
                {
                    string examId = (string)e.examId;
                    string title = (string)e.title;
                    int proj = 0, tasks = 0;
                    // These defaults are reported when an exam fails to load or parse. The empty
                    // catch keeps that exam in the list. Values assigned before the failure are
                    // kept, so a throw partway through the task loop leaves a partial task count.
                    int timeLimitMinutes = 50, passingScore = 700;
                    try
                    {
                        dynamic summ = _contentReader.LoadExam(examId);
                        var projsSumm = (object[])summ.projects;
                        proj = projsSumm.Length;
                        // The task count is the sum over every project. For example, projects with
                        // 4, 5 and 6 tasks give tasks=15.
                        foreach (dynamic p in projsSumm) tasks += ((object[])p.tasks).Length;
                        // The cast happens first, then integer division truncates. A limit of 3090
                        // seconds is shown as 51 minutes.
                        timeLimitMinutes = (int)summ.timeLimitSeconds / 60;
                        passingScore = (int)summ.passingScore;
                    }
                    catch (Exception) { }
                    result.Add(new
                    {
                        examId,
                        title,
                        packName = (string)e.packName,
                        certificationCode = (string)e.certificationCode,
                        projects = proj,
                        tasks,
                        timeLimitMinutes,
                        passingScore
                    });
                }
                discovered = result.Count;
                _sendToUi("examsDiscovered", new { exams = result.ToArray() });
            }
            catch (Exception ex)
            {
                // On failure the UI receives an error message instead of examsDiscovered, and
                // execution still continues to the resume offer below.
                _sendToUi("error", new { message = "Failed to discover exams.", detail = ex.Message });
            }
            // Candidate session-local resume is offered after discovery lists the configured exams/projects.
            OfferResumeIfAvailable();
            // The stopwatch is read after OfferResumeIfAvailable, so the logged duration includes
            // the resume check as well as discovery.
            PerfLog.Write("packs.discover", sw.Elapsed.TotalMilliseconds,
                "exams=" + discovered + " sinceStart=" + PerfLog.SinceProcessStartMs);
        }

        ///<summary>
        /// Receives the injected PerfMarks JavaScript measurements.
        /// The browser timestamps and native absolute marks share wall time, so
        /// time-origin offsetting gives a comparable startup path. Malformed
        /// browser input is ignored.
        ///</summary>
        private void HandlePerfMarks(JObject payload)
        {
            try
            {
                // A missing, zero or negative timeOrigin becomes -1. That makes browserOffset NaN,
                // so every mark below is logged as "-".
                double origin = payload?.Value<double?>("timeOrigin") ?? -1;
                double start = PerfLog.ProcessStartEpochMs;
                // The offset places the browser's time origin on the process-start timeline. For
                // example, origin 1,000,500 and start 1,000,000 give an offset of 500. A browser
                // mark of 1,200 is then logged as 1,700 ms since process start.
                double browserOffset = origin > 0 && start > 0 ? origin - start : double.NaN;
                Func<string, string> mark = key =>
                {
                    double? v = payload?.Value<double?>(key);
                    // A mark is rejected if it is missing, negative or above 86,400,000 ms (one
                    // day), or if no offset could be computed.
                    return v.HasValue && !double.IsNaN(browserOffset)
                        && v.Value >= 0 && v.Value <= 86400000
                        ? PerfLog.Ms(browserOffset + v.Value)
                        : "-";
                };
                string paint = mark("firstContentfulPaint");
                // First contentful paint is preferred, and plain first paint is the fallback when
                // it is unavailable.
                if (paint == "-") paint = mark("firstPaint");
                double paintMs;
                // The formatted paint string is parsed back with the invariant culture to get the
                // numeric duration. When it does not parse, as "-" cannot, the duration logged is
                // -1.
                PerfLog.Write("ui.firstPaint",
                    double.TryParse(paint, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out paintMs)
                        ? paintMs : -1,
                    "navigationStart=" + (double.IsNaN(browserOffset) ? "-" : PerfLog.Ms(browserOffset))
                    + " domContentLoaded=" + mark("domContentLoaded")
                    + " load=" + mark("load")
                    + " appRendered=" + mark("appRendered")
                    + " scriptKb=" + PerfLog.Value(payload?.Value<string>("scriptKb")));
            }
            catch (Exception ex)
            {
                // Any exception from a malformed payload is logged and dropped here, so it never
                // reaches the router.
                GradeLog("[Perf] perfMarks ignored: " + ex.Message);
            }
        }
    }
}
