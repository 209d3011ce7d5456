/*
 * Starts the WinForms launcher. It first appends startup diagnostics to a per-user log file, then
 * installs two unhandled-exception handlers and a trace listener that writes to the same file. It
 * registers an OLE message filter, asks the shared exam environment to restore pending state, and
 * runs the main form. When the message loop ends, whether normally or by exception, the finally
 * block ends the exam and revokes the filter. IsShuttingDown is state shared with other code:
 * while it is set, both error handlers write to the log instead of showing a dialog.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace MileLix.Launcher
{
    internal static class Program
    {
        /// <summary>
        /// Set elsewhere. While it is true, errors raised during teardown go to launcher.log and no
        /// dialog appears.
        /// </summary>
        public static bool IsShuttingDown { get; set; }

        [STAThread]
        static void Main()
        {
            // Runs before any handler or listener is installed, so it appends straight to the file
            // rather than going through Trace.
            LogStartupDiagnostics();
            // Handles exceptions thrown on the UI thread inside the message loop. After the
            // handler returns, WinForms keeps the loop running, so the user sees the message and
            // stack but the launcher stays open.
            Application.ThreadException += (s, e) => {
                if (IsShuttingDown)
                {
                    LogErrorToFile("ThreadException during shutdown", e.Exception);
                    return;
                }
                MessageBox.Show("Unhandled error:\n\n" + e.Exception.Message + "\n\n" + e.Exception.StackTrace,
                    "MileLix - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };

            // Fires for exceptions that nothing caught on any thread. ExceptionObject need not be
            // an Exception, so ex can be null; the message and stack parts then concatenate as
            // empty text.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => {
                var ex = e.ExceptionObject as Exception;
                if (IsShuttingDown)
                {
                    LogErrorToFile("UnhandledException during shutdown", ex);
                    return;
                }
                MessageBox.Show("Fatal error:\n\n" + (ex != null ? ex.Message : null) + "\n\n" + (ex != null ? ex.StackTrace : null),
                    "MileLix - Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };

            InstallTraceListener();

            // The result only changes the wording of the log line; startup continues either way.
            bool oleFilterRegistered = OleMessageFilter.Register();
            LauncherLog.Write("[Startup] OLE message filter " + (oleFilterRegistered ? "registered" : "NOT registered"));

            // Runs before any window is created.
            ExamEnvironment.Shared.RestorePendingEnvironment();

            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
            finally
            {
                // The finally block runs even when Application.Run throws. Any exception from
                // EndExam is swallowed so that Revoke is still reached.
                try { ExamEnvironment.Shared.EndExam(null); } catch { }
                OleMessageFilter.Revoke();
            }
        }

        /// <summary>
        /// Targets the same launcher.log as the other writers. Any failure, such as being unable to
        /// create the folder, silently leaves Trace without the file listener.
        /// </summary>
        private static void InstallTraceListener()
        {
            try
            {
                string logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MileLix", "Logs");
                Directory.CreateDirectory(logDir);
                string logPath = Path.Combine(logDir, "launcher.log");
                Trace.Listeners.Add(new AppendingFileTraceListener(logPath));
                Trace.AutoFlush = true;
            }
            catch { }
        }

        /// <summary>
        /// Appends two lines: "[timestamp] context: message" and an indented "Stack:" line. A null
        /// exception leaves both the message and the stack empty. Its own errors are swallowed so
        /// that a handler never throws.
        /// </summary>
        private static void LogErrorToFile(string context, Exception ex)
        {
            try
            {
                string logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MileLix", "Logs");
                Directory.CreateDirectory(logDir);
                string logPath = Path.Combine(logDir, "launcher.log");
                string line = string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}: {2}{3}",
                    DateTime.Now, context, ex != null ? ex.Message : null, Environment.NewLine);
                line += "  Stack: " + (ex != null ? ex.StackTrace : null) + Environment.NewLine;
                File.AppendAllText(logPath, line);
            }
            catch { }
        }

        /// <summary>
        /// Builds the whole block first so that a single append writes it. IntPtr.Size * 8 turns
        /// the pointer size into bits, so 4 bytes gives "32-bit" and 8 gives "64-bit". "YES"
        /// appears when a WebView2Runtime folder sits beside the executable, which is the same
        /// folder SolutionWindow checks.
        /// </summary>
        private static void LogStartupDiagnostics()
        {
            try
            {
                string logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MileLix", "Logs");
                Directory.CreateDirectory(logDir);
                string logPath = Path.Combine(logDir, "launcher.log");

                string appDir = AppDomain.CurrentDomain.BaseDirectory;
                string runtimeDir = Path.Combine(appDir, "WebView2Runtime");

                string line = string.Format("[{0:yyyy-MM-dd HH:mm:ss}] === Launcher Starting ===", DateTime.Now) + Environment.NewLine +
                    string.Format("  Process arch: {0}-bit", IntPtr.Size * 8) + Environment.NewLine +
                    string.Format("  OS: {0}", Environment.OSVersion) + Environment.NewLine +
                    string.Format("  CLR: {0}", Environment.Version) + Environment.NewLine +
                    "  App dir: " + appDir + Environment.NewLine +
                    "  Package: " + (PackagedApp.FullName ?? "none (setup program or build folder)") + Environment.NewLine +
                    "  Data folder: " + LauncherLog.AppDataDir + Environment.NewLine +
                    "  Bundled runtime: " + (Directory.Exists(runtimeDir) ? "YES" : "no") + Environment.NewLine;

                try
                {
                    // With null arguments this queries the installed runtime. If no runtime is
                    // found it throws; the catch records "NOT AVAILABLE" so the rest of the block
                    // is still written.
                    string sysVer = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
                    line += "  WebView2 system version: " + sysVer + Environment.NewLine;
                }
                catch (Exception ex)
                {
                    line += "  WebView2 system version: NOT AVAILABLE (" + ex.Message + ")" + Environment.NewLine;
                }

                File.AppendAllText(logPath, line);
            }
            catch { }
        }

        /// <summary>
        /// Routes Trace output into the log file. Every write goes through File.AppendAllText,
        /// which opens, appends and closes the file, so no handle is held between writes.
        /// </summary>
        private sealed class AppendingFileTraceListener : TraceListener
        {
            private readonly string _path;

            public AppendingFileTraceListener(string path)
            {
                _path = path;
            }

            public override void Write(string message)
            {
                Append(message);
            }

            public override void WriteLine(string message)
            {
                Append(message + Environment.NewLine);
            }

            public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
            {
                Append(string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}: {2}{3}", DateTime.Now, eventType, message, Environment.NewLine));
            }

            /// <summary>
            /// Formats with the invariant culture only when args are present. With no args the
            /// format string is used verbatim, so stray braces cannot make string.Format throw. The
            /// result then goes to the plain-message overload, which adds the timestamp and event
            /// type.
            /// </summary>
            public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
            {
                string message = args == null || args.Length == 0
                    ? format
                    : string.Format(CultureInfo.InvariantCulture, format, args);
                TraceEvent(eventCache, source, eventType, id, message);
            }

            /// <summary>
            /// Write failures, such as a locked file, are dropped so that tracing never throws into
            /// the caller.
            /// </summary>
            private void Append(string text)
            {
                try
                {
                    File.AppendAllText(_path, text);
                }
                catch { }
            }
        }
    }
}
