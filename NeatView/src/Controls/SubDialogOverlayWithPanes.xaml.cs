/*
 * Shows dialogs in resizable side panes. Each Show method applies width limits to its grid column,
 * reveals the splitter and awaits the overlay's dialog. It then returns the column to auto width
 * with no limits.
 */
using NeatView.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace NeatView.Controls
{
    public partial class SubDialogOverlayWithPanes : UserControl
    {
        public SubDialogOverlayWithPanes()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Limits and the initial width are applied only when given; omitted ones keep the column's
        /// current values. Because the method is async void, the caller resumes once the dialog is
        /// shown and cannot observe when it closes.
        /// </summary>
        public async void ShowOnRightPane(DialogViewModel information, double? minWidth = null, double? maxWidth = null, double? initialWidth = null)
        {
            if (minWidth != null)
                RightOverlayColumn.MinWidth = minWidth.Value;

            if (maxWidth != null)
                RightOverlayColumn.MaxWidth = maxWidth.Value;

            RightSplitter.Visibility = Visibility.Visible;

            if (initialWidth != null)
            {
                RightOverlayColumn.Width = new GridLength(initialWidth.Value, GridUnitType.Pixel);
            }

            await RightOverlay.ShowDialog(information, true, contentMargin: new Thickness(0));

            // This runs after the dialog's task completes. Restoring Auto width, a zero minimum
            // and an unbounded maximum lets the closed pane size to its content again, so limits
            // from this call do not carry into the next one.
            RightSplitter.Visibility = Visibility.Collapsed;
            RightOverlayColumn.Width = new GridLength(0, GridUnitType.Auto);
            RightOverlayColumn.MinWidth = 0;
            RightOverlayColumn.MaxWidth = double.PositiveInfinity;
        }

        /// <summary>
        /// Follows the same flow as ShowOnRightPane, for the left column.
        /// </summary>
        public async void ShowOnLeftPane(DialogViewModel information, double? minWidth = null, double? maxWidth = null, double? initialWidth = null)
        {
            LeftSplitter.Visibility = Visibility.Visible;

            if (minWidth != null)
                LeftOverlayColumn.MinWidth = minWidth.Value;

            if (maxWidth != null)
                LeftOverlayColumn.MaxWidth = maxWidth.Value;

            if (initialWidth != null)
            {
                LeftOverlayColumn.Width = new GridLength(initialWidth.Value, GridUnitType.Pixel);
            }

            await LeftOverlay.ShowDialog(information, true, contentMargin: new Thickness(0));

            LeftSplitter.Visibility = Visibility.Collapsed;
            LeftOverlayColumn.Width = new GridLength(0, GridUnitType.Auto);
            LeftOverlayColumn.MinWidth = 0;
            LeftOverlayColumn.MaxWidth = double.PositiveInfinity;
        }
    }
}
