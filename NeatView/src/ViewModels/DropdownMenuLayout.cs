namespace NeatView.ViewModels
{
    /// <summary>
    /// How DropdownMainMenu lays out its items; Launcher shows them as a launcher grid.
    /// </summary>
    public enum DropdownMenuLayout
    {
        Default,
        Launcher
    }
}
