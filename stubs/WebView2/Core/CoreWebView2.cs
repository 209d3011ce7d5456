// A plain stand-in for the WebView2 browser control (its core object). No page is loaded or
// rendered: standard input and output stand in for the page's side of the web-message channel.
// - PostWebMessageAsJson writes the JSON as one line to standard output.
// - One control per process reads standard input, one JSON message per line: the first whose
//   WebMessageReceived gets a handler (in the launcher the main window's; the solution window
//   never listens). Each line is raised as WebMessageReceived on the UI thread, with Source = the
//   document last navigated to.
using System;
using System.Threading;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private static int s_stdinTaken;
        private readonly Control _host;
        private string _source = "about:blank";
        private EventHandler<CoreWebView2WebMessageReceivedEventArgs> _webMessageReceived;

        internal CoreWebView2(Control host) { _host = host; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
#pragma warning disable CS0067 // no page runs here, so nothing opens windows or fetches resources
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
#pragma warning restore CS0067

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived
        {
            add
            {
                _webMessageReceived += value;
                if (Interlocked.Exchange(ref s_stdinTaken, 1) == 0)
                    new Thread(ReadStandardInput) { IsBackground = true, Name = "WebView2 stand-in: stdin" }.Start();
            }
            remove { _webMessageReceived -= value; }
        }

        /// <summary>Nothing is fetched, so the mapping has nothing to serve.</summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { }

        /// <summary>Nothing is fetched, so no request ever matches a filter.</summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) { }

        public void Navigate(string uri) => NavigateTo(uri);

        public void NavigateToString(string htmlContent) => NavigateTo("about:blank");

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.Out.WriteLine(webMessageAsJson);
            Console.Out.Flush();
        }

        // As in the browser, the navigation completes later, on the UI thread.
        private void NavigateTo(string uri)
        {
            _source = uri;
            _host.BeginInvoke((Action)(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs())));
        }

        private void ReadStandardInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string json = line;
                try
                {
                    _host.BeginInvoke((Action)(() =>
                        _webMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(_source, json))));
                }
                catch (InvalidOperationException) { return; } // the control is gone: nobody listens any more
            }
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
    }
}
