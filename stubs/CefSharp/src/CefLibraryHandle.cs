// Plain stand-in for CefSharp's native library handle: there is no native library to hold.
namespace CefSharp
{
    public sealed class CefLibraryHandle
    {
    }
}
