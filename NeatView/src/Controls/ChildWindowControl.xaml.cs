/*
 * Hosts a child window on a parent Canvas that the user can move and resize, snapping its position
 * and size to a 16-unit grid. The mouse handlers attached in the constructor drive each gesture
 * through the shared _isDragging, _isResizing and _clickPosition fields. On button-up the final
 * bounds are copied into the stored ChildWindowLocationInfo and raised through
 * SizeLocationChanged, so Init must supply that info before a drag or resize ends. A grip in the
 * header opens the SubDialogOverlay content full screen in the tab's overlay, and a bitmap
 * snapshot holds its place meanwhile.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using NeatView.Misc;
using NeatView.ViewModels;

namespace NeatView.Controls
{
    /// <summary>
    /// Interaction logic for ChildWindowControl.xaml
    /// </summary>
    public sealed partial class ChildWindowControl
    {
        public ChildWindowControl()
        {
            InitializeComponent();
            MouseLeftButtonDown += Control_MouseLeftButtonDown;
            MouseLeftButtonUp += Control_MouseLeftButtonUp;
            MouseMove += Control_MouseMove;
        }

        /// <summary>
        /// Read by OpenFullScreen and passed to the full-screen dialog's view model; defaults to
        /// false.
        /// </summary>
        public static readonly DependencyProperty StretchWhenOpenFullScreenProperty =
            DependencyProperty.Register(nameof(StretchWhenOpenFullScreen), typeof(bool), typeof(ChildWindowControl),
                new PropertyMetadata(false));

        public bool IsModelInitialized { get; private set; }

        public ChildWindowLocationInfo LocationInfo => _info;

        public event EventHandler<ChildWindowLocationInfo> SizeLocationChanged;

        public bool StretchWhenOpenFullScreen
        {
            get => (bool)GetValue(StretchWhenOpenFullScreenProperty);
            set => SetValue(StretchWhenOpenFullScreenProperty, value);
        }

        public static readonly DependencyProperty HeaderTextProperty =
            DependencyProperty.Register(nameof(HeaderText), typeof(string), typeof(ChildWindowControl),
                new PropertyMetadata(null, OnHeaderTextChanged));

        /// <summary>
        /// Shows the header grid once non-empty text arrives; clearing the text later only blanks
        /// TitleText and leaves the grid visible.
        /// </summary>
        private static void OnHeaderTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.NewValue as string) && (d as ChildWindowControl) is { } sw)
            {
                sw.HeaderGrid.Visibility = Visibility.Visible;
            }

            if ((d as ChildWindowControl) is { } sw2)
            {
                sw2.TitleText.Text = e.NewValue as string;
            }
        }

        public string HeaderText
        {
            get => (string)GetValue(HeaderTextProperty);
            set => SetValue(HeaderTextProperty, value);
        }

        public void ShowDialog(DialogViewModel dialogViewModel)
        {
            SubDialogOverlay.ShowStaticDialog(dialogViewModel);
        }

        /// <summary>
        /// Stores the location info and sets IsModelInitialized. When applyProperties is true, the
        /// stored height, width and canvas offsets are pushed onto the control through
        /// GuiUtils.Invoke. The stored _info is later overwritten field by field when a drag or
        /// resize ends.
        /// </summary>
        public async void Init(ChildWindowLocationInfo info, bool applyProperties)
        {
            IsModelInitialized = true;

            _info = info;

            if (applyProperties)
            {
                GuiUtils.Invoke(() =>
                {
                    Height = _info.Height;
                    Width = _info.Width;
                    Canvas.SetLeft(this, _info.Left);
                    Canvas.SetTop(this, _info.Top);
                });
            }
        }

        /// <summary>
        /// Moves the window by p along the canvas x-axis without grid snapping; a negative p moves
        /// it left.
        /// </summary>
        public void ShiftHorizontally(double p)
        {
            SetValue(Canvas.LeftProperty, Canvas.GetLeft(this) + p);
        }

        /// <summary>
        /// Step in device-independent units for snapping position and size and for spacing the
        /// guide lines.
        /// </summary>
        private readonly int _gridSize = 16;

        private bool _isDragging;
        private Point _clickPosition;
        private bool _isResizing;
        private ChildWindowLocationInfo _info;

        private void Control_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (GuiUtils.IsPartOfControl(e.OriginalSource as DependencyObject, ShowFullScreenGrip))
            {
                OpenFullScreen();
            }
        }

        /// <summary>
        /// Snapshots the live content to a PNG at 96 DPI and swaps the snapshot into
        /// SubDialogOverlay, which detaches the real element. It then shows the real element in the
        /// current tab's overlay dialog. Once the awaited dialog finishes, the live content
        /// replaces the snapshot again.
        /// </summary>
        private async void OpenFullScreen()
        {
            var owner = CurrentTab.GetCurrentTabOverlay(this);

            var contentToShow = SubDialogOverlay.Content as UIElement;

            // The bitmap is sized from the overlay's actual size truncated to whole pixels; at 96
            // DPI one pixel equals one device-independent unit.
            var rtb = new RenderTargetBitmap((int)SubDialogOverlay.ActualWidth, (int)SubDialogOverlay.ActualHeight, 96, 96,
                PixelFormats.Pbgra32);
            rtb.Render(contentToShow);

            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(rtb));
            Image uiElementImage = new Image();
            using(MemoryStream stream = new MemoryStream())
            {
                png.Save(stream);
                // OnLoad decodes the whole image immediately, which lets the stream be disposed
                // when the using block ends.
                uiElementImage.Source = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }

            // A WPF element can have only one logical parent, so the live content must leave
            // SubDialogOverlay before the dialog can host it; the image keeps the same look
            // meanwhile.
            SubDialogOverlay.Content = uiElementImage;
            await owner.Overlay.ShowDialog(new RawContentDialogViewModel(contentToShow, StretchWhenOpenFullScreen));
            SubDialogOverlay.Content = contentToShow;
        }

        private void Control_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Captured before the flags are cleared, so bounds are saved and reported only when a
            // gesture actually ends, not on a plain click.
            var isDraggingOrResizing = _isDragging || _isResizing;

            _isDragging = false;
            _isResizing = false;
            (sender as UserControl)?.ReleaseMouseCapture();

            if (Parent is Canvas canvas)
            {
                // Removes every Line child of the parent canvas, which clears the grid guides.
                RemoveLines(canvas);
            }

            if (isDraggingOrResizing)
            {
                _info.Height = Height;
                _info.Width = Width;
                _info.Left = Canvas.GetLeft(this);
                _info.Top = Canvas.GetTop(this);
                SizeLocationChanged?.Invoke(this, _info);
            }

            // Null lets the cursor fall back to the inherited one after the SizeAll or SizeNWSE
            // cursor set during the gesture.
            Cursor = null;
        }

        private void Control_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isDragging)
            {
                Cursor = Cursors.SizeAll;
                var currentPosition = e.GetPosition(this);
                // The delta is measured in this control's own coordinates. Because the control
                // moves with the pointer, the pointer's position relative to it stays near the
                // click point, so _clickPosition is not updated while dragging.
                var deltaHorizontal = currentPosition.X - _clickPosition.X;
                var deltaVertical = currentPosition.Y - _clickPosition.Y;

                var left = Canvas.GetLeft(this) + deltaHorizontal;
                var top = Canvas.GetTop(this) + deltaVertical;

                // Snaps to the nearest multiple of 16: a left of 37 gives 37/16 = 2.3125, which
                // rounds to 2, so 32. Math.Round sends halves to even, so 40 (2.5) gives 32 and 56
                // (3.5) gives 64.
                Canvas.SetLeft(this, _gridSize * (int)Math.Round((float)left / _gridSize));
                Canvas.SetTop(this, _gridSize * (int)Math.Round((float)top / _gridSize));
            }

            if (_isResizing)
            {
                Cursor = Cursors.SizeNWSE;
                var currentPosition = Mouse.GetPosition(this);
                var changex = currentPosition.X - _clickPosition.X;
                var changey = currentPosition.Y - _clickPosition.Y;

                // Moves under one grid step on both axes are ignored without updating
                // _clickPosition, so small motions add up until one axis passes 16.
                if (Math.Abs(changex) < _gridSize && Math.Abs(changey) < _gridSize)
                {
                    return;
                }

                _clickPosition = currentPosition;

                // Example: Width 200 and changex 20 give 220; 220/16 = 13.75 rounds to 14, so
                // Width becomes 224. A desired size below MinWidth or MinHeight is replaced by the
                // minimum before rounding.
                var heightDesired = Height + changey;
                var widthDesired = Width + changex;

                var heightFinal = heightDesired > MinHeight ? heightDesired : MinHeight;
                var widthFinal = widthDesired > MinWidth ? widthDesired : MinWidth;

                Width = _gridSize * (int)Math.Round((float)widthFinal / _gridSize);
                Height = _gridSize * (int)Math.Round((float)heightFinal / _gridSize);
            }
        }

        /// <summary>
        /// Fills the canvas with dashed guides every 16 units. The inclusive loops add one more
        /// line than the integer count, so a canvas 100 high gets horizontal lines at 0, 16, … 96,
        /// seven in all.
        /// </summary>
        private void DrawLines(Canvas canvas)
        {
            var gridWidth = _gridSize;
            var gridHeight = _gridSize;
            var noHorizontalLines = (int)canvas.ActualHeight / gridHeight;
            var noVerticalLines = (int)canvas.ActualWidth / gridWidth;

            double height = 0;
            double width = 0;

            for (var i = 0; i <= noHorizontalLines; i++)
            {
                canvas.Children.Add(GetLine(0, height, canvas.ActualWidth, height));
                height += gridHeight;
            }

            for (var i = 0; i <= noVerticalLines; i++)
            {
                canvas.Children.Add(GetLine(width, 0, width, canvas.ActualHeight));
                width += gridWidth;
            }
        }

        /// <summary>
        /// Copies the Line children to a list first, since removing from Children while enumerating
        /// it would invalidate the enumerator.
        /// </summary>
        private void RemoveLines(Panel canvas)
        {
            foreach (var line in canvas.Children.OfType<Line>().ToList())
            {
                canvas.Children.Remove(line);
            }
        }

        /// <summary>
        /// Builds a faint dashed black guide; opacity 0.025 keeps it barely visible, and z-index
        /// -20 places it behind canvas children at the default z-index of 0.
        /// </summary>
        private static Line GetLine(double x1, double y1, double x2, double y2)
        {
            var line = new Line
            {
                Visibility = Visibility.Visible,
                StrokeThickness = 1,
                Stroke = Brushes.Black,
                StrokeDashArray = new DoubleCollection { 2, 2 }
            };

            line.X1 = x1;
            line.X2 = x2;
            line.Y1 = y1;
            line.Y2 = y2;
            line.Opacity = 0.025;
            Panel.SetZIndex(line, -20);

            return line;
        }

        private void ChildWindowControl_OnMouseEnter(object sender, MouseEventArgs e)
        {
            ControlButtons1.Visibility = Visibility.Visible;
        }

        private void ChildWindowControl_OnMouseLeave(object sender, MouseEventArgs e)
        {
            // Hidden rather than Collapsed keeps the buttons' layout space, so the header does not
            // shift as the pointer enters and leaves.
            ControlButtons1.Visibility = Visibility.Hidden;
        }
    }
}
