/*
 * Describes one tile: title, subtitle, a URL kept privately and handed out by GetDescription, a
 * logo read from the application's resources, and three brushes made from a single accent color at
 * different opacities. Everything is set once in the constructor, and the image and brushes are
 * frozen.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

public sealed class AppTile
{
    private readonly string _description;

    public string Title { get; }

    public string Subtitle { get; }

    public string GetDescription() => _description;

    public System.Windows.Media.ImageSource Logo { get; }

    public System.Windows.Media.Brush TileBackground { get; }

    public System.Windows.Media.Brush BorderBrush { get; }

    public System.Windows.Media.Brush HoverBrush { get; }

    public AppTile(string title, string subtitle, string url, string logoResourcePath, Color accent)
    {
        Title = title;
        Subtitle = subtitle;
        // The url argument is what GetDescription returns.
        _description = url;
        Logo = LoadAsset(logoResourcePath);
        // Only alpha changes; the accent's RGB is kept. For example, accent (0,120,215) becomes
        // (32,0,120,215), about 12.5% opaque. The border uses 96 and the hover brush uses 64.
        TileBackground = Frozen(new SolidColorBrush(Translucent(accent, 32)));
        BorderBrush = Frozen(new SolidColorBrush(Translucent(accent, 96)));
        HoverBrush = Frozen(new SolidColorBrush(Translucent(accent, 64)));
    }

    private static readonly string AssemblyName = Assembly.GetExecutingAssembly().GetName().Name;
    private static System.Windows.Media.ImageSource LoadAsset(string resourceFileName)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // The pack URI points at the executing assembly, so resourceFileName is a path relative to
        // that project's root.
        image.UriSource = new System.Uri($"pack://application:,,,/{AssemblyName};component/{resourceFileName}", System.UriKind.Absolute);
        // OnLoad decodes the image during EndInit, so Freeze on the next lines has a fully loaded
        // bitmap.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private static Color Translucent(Color source, byte alpha)
    {
        return Color.FromArgb(alpha, source.R, source.G, source.B);
    }

    private static T Frozen<T>(T freezable) where T : Freezable
    {
        // Freeze throws when CanFreeze is false, so those objects are returned unfrozen instead.
        if (freezable.CanFreeze)
            freezable.Freeze();
        return freezable;
    }
}
