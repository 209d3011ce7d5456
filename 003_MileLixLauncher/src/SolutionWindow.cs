/*
 * Shows a tool window that hosts a WebView2 page displaying solution data pushed in by callers.
 * When the user closes it, the window only hides. Its bounds are kept in static fields, so a new
 * instance reopens at the last position and size. The browser is set up on the first Shown event;
 * until the page finishes navigating, ShowSolution keeps only the latest payload, and the
 * NavigationCompleted handler posts that payload. The public methods marshal onto the UI thread,
 * and ForceClose bypasses the hide-on-close rule and disposes the window.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;

namespace MileLix.Launcher
{
    public class SolutionWindow : Form
    {
        private Microsoft.Web.WebView2.WinForms.WebView2 _webView2;
        /// <summary>
        /// Becomes true only after navigation completes and is reset by ForceClose. It decides
        /// whether ShowSolution posts the payload immediately or queues it.
        /// </summary>
        private bool _isInitialized;
        private bool _forceClosing;
        /// <summary>
        /// Holds a single payload, so a second ShowSolution call before the page loads replaces the
        /// first.
        /// </summary>
        private object _pendingPayload;

        // Saved across instances — remembers position/size between open/close cycles
        private static Point? _savedLocation;
        /// <summary>
        /// Static, so the value is shared across all instances. It stays null until the first move
        /// or resize in the Normal state.
        /// </summary>
        private static Size? _savedSize;

        public SolutionWindow()
        {
            Text = "CalveVan — Solution";
            BackColor = Color.FromArgb(15, 23, 42);
            MinimumSize = new Size(340, 300);

            // Restore last position/size, or use default
            if (_savedSize.HasValue)
                Size = _savedSize.Value;
            else
                Size = new Size(500, 600);

            // Manual start position is needed for the assigned Location to be honoured; without a
            // saved location the window is centred.
            if (_savedLocation.HasValue)
            {
                StartPosition = FormStartPosition.Manual;
                Location = _savedLocation.Value;
            }
            else
            {
                StartPosition = FormStartPosition.CenterScreen;
            }

            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ShowInTaskbar = true;
            TopMost = false;

            // Set icon
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            string iconPath = Path.Combine(appDir, "calvevan.ico");
            if (File.Exists(iconPath))
                Icon = new Icon(iconPath);

            // WebView2
            _webView2 = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill };
            Controls.Add(_webView2);

            // Track location and size changes while visible
            LocationChanged += (s, e) =>
            {
                // Only the Normal state is recorded, so minimizing or maximizing does not
                // overwrite the remembered bounds.
                if (WindowState == FormWindowState.Normal)
                    _savedLocation = Location;
            };
            SizeChanged += (s, e) =>
            {
                if (WindowState == FormWindowState.Normal)
                    _savedSize = Size;
            };

            // X hides the window instead of disposing it
            FormClosing += (s, e) =>
            {
                // Only user closes become Hide. Other close reasons, such as application exit,
                // proceed to a real close.
                if (_forceClosing) return;
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    Hide();
                }
            };

            // Shown is raised only the first time a form is displayed, so hiding and re-showing
            // does not repeat the setup.
            Shown += async (s, e) =>
            {
                if (!_isInitialized)
                {
                    await InitializeWebView2Async();
                }
            };
        }

        private async System.Threading.Tasks.Task InitializeWebView2Async()
        {
            try
            {
                string appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
                string bundledRuntimeDir = Path.Combine(appDir, "WebView2Runtime");
                // A null folder makes CreateAsync use the installed runtime instead of the bundled
                // one.
                string wv2Folder = Directory.Exists(bundledRuntimeDir) ? bundledRuntimeDir : null;

                // This folder under LocalApplicationData holds this control's browser profile.
                string userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MileLix", "WebView2Solution");

                var env = await CoreWebView2Environment.CreateAsync(wv2Folder, userDataFolder);
                await _webView2.EnsureCoreWebView2Async(env);

                // Failures while changing settings are ignored so that the page still loads.
                try
                {
                    _webView2.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    _webView2.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                }
                catch { }

                string uiPath = Path.Combine(appDir, "ui");
                // Maps the virtual host to the ui folder beside the executable, so solution.html
                // loads from disk under an https origin.
                _webView2.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    "milelix-solution.local", uiPath, CoreWebView2HostResourceAccessKind.Allow);
                _webView2.CoreWebView2.Navigate("https://milelix-solution.local/solution.html");

                // Send data once page is ready
                _webView2.CoreWebView2.NavigationCompleted += (sender, args) =>
                {
                    _isInitialized = true;
                    if (_pendingPayload != null)
                    {
                        PostSolutionData(_pendingPayload);
                        _pendingPayload = null;
                    }
                };
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Invoke blocks the calling thread until the UI thread runs the call. The window is shown,
        /// restored from minimized and brought forward before any data is sent.
        /// </summary>
        public void ShowSolution(object payload)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<object>(ShowSolution), payload);
                return;
            }

            if (!Visible) Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            BringToFront();

            if (_isInitialized && _webView2?.CoreWebView2 != null)
                PostSolutionData(payload);
            else
                _pendingPayload = payload;
        }

        /// <summary>
        /// Wraps the payload so that the page receives an object shaped like {"solutionData":
        /// payload}. Errors during serialization or posting are ignored.
        /// </summary>
        private void PostSolutionData(object payload)
        {
            try
            {
                var json = JsonConvert.SerializeObject(new { solutionData = payload });
                _webView2.CoreWebView2.PostWebMessageAsJson(json);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Sets _forceClosing before calling Close so that the FormClosing handler lets the close
        /// through instead of hiding. It clears the queued payload and disposes the browser before
        /// the form.
        /// </summary>
        public void ForceClose()
        {
            if (InvokeRequired)
            {
                Invoke(new Action(ForceClose));
                return;
            }

            _forceClosing = true;
            _isInitialized = false;
            _pendingPayload = null;

            try { _webView2?.Dispose(); } catch { }

            try { Close(); } catch { }
            try { Dispose(); } catch { }
        }

        public void HideWindow()
        {
            if (InvokeRequired)
            {
                Invoke(new Action(HideWindow));
                return;
            }

            Hide();
        }

        /// <summary>
        /// When disposing is true, also disposes the browser control, swallowing any error so that
        /// base.Dispose still runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try { _webView2?.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }
    }
}
