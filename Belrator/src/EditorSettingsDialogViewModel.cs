/*
 * Exposes the editor display settings to a dialog view. Each bindable property reads and writes
 * the same lazily fetched SettingsNotes object and raises a change notification, so edits go
 * straight into that object. The dialog's icon and title come from lookups.
 */
using Ixvanix.Common;
using Ixvanix.Common.Localization;
using Ixvanix.Models.Settings;
using NeatView.ViewModels;
using NeatView.Controls;
using Views;

internal sealed class EditorSettingsDialogViewModel : DialogViewModel<EditorSettingsView>
{
	private SettingsNotes _settings;
    private ISettingService _settingService;

    public EditorSettingsDialogViewModel() : base() { }

	public ISettingService SettingService
	{
		get => _settingService;
		set => _settingService = value;
	}

	/// <summary>
	/// Fetched on first read and then cached, so SettingService must be assigned before any
	/// property is read. Assigning a different SettingService later does not reload the settings.
	/// </summary>
	public SettingsNotes Settings => _settings ??= SettingService.GetSettings<SettingsNotes>();

	public string FontSize
	{
		get => Settings.FontSize;
		set { Settings.FontSize = value; RaisePropertyChanged(() => FontSize); }
	}

	public string FontFamily
	{
		get => Settings.FontFamily;
		set { Settings.FontFamily = value; RaisePropertyChanged(() => FontFamily); }
	}

	public string LineHeight
	{
		get => Settings.LineHeight;
		set { Settings.LineHeight = value; RaisePropertyChanged(() => LineHeight); }
	}

	public string EditorPadding
	{
		get => Settings.EditorPadding;
		set { Settings.EditorPadding = value; RaisePropertyChanged(() => EditorPadding); }
	}

	public string MaxContentWidth
	{
		get => Settings.MaxContentWidth;
		set { Settings.MaxContentWidth = value; RaisePropertyChanged(() => MaxContentWidth); }
	}

	public bool ToolbarVisible
	{
		get => Settings.ToolbarVisible;
		set { Settings.ToolbarVisible = value; RaisePropertyChanged(() => ToolbarVisible); }
	}

	public string Placeholder
	{
		// When no placeholder is stored, the localized default is shown but not written back.
		// Assigning null makes the display fall back to that default again.
		get => Settings.Placeholder ?? Loc.Get("Settings.Editor.Placeholder.Default");
		set { Settings.Placeholder = value; RaisePropertyChanged(() => Placeholder); }
	}

	public bool Spellcheck
	{
		get => Settings.Spellcheck;
		set { Settings.Spellcheck = value; RaisePropertyChanged(() => Spellcheck); }
	}

    public override object Icon => FlatIcon.Get("EditIcon");

    public override string Title => Loc.Get("Settings.Editor.Title");
}
