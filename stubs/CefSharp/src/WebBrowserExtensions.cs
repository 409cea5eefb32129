// Plain stand-in for CefSharp's browser extensions. No page is rendered and no script engine
// runs, so scripts do nothing, evaluations fail with a message saying so and no PDF is printed.
using System.Threading.Tasks;

namespace CefSharp
{
    public static class WebBrowserExtensions
    {
        private const string NoEngine = "The CefSharp stand-in has no script engine.";

        public static void ExecuteScriptAsync(this IWebBrowser browser, string script)
        {
        }

        public static Task<JavascriptResponse> EvaluateScriptAsync(this IWebBrowser browser, string script) =>
            Task.FromResult(new JavascriptResponse { Success = false, Message = NoEngine });

        /// <summary>Answers false: nothing is rendered, so nothing is printed to the path.</summary>
        public static Task<bool> PrintToPdfAsync(this IWebBrowser browser, string path) => Task.FromResult(false);

        public static void ReplaceMisspelling(this IBrowser browser, string word)
        {
        }
    }
}
