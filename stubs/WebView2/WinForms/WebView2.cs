// A plain stand-in for the WebView2 browser control (WinForms host): an empty control that renders
// nothing and hands out a CoreWebView2 once EnsureCoreWebView2Async has run.
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        /// <summary>Null until EnsureCoreWebView2Async has run, and again once the control is disposed.</summary>
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) CoreWebView2 = null;
            base.Dispose(disposing);
        }
    }
}
