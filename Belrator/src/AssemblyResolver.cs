/*
 * Resolves assemblies the runtime cannot find. It checks, in order, assemblies already loaded in
 * the domain, a per-architecture folder for CefSharp assemblies, module folders mapped by name,
 * and then folders under Libs. Initialize must run before ResolveAssembly, because it sets the
 * base path and fills the two name-to-path maps that the resolver reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

/// <summary>
///     AppDomain.AssemblyResolve handler and probing-path setup for module and library folders.
/// </summary>
public static class AssemblyResolver
{
    private static readonly Dictionary<string, string> _componentPaths = new Dictionary<string, string>();
    private static readonly Dictionary<string, string> _libraryFolders = new Dictionary<string, string>();
    private static string _basePath;

    public static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
    {
        var requestedName = new AssemblyName(args.Name);
        var name = requestedName.Name;

        // Matching is by simple name only, so an already loaded assembly of any version satisfies
        // the request.
        var loaded = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(x => x.GetName().Name == name);
        if (loaded != null)
        {
            return loaded;
        }

        if (args.Name.StartsWith("CefSharp"))
        {
            // For example, "CefSharp.Core, Version=…" becomes "CefSharp.Core.dll" under
            // ApplicationBase\x64 in a 64-bit process. If that file is missing, `name` keeps the
            // ".dll" suffix for the lookups below.
            name = args.Name.Split(',')[0] + ".dll";
            var probe = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase,
                Environment.Is64BitProcess ? "x64" : "x86", name);
            if (File.Exists(probe))
            {
                return Assembly.LoadFrom(probe);
            }
        }

        // Satellite resource assemblies are never probed; returning null lets resolution of them
        // fail.
        if (name.EndsWith("resources") || name.EndsWith("resources.dll"))
        {
            return null;
        }

        if (_componentPaths.TryGetValue(name, out var direct))
        {
            return Assembly.LoadFrom(direct);
        }

        var sub = $"{requestedName.Name}_{requestedName.Version}";
        var path = Path.Combine(_basePath, "Libs", sub, $"{requestedName.Name}.dll");
        if (requestedName.Version == null && _libraryFolders.TryGetValue(name, out var probeDir))
        {
            path = Path.Combine(probeDir, $"{requestedName.Name}.dll");
        }

        return File.Exists(path) ? Assembly.LoadFrom(path) : null;
    }

    public static void Initialize(string basePath)
    {
        // A null argument falls back to the application base, and then to "".
        basePath ??= AppDomain.CurrentDomain.SetupInformation.ApplicationBase ?? "";
        _basePath = basePath;

        // Component folders with the same name overwrite earlier ones, so Services wins over
        // Orders, and Orders wins over Exchanges.
        DiscoverComponents(Path.Combine(_basePath, "Modules", "Exchanges"));
        DiscoverComponents(Path.Combine(_basePath, "Modules", "Orders"));
        DiscoverComponents(Path.Combine(_basePath, "Modules", "Services"));

        foreach (var packageFolder in Directory.EnumerateDirectories(Path.Combine(_basePath, "Libs")))
        {
            var folderName = Path.GetFileName(packageFolder);
            // For example, "Foo_1.2" registers under "Foo". A name with no underscore, or one
            // starting with one, is kept whole. When several versions share a prefix, the last
            // folder enumerated wins.
            var packageName = folderName.IndexOf('_') > 0 ? folderName.Substring(0, folderName.IndexOf('_')) : folderName;
            _libraryFolders[packageName] = packageFolder;
        }
    }

    private static void DiscoverComponents(string modulesFolder)
    {
        if (!Directory.Exists(modulesFolder))
        {
            return;
        }

        foreach (var dir in Directory.EnumerateDirectories(modulesFolder))
        {
            var info = new DirectoryInfo(dir);
            // A component counts only if its folder holds a DLL named after that folder, e.g.
            // Modules\Orders\Abc\Abc.dll.
            var path = Path.Combine(dir, info.Name + ".dll");
            if (File.Exists(path))
            {
                _componentPaths[info.Name] = path;
            }
        }
    }
}
