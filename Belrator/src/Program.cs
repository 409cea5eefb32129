using System;

public static class Program
{
    /// <summary>
    /// WPF requires the entry thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // The resolver is set up and hooked first. After that, Main either runs the MCP stdio
        // launcher to completion and exits, or starts the WPF application.
        AssemblyResolver.Initialize(null);
        AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.ResolveAssembly;

        if (McpLauncher.IsMcpStdioRequested(args))
        {
            McpLauncher.RunLauncherAsync(args).GetAwaiter().GetResult();
            return;
        }

        RunApplication();
    }

    private static void RunApplication()
    {
        var application = new Views.MainApplication();
        application.Run();
    }
}
