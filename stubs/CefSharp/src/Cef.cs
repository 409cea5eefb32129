// Plain stand-in for CefSharp's global Cef class: there is no Chromium behind it, so start-up
// loads nothing and the "CEF UI thread" is the thread pool.
using System;
using System.Threading.Tasks;
using CefSharp.Wpf;

namespace CefSharp
{
    public static class Cef
    {
        private static bool _initialized;

        public static TaskFactory UIThreadTaskFactory { get; } = new TaskFactory(TaskScheduler.Default);

        /// <summary>Like CefSharp, allowed once per process.</summary>
        public static bool Initialize(CefSettings settings)
        {
            if (_initialized)
                throw new InvalidOperationException("Cef can only be initialized once per process.");
            _initialized = true;
            return true;
        }

        public static void Shutdown()
        {
        }
    }
}
