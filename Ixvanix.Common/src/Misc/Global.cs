using Autofac;
using Ixvanix.Common.Implementation;
using Ixvanix.Common.Models;
using Ixvanix.Models.Settings;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Ixvanix.Common.Misc
{
    /// <summary>
    /// Process-wide launch state, and the start-up tasks of the browser engine and the local server.
    /// </summary>
    public static class Global
    {
        public static LaunchVerb LaunchVerb { get; set; }
        public static bool IsTestMode { get; set; }
        public static bool SimulateFirstLaunch { get; set; }
        public static bool IsMainMode { get; set; }

        /// <summary>
        /// True until the first-launch setup marks the common settings initialized.
        /// </summary>
        public static bool IsFirstLaunch => SimulateFirstLaunch
            || !ContainerService.GetContainer().Resolve<ISettingService>().GetSettings<SettingsCommon>().IsInitialized;

        /// <summary>
        /// Set by the browser engine start-up; completes with true, or faults with its error.
        /// </summary>
        public static Task<bool> CefInitialization { get; set; }

        public static bool CefInitialized => CefInitialization?.Status == TaskStatus.RanToCompletion && CefInitialization.Result;

        public static bool CefNotFound => CefInitialization?.Exception?.GetBaseException() is FileNotFoundException or DllNotFoundException;

        /// <summary>
        /// Restarts the local HTTP server when it no longer answers; set by the server start-up.
        /// </summary>
        public static Func<Task> EnsureHttpServerAlive { get; set; }

        public static async Task<bool> WaitForCef()
        {
            while (CefInitialization == null)
                await Task.Delay(100);
            return await CefInitialization;
        }

        public static async Task WaitForServer()
        {
            while (EnsureHttpServerAlive == null)
                await Task.Delay(100);
            await EnsureHttpServerAlive();
        }
    }
}
