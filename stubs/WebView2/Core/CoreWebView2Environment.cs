// A plain stand-in for the WebView2 browser control (its runtime environment): there is no browser
// runtime, the "available version" is this stand-in's own assembly version.
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        private CoreWebView2Environment() { }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
            => Task.FromResult(new CoreWebView2Environment());

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null, object options = null)
            => typeof(CoreWebView2Environment).Assembly.GetName().Version + " (stand-in)";

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
            => new CoreWebView2WebResourceResponse();
    }
}
