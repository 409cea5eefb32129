using System.CodeDom.Compiler;
using System.Globalization;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Diagnostics;

[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
[DebuggerNonUserCode]
internal sealed class StringResources {
    private static ResourceManager resourceManager;
    private static CultureInfo? culture;

    internal StringResources() { }

    internal static ResourceManager GetResourceManager() => resourceManager ??= new ResourceManager("ZalroLin.Properties.Resources", typeof(StringResources).Assembly);

    internal static CultureInfo? GetCulture() => culture;

    internal static void SetCulture(CultureInfo? value) => culture = value;
}
