using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Ixvanix.Common.Misc;
using Ixvanix.Models.Settings;
using CefSharp;
using CefSharp.Wpf;

public static class CefHelper
{
    private static Thread _cefThread;

    private static Dispatcher _cefDispatcher;

    private static string _cefDataDir;

    private static CefLibraryHandle _cefLibraryHandle;
    private static ManualResetEventSlim _shutdown = new ManualResetEventSlim(false);

    /// <summary>
    /// Completes once, with true or with the Cef.Initialize failure, and callers wait on it through
    /// Global.CefInitialization.
    /// </summary>
    private static readonly TaskCompletionSource<bool> InitializationTcs = new();

    private static volatile bool _isDisposed = false;

    /// <summary>
    /// Get the native CEF library.
    /// WARNING: You MUST hold a reference to the handle for the duration of your application.
    /// Do NOT use a using statement as the DLL you just loaded will be unloaded when it is disposed.
    /// </summary>
    public static CefLibraryHandle GetLibraryHandle()
    {
        return _cefLibraryHandle;
    }

    private static void SetCefLibrary(CefLibraryHandle cefLibraryHandle)
    {
        _cefLibraryHandle = cefLibraryHandle;
    }

    private static IReadOnlyList<string> _cefAcceptLanguages = ["en-US"];

    public static IReadOnlyList<string> GetLocales()
    {
        return _cefAcceptLanguages;
    }

    private static void SetCefAcceptLanguages(IReadOnlyList<string> languages)
    {
        _cefAcceptLanguages = languages;
    }

    /// <summary>
    /// Start the CEF thread.
    /// </summary>
    public static void Initialize(string language)
    {
        // The task is published before the guard, so even a rejected second call still exposes the
        // same task.
        Global.CefInitialization = InitializationTcs.Task;
        if (_cefThread != null)
        {
            throw new InvalidOperationException("CefHelper has already been initialized.");
        }

        var acceptLanguage = BuildCefAcceptLanguage(language);
        SetCefAcceptLanguages(BuildPreferredLanguages(language));
        // CEF runs on its own STA thread, which stays alive blocked on _shutdown until TryShutdown
        // signals it; Cef.Shutdown then runs on the same thread that initialized CEF.
        _cefThread = new Thread(() =>
        {
            try
            {
                // initialize the directory for this process
                _cefDataDir = Path.Combine(DirectoryConfigurationProvider.GetDataDir(), @"temp\cef");
                if (!Directory.Exists(_cefDataDir))
                    Directory.CreateDirectory(_cefDataDir);

                // configure and initialize the CEF environment
                var settings = new CefSettings
                {
                    PersistSessionCookies = false,
                    CachePath = _cefDataDir,
                    RootCachePath = _cefDataDir,
                    LogSeverity = LogSeverity.Fatal,
                    BrowserSubprocessPath = AppContext.BaseDirectory + @"\CefSharp.BrowserSubprocess.exe"
                };
                // Accept-Language always ends with English as a fallback; for example "de" becomes
                // "de,en-US,en".
                settings.AcceptLanguageList = acceptLanguage;

                var success = Cef.Initialize(settings);
                if (!success)
                {
                    throw new Exception("Failed to initialize CEF");
                }

                _cefDispatcher = Dispatcher.CurrentDispatcher;
                InitializationTcs.TrySetResult(true);
            }
            catch (Exception ex)
            {
                // On failure the thread exits right away and never waits on _shutdown.
                InitializationTcs.TrySetException(ex);
                return;
            }

            // keep CEF alive until shutdown is requested
            _shutdown.Wait();

            // ensure we shutdown the CEF instance cleanly
            Cef.Shutdown();
        });

        _cefThread.SetApartmentState(ApartmentState.STA);
        // As a background thread it cannot keep the process alive if TryShutdown is never called.
        _cefThread.IsBackground = true;
        _cefThread.Start();
    }

    private static string BuildCefAcceptLanguage(string language)
    {
        if (string.IsNullOrWhiteSpace(language))
        {
            return "en-US,en";
        }

        var trimmed = language.Trim();
        if (trimmed.Equals("en", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("en-", StringComparison.OrdinalIgnoreCase))
        {
            return "en-US,en";
        }

        // The trimmed input is passed through unchanged, so "fr-CA" becomes "fr-CA,en-US,en".
        return $"{trimmed},en-US,en";
    }

    private static IReadOnlyList<string> BuildPreferredLanguages(string language)
    {
        if (string.IsNullOrWhiteSpace(language))
        {
            return ["en-US"];
        }

        var normalized = language.Trim().ToLowerInvariant();
        // Maps short or script-based tags to regional locales; for example "zh-Hant" becomes
        // ["zh-TW", "en-US"], and an unknown tag is kept trimmed with its original case.
        return normalized switch
        {
            "en" or "en-us" => ["en-US"],
            "pt-br" => ["pt-BR", "en-US"],
            "pt" => ["pt-PT", "en-US"],
            "zh" or "zh-hans" => ["zh-CN", "en-US"],
            "zh-hant" => ["zh-TW", "en-US"],
            "nb" => ["nb", "en-US"],
            _ => [language.Trim(), "en-US"],
        };
    }

    /// <summary>
    /// Stop the CEF thread.
    /// </summary>
    public static bool TryShutdown(TimeSpan timeout)
    {
        // Returns true when nothing was started, so it is safe to call more than once.
        if (_isDisposed || _cefThread == null)
        {
            return true;
        }

        // Wait for the initialization to complete
        if (!InitializationTcs.Task.IsCompleted)
        {
            try
            {
                // An initialization that fails within the timeout throws here, and the catch lets
                // shutdown go on.
                if (!InitializationTcs.Task.Wait(timeout))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                // do nothing
            }

        }

        // cleanup the CEF cache files early on close so that they can be available for next startup
        if (File.Exists(_cefDataDir))
        {
            File.Delete(_cefDataDir);
        }

        // If initialization failed, the thread has already ended, so Join returns at once.
        _shutdown?.Set();
        var success = _cefThread.Join(timeout);
        if (success)
        {
            // The thread and dispatcher are cleared only after a successful join; on timeout the
            // caller may retry.
            _cefThread = null;
            _cefDispatcher = null;
        }

        return success;
    }
}
