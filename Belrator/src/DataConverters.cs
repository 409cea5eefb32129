/*
 * Binding converters that space out run-together capitalised words and show a dash for missing
 * values, plus a notification that carries a single text message.
 */
using System;
using System.Text.RegularExpressions;
using NeatView.Converters;
using Autofac;
using Microsoft.Extensions.Configuration;

public sealed class MultiWordSplitConverter : ValueConverterMarkupExtension<MultiWordSplitConverter>
{
    public MultiWordSplitConverter() { }
    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value == null || value.ToString() == null) return null;
        // \B leaves a leading capital alone and inserts a space only before a capital that follows
        // a word character, so "NetworkError" becomes "Network Error" and "Error" stays unchanged.
        return Regex.Replace(value.ToString(), "(\\B[A-Z])", " $1");
    }
}

public sealed class NotificationMessage : MediatR.INotification
{
    private readonly string message;
    public NotificationMessage(string message) { this.message = message; }
    public string GetMessage() { return message; }
}

public sealed class DashForNullConverter : ValueConverterMarkupExtension<DashForNullConverter>
{
    public DashForNullConverter() { }
    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Only null is replaced; an empty string passes through as it is.
        return value ?? "--";
    }
}
