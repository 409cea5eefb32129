/*
 * Code-behind for a block placeholder. It exposes a CornerRadius dependency property, defaulting
 * to 4 on every corner, for the XAML to bind.
 */
using System.Windows;
using System.Windows.Controls;

namespace NeatView.Controls;

public partial class SkeletonBlock
{
    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(
        nameof(CornerRadius),
        typeof(CornerRadius),
        typeof(SkeletonBlock),
        new PropertyMetadata(new CornerRadius(4)));

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public SkeletonBlock()
    {
        InitializeComponent();
    }
}
