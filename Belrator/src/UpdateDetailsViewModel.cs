/*
 * Shows update details in an embedded Chromium view and records whether they should appear again.
 * On load it waits for the browser container, loads the source address with an embedded flag and
 * injects a light-theme style. On closing it disposes the container and saves the user's choice.
 */
using Ixvanix.Common;
using Ixvanix.Common.Localization;
using Ixvanix.Models.Settings;
using CefSharp;
using NeatView.Controls;
using NeatView.Misc;
using NeatView.ViewModels;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Views;

public sealed class UpdateDetailsViewModel : DialogViewModel<UpdateDetailsDialog>
{
    private readonly string src;
    private ISettingService? settingsService;
    private bool doNotShowAgain;

    public UpdateDetailsViewModel(string src)
    {
        this.src = src;
    }

    public override string Title => Loc.Get("Dialogs.UpdateDetails.Title");
    public override object Icon => FlatIcon.Get("UpdateIcon");

    protected override ICommand EscCommand => CloseCommand;

    /// <summary>
    /// Hands the raw source string to the shell, which opens it with its default handler.
    /// </summary>
    public ICommand OpenExternally => new DelegateCommand(() => System.Diagnostics.Process.Start(src));

    public ISettingService SettingsService
    {
        get => settingsService!;
        set => settingsService = value;
    }

    protected override async Task OnLoaded()
    {
        // Nothing is loaded when the container reports that initialization failed.
        if (await Dialog.Container.WaitForInitializationAsync())
        {
            var web = Dialog.Container.GetChromiumBrowser();
            web.LoadUrl($"{src}?embedded=true");

            // Forces a light color scheme and grey scrollbars on the loaded page through an
            // injected style element.
            web.ExecuteScriptAsync(@"
                var style = document.createElement('style');
                style.innerHTML = '* { color-scheme: light !important; } ::-webkit-scrollbar { background: #f5f5f5; } ::-webkit-scrollbar-thumb { background: #c0c0c0; } ::-webkit-scrollbar-thumb:hover { background: #a0a0a0; }';
                document.head.appendChild(style);
            ");
        }
    }

    public bool DoNotShowAgain
    {
        get => doNotShowAgain;
        set => doNotShowAgain = value;
    }

    protected override Task OnClosing(CancelEventArgs e)
    {
        Dialog.Container.Dispose();

        // Stored inverted: ticking do-not-show-again saves false for showing update details,
        // leaving it unticked saves true.
        SettingsService.GetSettings<SettingsCommon>().ShowUpdateDetails = !DoNotShowAgain;

        return base.OnClosing(e);
    }

    protected override bool IsFocused()
    {
        return Dialog.IsKeyboardFocusWithin;
    }
}
