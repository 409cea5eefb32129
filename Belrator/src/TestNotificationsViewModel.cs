using NeatView.ViewModels;

/// <summary>
/// View model of the internal testing tool dialog, whose view shows nothing of its own.
/// </summary>
internal sealed class TestNotificationsViewModel : DialogViewModel<Views.InternalTestingToolDialog>
{
}
