/// <summary>
/// Where images fetched for notes are cached on disk (the ImageTempDir of the configuration),
/// set at start-up by ImageCacheWarmupHandler.
/// </summary>
internal static class CachedImage
{
    public static string ImageCacheFolder { get; set; }
}
