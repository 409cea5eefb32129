// Plain stand-in for CefSharp's script result.
namespace CefSharp
{
    public class JavascriptResponse
    {
        public bool Success { get; set; }

        public object Result { get; set; }

        public string Message { get; set; }
    }
}
