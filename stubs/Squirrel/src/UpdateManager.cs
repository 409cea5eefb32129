// Plain stand-in for Squirrel's UpdateManager. It reads the RELEASES list from the update
// location it is given (a folder, a file: URL or an http(s) URL on this machine), compares it with
// the running version and checks the packages an update would apply, but installs nothing.
// Shortcuts are .lnk files made through the Windows shell; a restart starts the app again when
// this process exits.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using NuGet;

namespace Squirrel
{
    public sealed class UpdateManager : IDisposable
    {
        private readonly string _updateLocation;
        private readonly string _rootAppDirectory;

        /// <param name="urlDownloader">Not used: the stand-in reads the location itself.</param>
        public UpdateManager(string urlOrPath, string applicationName = null, string rootDirectory = null, object urlDownloader = null)
        {
            _updateLocation = urlOrPath;
            _rootAppDirectory = rootDirectory != null && applicationName != null
                ? Path.Combine(rootDirectory, applicationName)
                : DefaultRootAppDirectory();
        }

        public async Task<UpdateInfo> CheckForUpdate()
        {
            var releases = ReleaseEntry.ParseReleaseFile(await ReadTextAsync("RELEASES"));
            var latest = releases.Where(r => !r.IsDelta).OrderByDescending(r => r.Version).FirstOrDefault()
                ?? throw new InvalidOperationException("The release list holds no full release.");
            var toApply = latest.Version > CurrentVersion() ? new List<ReleaseEntry> { latest } : new List<ReleaseEntry>();
            return new UpdateInfo(latest, toApply);
        }

        /// <summary>Checks for an update and verifies each package it would apply (size and SHA1);
        /// nothing is installed. Returns the release an update would bring, or null when there is none.</summary>
        public async Task<ReleaseEntry> UpdateApp(Action<int> progress = null)
        {
            var info = await CheckForUpdate();
            progress?.Invoke(33);
            for (var i = 0; i < info.ReleasesToApply.Count; i++)
            {
                var release = info.ReleasesToApply[i];
                var package = await ReadBytesAsync(release.Filename);
                if (package.LongLength != release.Filesize || !string.Equals(Sha1(package), release.SHA1, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"Package {release.Filename} does not match its release entry.");
                progress?.Invoke(33 + 67 * (i + 1) / info.ReleasesToApply.Count);
            }
            if (info.ReleasesToApply.Count == 0) progress?.Invoke(100);
            return info.ReleasesToApply.Count > 0 ? info.FutureReleaseEntry : null;
        }

        public void CreateShortcutForThisExe()
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new PlatformNotSupportedException("Shortcuts need the Windows shell.");
            var shell = Activator.CreateInstance(shellType);
            foreach (var path in ShortcutPaths())
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var shortcut = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
                var target = LaunchTarget();
                var type = shortcut.GetType();
                type.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { target });
                type.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { Path.GetDirectoryName(target) });
                type.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
            }
        }

        public void RemoveShortcutForThisExe()
        {
            foreach (var path in ShortcutPaths().Where(File.Exists))
                File.Delete(path);
        }

        /// <summary>Starts the app again once this process has exited.</summary>
        public static Task RestartAppWhenExited()
        {
            var target = LaunchTarget(DefaultRootAppDirectory());
            AppDomain.CurrentDomain.ProcessExit += (sender, args) => Process.Start(new ProcessStartInfo(target) { UseShellExecute = false });
            return Task.CompletedTask;
        }

        public void Dispose()
        {
        }

        private static string ThisExe => Assembly.GetEntryAssembly().Location;

        // The folder above "app-x.y.z" when the app runs from one, else the app's own folder.
        private static string DefaultRootAppDirectory()
        {
            var appDirectory = Path.GetDirectoryName(ThisExe);
            return AppFolderVersion(appDirectory) != null ? Path.GetDirectoryName(appDirectory) : appDirectory;
        }

        private static SemanticVersion AppFolderVersion(string directory)
        {
            var name = Path.GetFileName(directory);
            return name.StartsWith("app-", StringComparison.OrdinalIgnoreCase) && SemanticVersion.TryParse(name.Substring(4), out var version) ? version : null;
        }

        private static SemanticVersion CurrentVersion()
        {
            var folderVersion = AppFolderVersion(Path.GetDirectoryName(ThisExe));
            if (folderVersion != null) return folderVersion;
            var version = Assembly.GetEntryAssembly().GetName().Version;
            return new SemanticVersion(version.Major, version.Minor, version.Build, "");
        }

        private string LaunchTarget() => LaunchTarget(_rootAppDirectory);

        // The launcher in the install root when there is one, else this executable.
        private static string LaunchTarget(string rootAppDirectory)
        {
            var rootExe = Path.Combine(rootAppDirectory, Path.GetFileName(ThisExe));
            return File.Exists(rootExe) ? rootExe : ThisExe;
        }

        private IEnumerable<string> ShortcutPaths()
        {
            var name = Path.GetFileNameWithoutExtension(ThisExe) + ".lnk";
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name);
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), name);
        }

        private bool IsWebLocation => Uri.TryCreate(_updateLocation, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

        private string LocalPath(string fileName)
        {
            var location = Uri.TryCreate(_updateLocation, UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : _updateLocation;
            // A location naming the RELEASES file itself stands for its folder.
            var folder = File.Exists(location) ? Path.GetDirectoryName(location) : location;
            return Path.Combine(folder, fileName);
        }

        private async Task<string> ReadTextAsync(string fileName)
        {
            if (!IsWebLocation) return File.ReadAllText(LocalPath(fileName));
            using var client = new WebClient();
            return await client.DownloadStringTaskAsync(_updateLocation.TrimEnd('/') + "/" + fileName);
        }

        private async Task<byte[]> ReadBytesAsync(string fileName)
        {
            if (!IsWebLocation) return File.ReadAllBytes(LocalPath(fileName));
            using var client = new WebClient();
            return await client.DownloadDataTaskAsync(_updateLocation.TrimEnd('/') + "/" + fileName);
        }

        private static string Sha1(byte[] data)
        {
            using var sha1 = System.Security.Cryptography.SHA1.Create();
            return string.Concat(sha1.ComputeHash(data).Select(b => b.ToString("x2")));
        }
    }
}
