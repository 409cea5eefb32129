using Ixvanix.Common.Implementation;
using Ixvanix.Common.Localization;
using NeatView.ViewModels;
using Views;

/// <summary>
/// The About dialog: the app's name, version and data folder.
/// </summary>
internal sealed class AboutDialogViewModel : DialogViewModel<AboutDialog>
{
    public override string Title => Loc.Get("MainWindow.Menu.About");

    public string AppName => "Belrator";

    // Read from the provider, since the main menu shows the dialog without building it up.
    public string Version => AppInfoProvider.Instance?.Version;

    public string DataDir => AppInfoProvider.Instance?.DataDir;
}
