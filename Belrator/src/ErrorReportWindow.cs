/*
 * Builds an error dialog in code from a single vertical stack: a heading, an apology, an editable
 * monospaced box prefilled with the error text, an email field, a log checkbox, a hidden status
 * line, and Send and Close buttons. Send passes the box's current text, the checkbox state and the
 * email to IssueReporter.SendMessage asynchronously. On success it locks the inputs and moves
 * focus to Close. On any exception it shows a red message and re-enables Send so the user can try
 * again. SetStatus is the only code that shows and colors the status line.
 */
using System;
using System.Windows;
using System.Windows.Controls;

/// <summary>
/// Modal crash dialog. It shows the technical error details with an optional
/// e-mail field and offers to send them as a report.
/// </summary>
internal sealed class ErrorReportWindow : Window
{
    private static readonly System.Windows.Media.Color SuccessForeground = System.Windows.Media.Color.FromRgb(46, 125, 50);
    private static readonly System.Windows.Media.Color ErrorForeground = System.Windows.Media.Color.FromRgb(198, 40, 40);
    private static readonly System.Windows.Media.Color TitleForeground = System.Windows.Media.Color.FromRgb(32, 32, 32);
    private static readonly System.Windows.Media.Color BodyForeground = System.Windows.Media.Color.FromRgb(85, 85, 85);

    private readonly TextBox _errorBox;
    private readonly TextBox _emailBox;
    private readonly CheckBox _includeLog;
    private readonly TextBlock _statusText;
    private readonly Button _sendButton;
    private readonly Button _closeButton;

    public ErrorReportWindow(string errorText)
    {
        Title = "Belrator";
        Width = 600;
        MinWidth = 480;
        MaxHeight = 720;
        // The width starts at 600, and the height fits the content up to MaxHeight 720.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.CanResize;
        Background = System.Windows.Media.Brushes.White;
        // SkipToThemeNow makes this window skip inherited values and application resources and
        // fall back to theme defaults, so application styles do not reach these controls.
        InheritanceBehavior = System.Windows.InheritanceBehavior.SkipToThemeNow;

        var layout = new StackPanel { Margin = new Thickness(20) };

        layout.Children.Add(new TextBlock
        {
            Text = "Belrator ran into a problem",
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = new System.Windows.Media.SolidColorBrush(TitleForeground),
            Margin = new Thickness(0, 0, 0, 8)
        });

        layout.Children.Add(new TextBlock
        {
            Text = "Sorry about that — an unexpected error occurred and Belrator needs to close. You can send us a report so we can fix it. Feel free to add a note above the technical details below.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new System.Windows.Media.SolidColorBrush(BodyForeground),
            Margin = new Thickness(0, 0, 0, 12)
        });

        // The box stays editable until a send succeeds, so a note typed here becomes part of the
        // report. AcceptsReturn makes Enter insert a line instead of pressing the default Send
        // button.
        _errorBox = new TextBox
        {
            Text = errorText,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 12,
            Height = 200,
            Margin = new Thickness(0, 0, 0, 12)
        };
        layout.Children.Add(_errorBox);

        var emailRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 10)
        };
        emailRow.Children.Add(new TextBlock
        {
            Text = "Email (optional):",
            Foreground = new System.Windows.Media.SolidColorBrush(BodyForeground),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        });
        _emailBox = new TextBox
        {
            Width = 280,
            Height = 24,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        emailRow.Children.Add(_emailBox);
        layout.Children.Add(emailRow);

        // Checked by default, so the log is included unless the user clears the box.
        _includeLog = new CheckBox
        {
            Content = "Include diagnostic log",
            IsChecked = true,
            Foreground = new System.Windows.Media.SolidColorBrush(BodyForeground),
            Margin = new Thickness(0, 0, 0, 12)
        };
        layout.Children.Add(_includeLog);

        // Collapsed, so it takes no space until SetStatus makes it visible.
        _statusText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
            Visibility = Visibility.Collapsed
        };
        layout.Children.Add(_statusText);

        var buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };

        // IsDefault makes Enter press Send whenever the focused control does not take Enter
        // itself.
        _sendButton = new Button
        {
            Content = "Send report",
            MinWidth = 100,
            Height = 28,
            Margin = new Thickness(0, 0, 8, 0),
            IsDefault = true
        };
        _sendButton.Click += SendButton_Click;

        // IsCancel makes Escape press Close.
        _closeButton = new Button
        {
            Content = "Close",
            MinWidth = 80,
            Height = 28,
            IsCancel = true
        };
        _closeButton.Click += CloseButton_Click;

        buttons.Children.Add(_sendButton);
        buttons.Children.Add(_closeButton);
        layout.Children.Add(buttons);

        Content = layout;
    }

    /// <summary>
    /// The handler is async void because it is an event handler, so the catch below is where send
    /// failures are handled.
    /// </summary>
    private async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        // Disabled before the await so a second click cannot start another send while one is in
        // progress.
        _sendButton.IsEnabled = false;
        SetStatus("Sending report…", BodyForeground);

        try
        {
            // IsChecked is a nullable bool, and comparing it to true treats an indeterminate state
            // as unchecked.
            var includeLog = _includeLog.IsChecked == true;
            // The text and email are read at click time, so later edits are included, and an empty
            // email is passed through as it is.
            await new IssueReporter().SendMessage(_errorBox.Text, includeLog, _emailBox.Text);

            SetStatus("Thank you — your report was sent.", SuccessForeground);
            // After a successful send, Send stays disabled and the inputs lock, so the same report
            // cannot go out twice.
            _errorBox.IsReadOnly = true;
            _emailBox.IsEnabled = false;
            _includeLog.IsEnabled = false;
            _closeButton.Focus();
        }
        catch (Exception)
        {
            // Every exception type ends up here, and the user sees only this message, not the
            // exception details.
            SetStatus("Couldn't send the report. Please check your connection and try again.", ErrorForeground);
            _sendButton.IsEnabled = true;
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void SetStatus(string message, System.Windows.Media.Color color)
    {
        _statusText.Text = message;
        _statusText.Foreground = new System.Windows.Media.SolidColorBrush(color);
        _statusText.Visibility = Visibility.Visible;
    }
}
