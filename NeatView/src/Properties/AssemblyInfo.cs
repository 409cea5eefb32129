using System.Windows;

// Default styles of NeatView's own controls live in Themes/Generic.xaml.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

// Dictionaries ResourceLoader.LoadAssemblyResources merges into the application: styles and icons, then the skins.
[assembly: NeatView.Misc.ResourcePath("Themes/Styles.xaml")]
[assembly: NeatView.Misc.ResourcePath("Themes/Icons.xaml")]
[assembly: NeatView.Misc.SkinResourcePath(NeatView.Misc.AppSkin.LightBase, "Themes/Skins/Light.xaml")]
[assembly: NeatView.Misc.SkinResourcePath(NeatView.Misc.AppSkin.DarkBase, "Themes/Skins/Dark.xaml")]
