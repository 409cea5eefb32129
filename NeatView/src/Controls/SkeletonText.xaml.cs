/*
 * Creates a random relative width for each placeholder line and exposes the widths as LineWidths
 * for the XAML to draw. The widths are rebuilt in the constructor and whenever Lines changes. Each
 * rebuild produces a new list, so bindings see a new value. LineHeight and CornerRadius are plain
 * styling properties with defaults of 14 and 3.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace NeatView.Controls;

public partial class SkeletonText
{
    // Number of lines to render
    public static readonly DependencyProperty LinesProperty = DependencyProperty.Register(
        nameof(Lines), typeof(int), typeof(SkeletonText), new PropertyMetadata(3, OnLinesChanged));

    public int Lines
    {
        get => (int)GetValue(LinesProperty);
        set => SetValue(LinesProperty, value);
    }

    public static readonly DependencyProperty LineHeightProperty = DependencyProperty.Register(
        nameof(LineHeight), typeof(double), typeof(SkeletonText), new PropertyMetadata(14.0));

    public double LineHeight
    {
        get => (double)GetValue(LineHeightProperty);
        set => SetValue(LineHeightProperty, value);
    }

    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(
        nameof(CornerRadius), typeof(CornerRadius), typeof(SkeletonText),
        new PropertyMetadata(new CornerRadius(3)));

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public static readonly DependencyProperty LineWidthsProperty = DependencyProperty.Register(
        nameof(LineWidths), typeof(IEnumerable<double>), typeof(SkeletonText),
        new PropertyMetadata(null));

    /// <summary>
    /// The setter is private: only RebuildWidths assigns this list.
    /// </summary>
    public IEnumerable<double>? LineWidths
    {
        get => (IEnumerable<double>?)GetValue(LineWidthsProperty);
        private set => SetValue(LineWidthsProperty, value);
    }

    /// <summary>
    /// A single shared generator for all instances, so separate controls get different widths.
    /// </summary>
    private static readonly Random Rng = new();

    public SkeletonText()
    {
        InitializeComponent();
        RebuildWidths(Lines);
    }

    private static void OnLinesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((SkeletonText)d).RebuildWidths((int)e.NewValue);
    }

    private void RebuildWidths(int count)
    {
        // The count is used as the list capacity. Zero yields an empty list; a negative count
        // makes the List constructor throw ArgumentOutOfRangeException.
        List<double> widths = new(count);

        for (int i = 0; i < count; i++)
        {
            // Widths are fractions. The last line gets 0.40–0.65 and the others 0.75–1.0. With
            // Lines = 3, two lines are nearly full and the third is shorter. A single line takes
            // the full-ish range because count > 1 fails.
            double width = i == count - 1 && count > 1
                ? 0.4 + Rng.NextDouble() * 0.25 // Last line shorter
                : 0.75 + Rng.NextDouble() * 0.25; // Full-ish lines

            widths.Add(width);
        }

        LineWidths = widths;
    }
}
