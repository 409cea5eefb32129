/*
 * Turns a bound DialogViewModel into a SubDialogOverlay that shows it as a static dialog with
 * animation turned off. Any other value, including null, gives null.
 */
using NeatView.Converters;
using NeatView.Controls;
using NeatView.ViewModels;
using System;
using System.Globalization;

internal sealed class DialogToOverlayConverter : ValueConverterMarkupExtension<DialogToOverlayConverter>
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not DialogViewModel viewModel)
            return null;
        var dialog = new SubDialogOverlay { IsAnimationEnabled = false };
        dialog
            .ShowStaticDialog(viewModel);
        return dialog;
    }
}
