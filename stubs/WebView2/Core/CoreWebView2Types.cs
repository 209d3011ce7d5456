// A plain stand-in for the WebView2 browser control: the event arguments, enums and web-resource
// types the launcher names.
using System;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Allow }

    public enum CoreWebView2WebResourceContext { All }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson)
        {
            Source = source;
            WebMessageAsJson = webMessageAsJson;
        }

        public string Source { get; }
        public string WebMessageAsJson { get; }
    }

    /// <summary>
    /// Has no members here, unlike WebView2, whose arguments report IsSuccess and the web error
    /// status.
    /// </summary>
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2WebResourceResponse { }
}
