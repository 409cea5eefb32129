using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Ixvanix.Models.Settings;
using Ixvanix.Common.Helpers;
using NeatView.Controls;
using NeatView.Controls.TabsControl;
using NeatView.Misc;
using NeatView.ViewModels;

namespace Ixvanix.App.ViewModels;

/// <summary>
/// The main window's start-up half: the initialization dialog, messages from a second instance,
/// dropped files and new tabs.
/// </summary>
public partial class MainWindowViewModel
{
    /// <summary>
    /// The initialization dialog has done its work: its overlay layer is removed, uncovering the
    /// window.
    /// </summary>
    private void OnInitializationDialogClosed(SubDialogOverlay dialogs)
    {
        dialogs.Dispose();
    }

    /// <summary>
    /// A second instance was started without a file: this one comes to the front instead.
    /// </summary>
    private static void ShowFromMessage(TabbedWindowViewModel tabbedViewModel)
    {
        tabbedViewModel?.ShowWindow();
    }

    /// <summary>
    /// A second instance was started with a file: this one imports it (ImportBelratorFileAsync
    /// brings the window forward, and parks the file while the vault is locked).
    /// </summary>
    private void OpenFileFromMessage(TabbedWindowViewModel tabbedViewModel, CustomMessageArgs args)
    {
        _ = ImportBelratorFileAsync(PathHelper.NormalizePath(args.Parameter));
    }

    private void OpenDroppedFile(string filePath)
    {
        _ = ImportBelratorFileAsync(filePath);
    }

    private static bool IsBelratorFile(string filePath)
    {
        return filePath != null && string.Equals(Path.GetExtension(filePath), ".belrator", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This edition has no pro features: there is no licence or setting that would switch any on,
    /// so nothing is changed here.
    /// </summary>
    private void ApplyProMode()
    {
    }

    /// <summary>
    /// After an update, shows once what is new (unless the user turned it off); the running
    /// version is stored either way, also on a first start.
    /// </summary>
    private async Task ShowUpdateDetailsAsync()
    {
        var settings = SettingsService.GetSettings<SettingsCommon>();
        var version = AppInfoService.Version;
        if (settings.LastUsedVersion != null && settings.LastUsedVersion != version && settings.ShowUpdateDetails)
        {
            var model = new UpdateDetailsViewModel(AppServer.Url("https://app.example/release-notes")).BuildUp(false);
            await GetDialogsOverlay().ShowDialog(DialogsUtil.AsTitleDialog(model, false), false, null, true, false, new Thickness());
        }

        settings.LastUsedVersion = version;
    }

    /// <summary>
    /// The tab strip's "+" opens another notes page.
    /// </summary>
    private void OnNewTabClicked(object sender, EventArgs e)
    {
        TabsControlManager.Instance.Open(new NotesPageViewModel().BuildUp(false), null, true);
    }
}
