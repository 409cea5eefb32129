/*
 * Makes a TextBlock open its Link text with the shell's default handler when pressed with any
 * mouse button, but only for well-formed absolute URIs.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NeatView.Extent;

public static class LinkTextBlockExtension
{
    public static readonly DependencyProperty LinkProperty =
        DependencyProperty.RegisterAttached("Link", typeof(string), typeof(LinkTextBlockExtension),
            new PropertyMetadata(null, PropertyChangedCallback));

    private static void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock textBlock)
        {
            // Any other element type throws as soon as Link is set on it.
            throw new Exception("Property can be only applied on textblock");
        }

        // Re-adding after removal keeps one handler even when Link changes many times.
        textBlock.MouseDown -= TextBlockOnMouseDown;
        textBlock.MouseDown += TextBlockOnMouseDown;
    }

    private static void TextBlockOnMouseDown(object sender, MouseButtonEventArgs e)
    {
        var link = GetLink(sender as TextBlock);
        // Relative or malformed text, and null, fail this check and are ignored.
        if (Uri.IsWellFormedUriString(link, UriKind.Absolute))
            Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
    }

    public static void SetLink(DependencyObject element, string value)
    {
        element.SetValue(LinkProperty, value);
    }

    public static string GetLink(DependencyObject element)
    {
        return (string)element.GetValue(LinkProperty);
    }
}
