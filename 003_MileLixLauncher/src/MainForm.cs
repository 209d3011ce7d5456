/*
 * Hosts the WebView2 page that forms the launcher's UI and carries its messages to and from
 * LauncherMessageHandler, which calls back into this form to move windows. Startup runs in order
 * once the form is shown: pick a WebView2 runtime, create the environment, install the message
 * bridge, then navigate to the mapped ui folder. Requests may arrive off the UI thread, so the
 * window-moving methods marshal onto it first. Layouts split the working area between this form
 * and the ExcelManager window, and FormClosing lets the handler veto a close before teardown.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using MileLix.Launcher.Messaging;

namespace MileLix.Launcher
{
    /// <summary>
    /// The primary window is the WebView2 UI host. Excel is never this window — it gets
    /// positioned alongside via ExcelManager.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Docked to fill the form; its CoreWebView2 stays null until InitializeAsync has awaited
        /// EnsureCoreWebView2Async, which is why SendMessageToUI checks for it.
        /// </summary>
        private WebView2 _webView2;
        private ExcelManager _excelManager;
        private MessageRouter _messageRouter;
        /// <summary>
        /// Router and handler are both created in SetupMessageBridge and are null before it runs,
        /// hence the null check in FormClosing.
        /// </summary>
        private LauncherMessageHandler _messageHandler;
        private SolutionWindow _solutionWindow;
        /// <summary>
        /// Set only when InitializeAsync reaches its end; the early returns after a failed runtime
        /// check leave it false.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// True between EnterExamMode and RestoreFullScreen; ReapplyLayout does nothing outside it.
        /// </summary>
        private bool _isExamMode;
        /// <summary>
        /// Set once FormClosing has committed to shutting down, so a later close event skips both
        /// the veto and the teardown.
        /// </summary>
        private bool _isShutdown;
        /// <summary>
        /// Last layout name passed to ApplyLayout, kept even when unrecognised; it starts as the
        /// layout EnterExamMode applies.
        /// </summary>
        private string _currentLayout = "bottom-25";

        // Update feed the UI polls; answered with 404 when running as a Store package.
        private const string UpdateFeedHost = "update-feed.example";
        /// <summary>
        /// Compared with the exact AbsolutePath in TurnOffUpdateCheck, so a query string still
        /// matches but a longer path does not.
        /// </summary>
        private const string UpdateFeedPath = "/version.json";

        public MainForm()
        {
            Text = "CalveVan";
            // The form opens borderless and maximized; only exam mode, layouts or ToggleMaximize
            // give it other bounds.
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(15, 23, 42);   // #0f172a — matches UI dark surface, kills the white flash before first paint

            string iconPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "calvevan.ico");
            // The icon is optional; a missing file leaves the default form icon instead of failing
            // construction.
            if (System.IO.File.Exists(iconPath)) Icon = new Icon(iconPath);
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            TopMost = false;

            _webView2 = new WebView2
            {
                Dock = DockStyle.Fill
            };
            Controls.Add(_webView2);

            // One ExcelManager lives as long as the form; layouts, the message handler and
            // FormClosing all use this same instance.
            _excelManager = new ExcelManager();

            // WebView2 setup is deferred to Shown so the window is already on screen before the
            // async runtime checks and navigation run.
            Shown += MainForm_Shown;
            FormClosing += MainForm_FormClosing;
        }

        // ---- Window management (called via IPC) ----

        public void EnterExamMode()
        {
            // Invoke is synchronous: the calling thread waits until the exam layout has been
            // applied on the UI thread.
            if (InvokeRequired) { Invoke((Action)EnterExamMode); return; }
            _isExamMode = true;
            WindowState = FormWindowState.Normal;   // leaves fullscreen
            // TopMost keeps the form above ordinary windows, including the one ExcelManager places
            // next to it.
            TopMost = true;
            // Exam mode always starts at bottom-25, whatever layout was used before.
            ApplyLayout("bottom-25");
        }

        public void RestoreFullScreen()
        {
            if (InvokeRequired) { Invoke((Action)RestoreFullScreen); return; }
            _isExamMode = false;
            TopMost = false;
            // The workbook window is minimized before this form covers the screen again.
            _excelManager.MinimizeExcel();
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
        }

        public void MinimizeWindow()
        {
            if (InvokeRequired) { Invoke((Action)MinimizeWindow); return; }
            WindowState = FormWindowState.Minimized;
        }

        /// <summary>
        /// Custom-titlebar maximize/restore. The UI calls toggleMaximize and never tracks the
        /// state itself: a borderless maximized window drops to a centered, sizable 80% window,
        /// anything else goes back to borderless maximized.
        /// </summary>
        public void ToggleMaximize()
        {
            if (InvokeRequired) { Invoke((Action)ToggleMaximize); return; }
            // Both conditions are needed: a maximized window that has a border goes to the else
            // branch and is made borderless maximized again.
            if (WindowState == FormWindowState.Maximized && FormBorderStyle == FormBorderStyle.None)
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                WindowState = FormWindowState.Normal;
                // Example: a 1920x1040 working area at (0,0) gives a 1536x832 window at Left 192,
                // Top 104, centred by halving the leftover space.
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                Width = (int)(wa.Width * 0.8);
                Height = (int)(wa.Height * 0.8);
                Left = wa.Left + (wa.Width - Width) / 2;
                Top = wa.Top + (wa.Height - Height) / 2;
            }
            else
            {
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Maximized;
            }
        }

        public void ApplyLayout(string layout)
        {
            if (InvokeRequired) { Invoke((Action<string>)ApplyLayout, layout); return; }
            // Stored before the switch, so an unknown name is remembered as given and later
            // reapplied through the default branch.
            _currentLayout = layout;
            // Every layout uses the primary screen's working area, which excludes the taskbar,
            // whichever monitor the form is on.
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;

            switch (layout)
            {
                case "bottom-25":
                // Any unrecognised layout name lands here and gets the bottom-25 split.
                default:
                {
                    // Example: a 1920x1040 area at (0,0) gives panelHeight 260 and splitY 780, so
                    // the form covers y 780 to 1040 and ExcelManager gets the 1920x780 band above;
                    // the cast truncates, so any remainder goes to the upper window.
                    int panelHeight = (int)(wa.Height * 0.25);
                    int splitY = wa.Height - panelHeight;
                    // Normal state is set before the bounds, since bounds set while maximized
                    // would not move the visible window.
                    WindowState = FormWindowState.Normal;
                    Width = wa.Width; Height = panelHeight;
                    Left = wa.Left; Top = wa.Top + splitY;
                    _excelManager.PositionExcelWindow(wa.Left, wa.Top, wa.Width, splitY);
                    break;
                }
                case "bottom-33":
                {
                    // Same as bottom-25 with a third of the height: 1040 gives panelHeight 343 and
                    // splitY 697.
                    int panelHeight = (int)(wa.Height * 0.33);
                    int splitY = wa.Height - panelHeight;
                    WindowState = FormWindowState.Normal;
                    Width = wa.Width; Height = panelHeight;
                    Left = wa.Left; Top = wa.Top + splitY;
                    _excelManager.PositionExcelWindow(wa.Left, wa.Top, wa.Width, splitY);
                    break;
                }
                case "right-30":
                {
                    // Side split: on a 1920-wide area the panel is 576 wide at x 1344, and
                    // ExcelManager gets the left 1344 columns at full height.
                    int panelWidth = (int)(wa.Width * 0.3);
                    int splitX = wa.Width - panelWidth;
                    WindowState = FormWindowState.Normal;
                    Width = panelWidth; Height = wa.Height;
                    Left = wa.Left + splitX; Top = wa.Top;
                    _excelManager.PositionExcelWindow(wa.Left, wa.Top, splitX, wa.Height);
                    break;
                }
                case "right-40":
                {
                    // As right-30 but with 40 percent: 1920 gives panelWidth 768 and splitX 1152.
                    int panelWidth = (int)(wa.Width * 0.4);
                    int splitX = wa.Width - panelWidth;
                    WindowState = FormWindowState.Normal;
                    Width = panelWidth; Height = wa.Height;
                    Left = wa.Left + splitX; Top = wa.Top;
                    _excelManager.PositionExcelWindow(wa.Left, wa.Top, splitX, wa.Height);
                    break;
                }
            }
        }

        /// <summary>Called by the message handler when Excel state changes (e.g., workbook reopened).</summary>
        public void ReapplyLayout()
        {
            // Only exam mode uses split layouts, so outside it nothing is repositioned.
            if (_isExamMode) ApplyLayout(_currentLayout);
        }

        internal ExcelManager GetExcelManager() => _excelManager;

        internal SolutionWindow GetSolutionWindow()
        {
            // A closed SolutionWindow is disposed, so a fresh one is built on demand; Owner ties
            // it to this form so it stays above it and minimizes with it.
            if (_solutionWindow == null || _solutionWindow.IsDisposed)
            {
                _solutionWindow = new SolutionWindow();
                _solutionWindow.Owner = this;
            }
            return _solutionWindow;
        }

        internal void CloseSolutionWindow()
        {
            if (InvokeRequired) { Invoke((Action)CloseSolutionWindow); return; }
            if (_solutionWindow != null && !_solutionWindow.IsDisposed)
            {
                _solutionWindow.ForceClose();
                // Clearing the field makes the next GetSolutionWindow build a new window.
                _solutionWindow = null;
            }
        }

        internal void HideSolutionWindow()
        {
            if (InvokeRequired) { Invoke((Action)HideSolutionWindow); return; }
            // Hiding keeps the instance for reuse, unlike CloseSolutionWindow.
            if (_solutionWindow != null && !_solutionWindow.IsDisposed)
                _solutionWindow.HideWindow();
        }

        // ---- WebView2 startup ----

        // Virtual host name for ui/ — an https origin instead of file:// (null origin).
        private const string UiHostName = "milelix.local";

        /// <summary>
        /// In an async void event handler nothing else awaits the task, so any exception from
        /// InitializeAsync must be caught here; it is shown in a dialog and the page stays empty.
        /// </summary>
        private async void MainForm_Shown(object sender, EventArgs e)
        {
            try
            {
                await InitializeAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to initialize:\n\n{ex.Message}\n\n{ex.StackTrace}", "MileLix - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async Task InitializeAsync()
        {
            // Guards against running setup twice on the same form.
            if (_isInitialized) return;

            // Resolve the app folder from where the exe lives, not the current directory.
            string appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');

            // Check for a fixed-version runtime bundled alongside the app (portable distribution)
            string fixedRuntimePath = System.IO.Path.Combine(appDir, "WebView2Runtime");
            // Null tells CreateAsync to use the installed Evergreen runtime; a path selects the
            // bundled one.
            string browserExecutableFolder = null;
            if (System.IO.Directory.Exists(fixedRuntimePath))
            {
                browserExecutableFolder = fixedRuntimePath;
                LogDiagnostic($"Using bundled WebView2 runtime: {fixedRuntimePath}");
            }
            else
            {
                // Check if WebView2 Evergreen runtime is installed. The check itself is wrapped so a
                // failing runtime lookup shows a dialog instead of crashing before any window shows.
                try
                {
                    // Only reached without a bundled runtime; an empty version string and an
                    // exception both end startup with a dialog and no page.
                    string version = CoreWebView2Environment.GetAvailableBrowserVersionString();
                    if (string.IsNullOrEmpty(version))
                    {
                        MessageBox.Show(
                            "WebView2 Runtime is not installed.\n\n" +
                            "Please install the WebView2 Evergreen Runtime from:\n" +
                            "https://developer.microsoft.com/en-us/microsoft-edge/webview2/\n\n" +
                            $"Or place a fixed-version runtime in:\n{fixedRuntimePath}",
                            "MileLix - Missing Runtime",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                        // Returning here leaves _isInitialized false and the WebView2 control
                        // uninitialized.
                        return;
                    }
                    LogDiagnostic($"Using system WebView2 runtime v{version} (arch={IntPtr.Size * 8}-bit process)");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        "WebView2 Runtime check failed:\n" + ex.Message + "\n\n" +
                        $"Process architecture: {IntPtr.Size * 8}-bit\n" +
                        $"OS: {Environment.OSVersion}\n\n" +
                        "This usually means the WebView2 runtime architecture\n" +
                        "doesn't match the application. Ensure the x64 WebView2\n" +
                        "Evergreen Runtime is installed, or place a fixed-version\n" +
                        "runtime in:\n" + fixedRuntimePath,
                        "MileLix - Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }
            }

            // Pin WebView2's user-data folder (cookies, cache, IndexedDB) to LocalApplicationData:
            // always writable and independent of wherever the launcher folder lives.
            string userDataDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MileLix", "WebView2");
            var environment = await CoreWebView2Environment.CreateAsync(browserExecutableFolder, userDataDir);
            // From here on CoreWebView2 is non-null, and everything below depends on it.
            await _webView2.EnsureCoreWebView2Async(environment);
            // Only a packaged process gets the update-feed interception; unpackaged ones leave
            // those requests untouched.
            if (PackagedApp.IsPackaged)
            {
                TurnOffUpdateCheck(environment);
            }
            // Each settings group has its own try, so a failure to turn off autofill still lets
            // dev tools and the default context menu be turned off, and neither failure stops
            // startup.
            try { _webView2.CoreWebView2.Settings.IsGeneralAutofillEnabled = false; } catch { }
            try
            {
                _webView2.CoreWebView2.Settings.AreDevToolsEnabled = false;
                _webView2.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            }
            catch { }

            // The bridge is wired before navigating, so the page's first posted messages already
            // find a handler.
            SetupMessageBridge();

            // Also subscribed before navigation, so links opened from the first page already go
            // through OnNewWindowRequested.
            _webView2.CoreWebView2.NewWindowRequested += OnNewWindowRequested;

            // Map ui/ to https://milelix.local/ and navigate via the virtual host.
            // Fallback to a diagnostic page when the mapped folder is missing.
            string uiFolder = System.IO.Path.Combine(appDir, "ui");
            string indexPath = System.IO.Path.Combine(uiFolder, "index.html");
            // The virtual host is registered only when ui/index.html exists; otherwise the inline
            // page below is shown instead.
            if (System.IO.File.Exists(indexPath))
            {
                // Allow lets any origin load files from the mapped folder, not only pages on the
                // virtual host.
                _webView2.CoreWebView2.SetVirtualHostNameToFolderMapping(UiHostName, uiFolder,
                    CoreWebView2HostResourceAccessKind.Allow);
                // Cache-bust on every launch: the query string forces a fresh fetch.
                long uiBuild = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // UiHostName is shared by the folder mapping above, this navigation, the trust
                // check and the new-window check, so all of them name one origin.
                _webView2.CoreWebView2.Navigate($"https://{UiHostName}/index.html?v={uiBuild}");
            }
            else
            {
                // This inline page is not served from the https virtual host, so IsTrustedUiSource
                // would ignore anything it posted.
                _webView2.CoreWebView2.NavigateToString(
                    "<html><body style='font-family:Segoe UI;padding:40px;background:#1a1a2e;color:#fff;'>" +
                    "<h1 style='color:#e94560;'>MileLix</h1>" +
                    "<p>UI files not found. Build the React UI first:</p>" +
                    "<pre style='background:#16213e;padding:16px;border-radius:8px;color:#0ff;'>cd src\\ExamUI\r\nnpm install\r\nnpm run build</pre>" +
                    $"<p style='color:#666;margin-top:10px;font-size:12px;'>Expected at: {indexPath}</p>" +
                    "</body></html>");
            }

            _isInitialized = true;
        }

        private void SetupMessageBridge()
        {
            // The handler gets SendMessageToUI as its reply channel, plus the shared ExcelManager
            // and this form, through which it calls the window methods above.
            _messageHandler = new LauncherMessageHandler(SendMessageToUI, _excelManager, this);
            _messageRouter = new MessageRouter();
            // Routing problems go back to the page as an "error" message with an empty detail
            // rather than being thrown.
            _messageRouter.OnRoutingError = (errMsg) => SendMessageToUI("error", new { title = errMsg, detail = "" });
            // Handlers are registered before the WebMessageReceived subscription below, so no
            // message can reach an empty router.
            _messageHandler.RegisterAll(_messageRouter);

            _webView2.CoreWebView2.WebMessageReceived += (sender, args) =>
            {
                try
                {
                    // Trust gate: the bridge drives Excel I/O and writes answer files, so only
                    // messages from the virtual host's https origin are routed.
                    if (!IsTrustedUiSource(args.Source))
                    {
                        LogDiagnostic($"[WebMessage] Ignored message from untrusted source: {args.Source}");
                        return;
                    }

                    string json = args.WebMessageAsJson;
                    // WebView2 wraps JSON strings in quotes when postMessage receives a JSON string argument —
                    // e.g. postMessage(JSON.stringify({...})) arrives here as the JSON-string "\"{...}\"".
                    // Unwrap exactly one level before routing.
                    if (json.StartsWith("\"") && json.EndsWith("\""))
                    {
                        json = JsonConvert.DeserializeObject<string>(json);
                    }

                    // RouteMessage returns false when no handler took the message; that is only
                    // logged, cut to 200 characters, and the page gets no reply.
                    if (!_messageRouter.RouteMessage(json))
                    {
                        LogDiagnostic($"[WebMessage] Message not handled: {Truncate(json, 200)}");
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from unwrapping or routing, such as malformed JSON, goes back
                    // to the page with its message instead of escaping the event.
                    SendMessageToUI("error", new { title = "Internal error processing message.", detail = ex.Message });
                }
            };

            // Prime exam discovery at startup; the launcher needs no acknowledgement from the UI.
            try
            {
                // This synthetic message goes straight into the router without the trust gate and
                // runs synchronously during setup, before navigation starts; a failure is
                // swallowed so startup continues.
                _messageRouter.RouteMessage("{\"type\":\"discoverExams\",\"payload\":{}}");
            }
            catch (Exception) { }
        }

        private static bool IsTrustedUiSource(string source)
        {
            // Exact trusted origin only. A `StartsWith` check would let a lookalike host
            // prefix (e.g. https://milelix.local.evil.example/...) through.
            Uri uri;
            // Example: an https source on the virtual host passes; the same host over http, or
            // with an explicit port such as 8443, fails.
            return Uri.TryCreate(source, UriKind.Absolute, out uri) &&
                   uri.Scheme == Uri.UriSchemeHttps &&
                   string.Equals(uri.Host, UiHostName, StringComparison.OrdinalIgnoreCase) &&
                   uri.IsDefaultPort;
        }

        private void TurnOffUpdateCheck(CoreWebView2Environment environment)
        {
            // A Store package is kept current by the Store: answer the update feed with 404.
            try
            {
                // The trailing wildcard lets requests with a query string reach the handler; it
                // also admits longer paths, which the exact AbsolutePath check below turns away.
                _webView2.CoreWebView2.AddWebResourceRequestedFilter("https://update-feed.example/version.json*",
                    CoreWebView2WebResourceContext.All);
                _webView2.CoreWebView2.WebResourceRequested += (sender, args) =>
                {
                    Uri uri;
                    // Returning without setting Response leaves the request to WebView2's normal
                    // handling.
                    if (!Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out uri) ||
                        !string.Equals(uri.Host, UpdateFeedHost, StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(uri.AbsolutePath, UpdateFeedPath, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                    // The response has no body; the CORS header lets a cross-origin fetch from the
                    // UI page read the 404 status, and no-store keeps it out of the cache.
                    args.Response = environment.CreateWebResourceResponse(null, 404, "Not Found",
                        "Access-Control-Allow-Origin: *\r\nCache-Control: no-store");
                };
                LogDiagnostic($"[Update] Microsoft Store package {PackagedApp.FullName}: the Store installs updates, the app's update check is off");
            }
            catch (Exception ex)
            {
                LogDiagnostic($"[Update] Could not turn off the update check in the Microsoft Store package: {ex.Message}");
            }
        }

        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs args)
        {
            // Web and mail links open outside the app; the UI's own host and other schemes
            // are left to WebView2.
            Uri uri;
            // Handled stays false for unparseable targets, so WebView2's default new-window
            // behaviour applies.
            if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out uri))
            {
                return;
            }

            bool isWebLink = uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp;
            // Schemes other than http, https and mailto are left to WebView2.
            if (!isWebLink && uri.Scheme != Uri.UriSchemeMailto)
            {
                return;
            }
            // Links to the UI's own virtual host stay inside WebView2.
            if (isWebLink && string.Equals(uri.Host, UiHostName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Handled suppresses WebView2's own popup; it is set before the shell launch, so even
            // a failed launch opens no popup.
            args.Handled = true;
            try
            {
                // UseShellExecute hands the URI to the default browser or mail client.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri)
                {
                    UseShellExecute = true
                });
                // Web links are logged with scheme, host and path only, and mail addresses not at
                // all.
                LogDiagnostic($"[Links] Opened {(isWebLink ? uri.GetLeftPart(UriPartial.Path) : "a mail link")} outside the app");
            }
            catch (Exception ex)
            {
                LogDiagnostic($"[Links] Could not open {(isWebLink ? uri.Host : "a mail link")} outside the app: {ex.Message}");
            }
        }

        private static string Truncate(string text, int max)
        {
            // Example: a 250-character message becomes its first 200 characters plus "..."; null,
            // empty or shorter text comes back unchanged.
            if (string.IsNullOrEmpty(text) || text.Length <= max) return text;
            return text.Substring(0, max) + "...";
        }

        public void SendMessageToUI(string messageType, object payload)
        {
            // Messages sent before EnsureCoreWebView2Async completes, or after the control is
            // gone, are dropped with a log line.
            if (_webView2?.CoreWebView2 == null)
            {
                LogDiagnostic($"[SendMessageToUI] DROPPED '{messageType}': WebView2 not available");
                return;
            }

            try
            {
                // Every outgoing message uses the same type-and-payload envelope the router reads
                // on the way in.
                var envelope = new { type = messageType, payload = payload };
                string json = JsonConvert.SerializeObject(envelope);

                // WebView2 must be used from the UI thread, so other threads serialize here and
                // post through a blocking Invoke; the inner catch logs post failures with their
                // own wording.
                if (InvokeRequired)
                {
                    Invoke((Action)(() =>
                    {
                        try { _webView2.CoreWebView2.PostWebMessageAsJson(json); }
                        catch (Exception ex) { LogDiagnostic($"[SendMessageToUI] PostWebMessage failed for '{messageType}': {ex.Message}"); }
                    }));
                }
                else
                {
                    _webView2.CoreWebView2.PostWebMessageAsJson(json);
                }
            }
            catch (Exception ex)
            {
                LogDiagnostic($"[SendMessageToUI] FAILED to send '{messageType}': {ex.Message}");
            }
        }

        /// <summary>
        /// Writes to Logs/launcher.log with a full date stamp, separate from LauncherLog's
        /// grading.log; every failure is swallowed so logging cannot break the UI.
        /// </summary>
        private static void LogDiagnostic(string message)
        {
            try
            {
                string logDir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MileLix", "Logs");
                System.IO.Directory.CreateDirectory(logDir);
                string logPath = System.IO.Path.Combine(logDir, "launcher.log");
                System.IO.File.AppendAllText(logPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
            }
            catch { }
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // After teardown has run once, further close events pass straight through.
            if (_isShutdown) return;
            // PrepareForAppClose may veto the close (returns false); then the form stays open.
            try
            {
                // Passed so PrepareForAppClose can tell a user close apart from closes such as a
                // Windows shutdown.
                bool userInitiated = e.CloseReason == CloseReason.UserClosing;
                if (_messageHandler != null && !_messageHandler.PrepareForAppClose(userInitiated))
                {
                    e.Cancel = true;
                    return;
                }
            }
            catch (Exception ex)
            {
                // An exception here does not veto the close: it goes on to teardown.
                LogDiagnostic($"[FormClosing] PrepareForAppClose failed: {ex.Message}");
            }

            // The flags are set before teardown begins; Program.IsShuttingDown is process-wide
            // state.
            _isShutdown = true;
            Program.IsShuttingDown = true;
            // Each teardown step has its own try, so one failure does not skip the rest;
            // ExcelManager is shut down before the solution window and WebView2.
            try { _excelManager?.Shutdown(); } catch { }
            try { CloseSolutionWindow(); } catch { }
            try { _webView2?.Dispose(); } catch { }
        }
    }
}
