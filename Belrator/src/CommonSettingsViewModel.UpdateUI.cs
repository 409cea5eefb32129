using System.Windows;

internal partial class CommonSettingsViewModel
{
    /// <summary>
    /// Shows the progress of a running update; the line is hidden again once the update is applied.
    /// </summary>
    private void UpdateUI(ValueNotification message)
    {
        var block = Dialog?.MessageBlock;
        if (block == null)
            return;

        block.Text = "Updating… " + message.GetValue() + "%";
        block.Visibility = Visibility.Visible;
    }
}
