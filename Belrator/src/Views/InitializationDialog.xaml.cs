/*
 * Shows the initialization dialog: it binds the view-model, loads the markup, paints the
 * background with a generated grain tile cached in a static field, then passes itself to the
 * view-model.
 */
namespace Views {

	using System;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media;
	using System.Windows.Media.Imaging;
	using Ixvanix.App.ViewModels;

	/// <summary>
	/// Interaction logic for InitializationDialog.xaml
	/// </summary>
	public sealed partial class InitializationDialogView : UserControl {

		/// <summary>The cached seamless tile.</summary>
		private static ImageBrush? initializationDialogBackgroundBrush;

		/// <summary>Initializes the initialization dialog.</summary>
		/// <param name="vm">The view-model.</param>
		public InitializationDialogView(InitializationDialogViewModel vm) {
			this.DataContext = vm;
			this.InitializeComponent();
			// The brush is created on first construction only; later dialogs reuse it.
			this.BackgroundRect.Fill = initializationDialogBackgroundBrush
				??= CreateInitializationDialogBackgroundBrush();
			vm.RaiseInitDialogCallback(this);
		}

		/// <summary>Creates the cached grain-field brush for the initialization dialog.</summary>
		/// <returns>The cached grain brush.</returns>
		private static ImageBrush CreateInitializationDialogBackgroundBrush() {
			const int size = 128;
			var pixels = new byte[size * size * 4];
			// A fixed seed makes the grain identical on every run.
			var random = new Random(7);
			for (var i = 0; i < pixels.Length; i += 4) {
				var alpha = (byte)random.Next(12);
				// Colour channels are either 0 or equal to alpha, since premultiplied Pbgra32
				// needs colour not above alpha.
				var value = random.Next(2) == 0 ? (byte)0 : alpha;
				pixels[i] = value;
				pixels[i + 1] = value;
				pixels[i + 2] = value;
				pixels[i + 3] = alpha;
			}

			// Stride is one row of four-byte pixels: 128 * 4 = 512.
			var image = BitmapSource.Create(
				size,
				size,
				96d,
				96d,
				PixelFormats.Pbgra32,
				null,
				pixels,
				size * 4);
			image.Freeze();

			var brush = new ImageBrush(image) {
				TileMode = TileMode.Tile,
				Stretch = Stretch.None,
				ViewportUnits = BrushMappingMode.Absolute,
				Viewport = new Rect(0, 0, 128, 128)
			};
			// Freezing makes the shared static brush read-only.
			brush.Freeze();
			return brush;
		}

	}
}
