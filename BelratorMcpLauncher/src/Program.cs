/*
 * Finds an installed Belrator.exe next to the launcher and runs it in "mcp-stdio" mode as a child
 * process, copying this process's stdin, stdout and stderr to and from it byte for byte. Resolve
 * first tries the "app-" folder named by the root stub's file version, then falls back to the
 * highest-versioned "app-" folder. Arguments are rebuilt with "mcp-stdio" placed first. Three
 * background threads pump the streams, and Main waits for the child, gives the output pumps a
 * short time to drain, and returns the child's exit code. Exit codes 2, 3 and 1 mean no install
 * found, start failure and any other exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace BelratorMcpLauncher
{
    internal static class Program
    {
        private const string AppExeName = "Belrator.exe";
        private const string VersionedFolderPrefix = "app-";

        static int Main(string[] args)
        {
            try
            {
                // BaseDirectory is the launcher's own folder, so installs are found relative to it
                // rather than to the current working directory.
                var root = AppDomain.CurrentDomain.BaseDirectory;
                var exe = Resolve(root);
                if (exe == null)
                {
                    Console.Error.WriteLine("[belrator-mcp] No installed Belrator found under \"" + root + "\".");
                    Console.Error.WriteLine("[belrator-mcp] Reinstall Belrator, then copy the setup again from Settings > MCP.");
                    return 2;
                }

                // Only the exact value "1" turns this on, and the message goes to stderr so that
                // stdout carries nothing but the child's output.
                var verbose = string.Equals(Environment.GetEnvironmentVariable("BELRATOR_MCP_VERBOSE"), "1", StringComparison.Ordinal);
                if (verbose) Console.Error.WriteLine("[belrator-mcp] using " + exe);

                var info = new ProcessStartInfo
                {
                    FileName               = exe,
                    UseShellExecute        = false,
                    CreateNoWindow         = true,
                    RedirectStandardInput  = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError  = true,
                };
                // The child runs from its own versioned folder, so its relative paths resolve
                // there.
                info.WorkingDirectory = Path.GetDirectoryName(exe) ?? root;
                info.Arguments = BuildArguments(args);

                using (var child = Process.Start(info))
                {
                    if (child == null)
                    {
                        Console.Error.WriteLine("[belrator-mcp] Could not start \"" + exe + "\".");
                        return 3;
                    }

                    // Only the stdin pump closes its target: when our input ends, closing the
                    // child's stdin tells the child input is over, while the console output
                    // streams stay open.
                    var stdinThread = Pump(Console.OpenStandardInput(),  child.StandardInput.BaseStream, closeTargetAtEnd: true);
                    var stdoutThread = Pump(child.StandardOutput.BaseStream, Console.OpenStandardOutput(), closeTargetAtEnd: false);
                    var stderrThread = Pump(child.StandardError.BaseStream,  Console.OpenStandardError(),  closeTargetAtEnd: false);

                    child.WaitForExit();

                    // After exit the pipes may still hold buffered data, so the pumps get up to 5
                    // and 2 seconds to copy it before the exit code is returned.
                    stdoutThread.Join(TimeSpan.FromSeconds(5));
                    stderrThread.Join(TimeSpan.FromSeconds(2));
                    // The stdin pump is not joined, since it may still be blocked reading console
                    // input; as a background thread it does not keep the process alive.
                    GC.KeepAlive(stdinThread);

                    return child.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[belrator-mcp] " + ex.GetType().Name + ": " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Copies until Read returns 0 or any exception is thrown, which is swallowed and just ends
        /// the copy. Flushing after each chunk passes data on at once instead of when a buffer
        /// fills.
        /// </summary>
        private static Thread Pump(Stream from, Stream to, bool closeTargetAtEnd)
        {
            var thread = new Thread(() =>
            {
                var buffer = new byte[8192];
                try
                {
                    int read;
                    while ((read = from.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        to.Write(buffer, 0, read);
                        to.Flush();
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    if (closeTargetAtEnd)
                    {
                        try { to.Close(); } catch (Exception) { }
                    }
                }
            }) { IsBackground = true };
            thread.Start();
            return thread;
        }

        private static string BuildArguments(string[] args)
        {
            // Any caller-supplied "mcp-stdio" or "--mcp-stdio" is dropped, ignoring case, so the
            // mode appears exactly once and first. For example, ["--MCP-STDIO", "a b"] becomes
            // mcp-stdio "a b".
            var forwarded = (args ?? new string[0])
                .Where(a => !string.Equals(a, "mcp-stdio", StringComparison.OrdinalIgnoreCase)
                         && !string.Equals(a, "--mcp-stdio", StringComparison.OrdinalIgnoreCase))
                .Select(Quote);
            return string.Join(" ", new[] { "mcp-stdio" }.Concat(forwarded));
        }

        private static string Quote(string value)
        {
            if (value == null) return value;
            // Values with no space, tab or quote pass unchanged. An empty string fails the length
            // test and becomes "", so it still counts as an argument.
            if (value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return value;

            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (var c in value)
            {
                // Backslashes are only counted here, because how many to write depends on the next
                // character. Before a quote they are doubled plus one, so a\"b becomes "a\\\"b".
                if (c == '\\') { backslashes++; continue; }
                if (c == '"') sb.Append('\\', backslashes * 2 + 1);
                else sb.Append('\\', backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled so they do not escape the closing quote. For
            // example, C:\dir x\ becomes "C:\dir x\\".
            sb.Append('\\', backslashes * 2).Append('"');
            return sb.ToString();
        }

        private static string Resolve(string root)
        {
            var stub = FromStubVersion(root);
            if (stub != null) return stub;
            return HighestVersioned(root);
        }

        private static string FromStubVersion(string root)
        {
            try
            {
                var stubExe = Path.Combine(root, AppExeName);
                if (!File.Exists(stubExe)) return null;

                var info = FileVersionInfo.GetVersionInfo(stubExe);
                var fileVersion = info.FileVersion;
                if (string.IsNullOrEmpty(fileVersion)) return null;

                // The stub's FileVersion string is used as it is: version 1.2.3 gives
                // root\app-1.2.3\Belrator.exe.
                var candidate = Path.Combine(root, VersionedFolderPrefix + fileVersion, AppExeName);
                return File.Exists(candidate) ? candidate : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string HighestVersioned(string root)
        {
            try
            {
                // A folder counts only if its name parses as a version and it holds the exe.
                // Sorting by Version rather than by text ranks app-1.10.0 above app-1.9.0.
                return Directory.GetDirectories(root, VersionedFolderPrefix + "*")
                    .Select(dir => new
                    {
                        Exe = Path.Combine(dir, AppExeName),
                        Version = Parse(Path.GetFileName(dir)),
                    })
                    .Where(x => x.Version != null && File.Exists(x.Exe))
                    .OrderByDescending(x => x.Version)
                    .FirstOrDefault()?.Exe;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static Version Parse(string folderName)
        {
            if (string.IsNullOrEmpty(folderName) || !folderName.StartsWith(VersionedFolderPrefix)) return null;
            Version v;
            // Version.TryParse accepts only two to four numeric parts, so names such as "app-1" or
            // "app-1.2-beta" give null and are skipped.
            return Version.TryParse(folderName.Substring(VersionedFolderPrefix.Length), out v) ? v : null;
        }
    }
}
