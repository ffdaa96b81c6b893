using WpfMessageBox = System.Windows.MessageBox;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfWindow = System.Windows.Window;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ImageCombine;

public partial class CropWindow : WpfWindow
{
    private readonly BitmapSource source;
    // The dragged rectangle in fractions of the displayed image, so it keeps its place on the
    // image when the window is resized.
    private WpfPoint anchor;
    private WpfRect? selection;

    public CropWindow(BitmapSource source)
    {
        InitializeComponent();
        this.source = source;
        CropImage.Source = source;
    }

    /// <summary>
    /// The frozen cropped bitmap, set when the dialog closes with OK.
    /// </summary>
    public BitmapSource? CroppedImage { get; private set; }

    private WpfPoint FractionAt(WpfMouseEventArgs e)
    {
        var position = e.GetPosition(Overlay);
        return new WpfPoint(Math.Clamp(position.X / Overlay.ActualWidth, 0, 1),
            Math.Clamp(position.Y / Overlay.ActualHeight, 0, 1));
    }

    private void Overlay_MouseDown(object sender, WpfMouseButtonEventArgs e)
    {
        anchor = FractionAt(e);
        selection = new WpfRect(anchor, anchor);
        // Captured so the drag goes on when the pointer leaves the image.
        Overlay.CaptureMouse();
        DrawSelection();
    }

    private void Overlay_MouseMove(object sender, WpfMouseEventArgs e)
    {
        if (!Overlay.IsMouseCaptured) return;
        selection = new WpfRect(anchor, FractionAt(e));
        DrawSelection();
    }

    private void Overlay_MouseUp(object sender, WpfMouseButtonEventArgs e) => Overlay.ReleaseMouseCapture();

    private void Overlay_SizeChanged(object sender, SizeChangedEventArgs e) => DrawSelection();

    private void DrawSelection()
    {
        if (selection is not { } area) return;
        Canvas.SetLeft(SelectionBox, area.X * Overlay.ActualWidth);
        Canvas.SetTop(SelectionBox, area.Y * Overlay.ActualHeight);
        SelectionBox.Width = area.Width * Overlay.ActualWidth;
        SelectionBox.Height = area.Height * Overlay.ActualHeight;
        SelectionBox.Visibility = Visibility.Visible;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (selection is not { Width: > 0, Height: > 0 } area)
        {
            WpfMessageBox.Show("トリミングする範囲を画像の上でドラッグして選択してください。", "範囲を選択",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Outward rounding keeps every partly covered pixel; the clamps keep at least one pixel
        // inside the bitmap.
        int left = Math.Clamp((int)Math.Floor(area.Left * source.PixelWidth), 0, source.PixelWidth - 1);
        int top = Math.Clamp((int)Math.Floor(area.Top * source.PixelHeight), 0, source.PixelHeight - 1);
        int right = Math.Clamp((int)Math.Ceiling(area.Right * source.PixelWidth), left + 1, source.PixelWidth);
        int bottom = Math.Clamp((int)Math.Ceiling(area.Bottom * source.PixelHeight), top + 1, source.PixelHeight);
        var cropped = new CroppedBitmap(source, new Int32Rect(left, top, right - left, bottom - top));
        cropped.Freeze();
        CroppedImage = cropped;
        DialogResult = true;
    }
}
