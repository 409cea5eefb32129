/*
 * Wraps a vector icon taken from application or control resources and recolors its shapes. Get
 * looks up the key, and OwnerCache remembers which resource dictionary held it so later lookups
 * can read that dictionary directly. Assigning Visual wraps a Canvas in a Viewbox. Each change to
 * Visual or Color then paints every Shape on the canvas with Color, or a fallback brush, unless
 * the canvas carries KeepColor. ForceRepaint swaps in another brush, and ResetColor restores the
 * saved ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Misc = NeatView.Misc;
using UserControl = System.Windows.Controls.UserControl;

namespace NeatView.Controls;

public class FlatIcon : ContentControl
{
	public static readonly DependencyProperty ColorProperty = DependencyProperty.Register("Color", typeof(Brush), typeof(FlatIcon), new PropertyMetadata(null));
	public static readonly DependencyProperty VisualProperty = DependencyProperty.Register("Visual", typeof(object), typeof(FlatIcon), new PropertyMetadata(null));
	public static readonly DependencyProperty KeepColorProperty = DependencyProperty.RegisterAttached("KeepColor", typeof(bool), typeof(FlatIcon), new PropertyMetadata(false));
	private static readonly Brush DefaultColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9E9E9E"));
	/// <summary>
	/// Maps an icon key, compared ordinally, to the dictionary that defined it; entries are
	/// rechecked before use because a dictionary may lose the key.
	/// </summary>
	private static readonly Dictionary<string, ResourceDictionary> OwnerCache = new(StringComparer.Ordinal);

	public object Visual
	{
		get => GetValue(VisualProperty);
		set => SetValue(VisualProperty, value);
	}

	public Brush Color
	{
		get => (Brush)GetValue(ColorProperty);
		set => SetValue(ColorProperty, value);
	}
	public bool KeepColor { get; private set; }

	public static FlatIcon Get(string iconKey)
	{
		using var _ = Misc.PerfProbe.Measure("FlatIcon.Get");

		var resource = FindIconResource(iconKey);
		if (resource == null)
			return null;

		return new FlatIcon { Visual = resource };
	}

	public static object FindIconResource(string iconKey)
	{
		var application = Application.Current;
		if (application == null || iconKey == null)
			return null;

		if (OwnerCache.TryGetValue(iconKey, out var owner))
		{
			if (owner.Contains(iconKey))
				return owner[iconKey];

			// The cached dictionary no longer has the key, so the stale entry is dropped and a
			// full lookup follows.
			OwnerCache.Remove(iconKey);
		}

		using var __ = Misc.PerfProbe.Measure("FlatIcon.Get.FindResource");
		// TryFindResource returns null for unknown keys rather than throwing, so a missing icon
		// makes Get return null.
		var resource = application.TryFindResource(iconKey);
		if (resource != null)
		{
			var foundOwner = FindOwner(application.Resources, iconKey);
			// Skin dictionaries are never cached, so keys they own are looked up afresh each time.
			if (foundOwner != null && foundOwner is not Misc.SkinResourceDictionary)
			{
				OwnerCache[iconKey] = foundOwner;
			}
		}

		return resource;
	}

	/// <summary>
	/// Searches the merged dictionaries from last to first, matching WPF's rule that a later merged
	/// dictionary wins; a key held directly by a dictionary wins over its merged dictionaries.
	/// </summary>
	private static ResourceDictionary FindOwner(ResourceDictionary dictionary, object key)
	{
		if (dictionary == null || !dictionary.Contains(key))
			return null;

		// Keys lists only the entries defined directly in this dictionary.
		if (dictionary.Keys.Cast<object>().Contains(key))
			return dictionary;

		var mergedDictionaries = dictionary.MergedDictionaries;
		for (var index = mergedDictionaries.Count - 1; index >= 0; index--)
		{
			var nested = FindOwner(mergedDictionaries[index], key);
			if (nested != null)
				return nested;
		}

		// Falls back to this dictionary when it contains the key but no merged dictionary claims
		// it.
		return dictionary;
	}

	/// <summary>
	/// Searches from the given control up to the application resources, without using the cache.
	/// </summary>
	public static FlatIcon Get(string iconKey, UserControl userControl)
	{
		var resource = userControl.TryFindResource(iconKey);
		if (resource == null)
			return null;

		return new FlatIcon { Visual = resource };
	}

	/// <summary>
	/// Returns the same instance so the call can be chained after Get.
	/// </summary>
	public FlatIcon Resize(double width, double height)
	{
		this.Height = height;
		this.Width = width;
		return this;
	}

	public static bool GetKeepColor(DependencyObject element)
	{
		return (bool)element.GetValue(KeepColorProperty);
	}

	public static void SetKeepColor(DependencyObject element, bool value)
	{
		element.SetValue(KeepColorProperty, value);
	}

	protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
	{
		base.OnPropertyChanged(e);

		if (e.Property == VisualProperty)
		{
			if (e.NewValue is Canvas canvas)
			{
				// KeepColor mirrors the attached flag on the new canvas and is updated only when
				// Visual is a Canvas.
				KeepColor = (canvas.GetValue(KeepColorProperty) as bool?) == true;

				var asBox = this.Content as Viewbox;
				if (asBox == null || asBox.Child != canvas)
				{
					// A canvas can have only one parent, so it is detached from an earlier icon's
					// Viewbox before being wrapped here; with any other parent, Content stays
					// unchanged.
					if (canvas.Parent is Viewbox previousBox)
					{
						previousBox.Child = null;
					}

					if (canvas.Parent == null)
					{
						this.Content = new Viewbox { Child = canvas};
					}
				}
			}
		}

		if (e.Property == VisualProperty ||
		    e.Property == ColorProperty)
		{
			RepaintIfNeeded();
		}
	}

	public void ForceRepaint(Brush brush)
	{
		var canvas = ((Viewbox)this.Content)?.Child as Canvas;
		if (canvas != null)
		{
			foreach (var shape in canvas.Children.OfType<Shape>())
			{
				// The old fill and stroke are kept in Tag so that ResetColor can restore them;
				// calling this twice stores the forced brush instead.
				shape.Tag = (shape.Fill, shape.Stroke);
				Paint(shape, brush);
			}
		}
	}

	public void ResetColor()
	{
		var canvas = ((Viewbox)this.Content)?.Child as Canvas;
		if (canvas != null)
		{
			foreach (var shape in canvas.Children.OfType<Shape>())
			{
				// Only shapes that ForceRepaint saved hold a tuple in Tag; the rest keep their
				// current brushes.
				if (shape.Tag is ValueTuple<Brush, Brush> saved)
				{
					shape.Fill = saved.Item1;
					shape.Stroke = saved.Item2;
				}
			}
		}
	}

	private void RepaintIfNeeded()
	{
		if (Content == null)
			return;

		var canvas = ((Viewbox)Content).Child as Canvas;
		if (canvas != null)
		{
			if (GetKeepColor(canvas))
			{
				return;
			}

			foreach (var shape in canvas.Children.OfType<Shape>())
			{
				Paint(shape, Color ?? DefaultColor);
			}
		}
	}

	/// <summary>
	/// Outline shapes with a visible stroke and no fill get the brush as Stroke; all others get it
	/// as Fill. E.g. a shape with stroke thickness 1 and a null Fill gets a new Stroke, while the
	/// same shape with a red Fill gets a new Fill and keeps its stroke. Transparency is matched by
	/// reference against the shared Brushes.Transparent.
	/// </summary>
	private void Paint(Shape shape, Brush brush)
	{
		if (shape.Stroke != null &&
		    shape.Stroke != System.Windows.Media.Brushes.Transparent &&
		    shape.StrokeThickness > 0)
		{
			if ((shape.Fill == null || shape.Fill == System.Windows.Media.Brushes.Transparent))
			{
				shape.Stroke = brush;
				return;
			}
		}

		shape.Fill = brush;
	}
}
