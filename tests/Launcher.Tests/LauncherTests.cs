using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class LauncherTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
    private static readonly string LauncherExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "belrator-mcp.exe");

    public LauncherTests() => Directory.CreateDirectory(_root);

    public void Dispose() => Directory.Delete(_root, true);

    private string Place(string folder)
    {
        var dir = Path.Combine(_root, folder);
        Directory.CreateDirectory(dir);
        var exe = Path.Combine(dir, "Belrator.exe");
        File.Copy(LauncherExe, exe);
        return dir;
    }

    private (int code, string stdout, string stderr) Run(params string[] args)
    {
        var exe = Path.Combine(_root, "belrator-mcp.exe");
        File.Copy(LauncherExe, exe, true);
        var info = new ProcessStartInfo(exe, string.Join(" ", args))
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using (var p = Process.Start(info))
        {
            p.StandardInput.Close();
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            Assert.True(p.WaitForExit(60000));
            return (p.ExitCode, stdout.Result, stderr.Result);
        }
    }

    [Fact]
    public void StartsTheHighestInstalledAppAndPassesItsExitCodeAndOutputBack()
    {
        // The child stands in for Belrator.exe: a copy of the launcher, which finds no app under
        // its own folder and so answers on stderr with that folder and exit code 2.
        Place("app-1.2.0");
        var newest = Place("app-1.10.0");
        Place("app-broken");

        var (code, _, stderr) = Run("--verbose");

        Assert.Equal(2, code);
        Assert.Contains("No installed Belrator found under \"" + newest, stderr);
    }

    [Fact]
    public void PrefersTheFolderMatchingTheVersionOfTheExeBesideIt()
    {
        var version = FileVersionInfo.GetVersionInfo(LauncherExe).FileVersion;
        File.Copy(LauncherExe, Path.Combine(_root, "Belrator.exe"));
        var matching = Place("app-" + version);
        Place("app-99.0.0");

        var (code, _, stderr) = Run();

        Assert.Equal(2, code);
        Assert.Contains("No installed Belrator found under \"" + matching, stderr);
    }

    [Fact]
    public void ReturnsTwoWhenNoAppIsInstalled()
    {
        var (code, stdout, stderr) = Run();

        Assert.Equal(2, code);
        Assert.Equal("", stdout);
        Assert.Contains("No installed Belrator found", stderr);
    }
}
