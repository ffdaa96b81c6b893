/*
 * Builds one combined image from a user-ordered list of pictures, with a live preview and export
 * to PNG or JPEG. Images come in through the file dialog, file drops or command-line paths, and
 * each becomes an immutable SourceImage in an observable list that can be reordered, cropped or
 * removed. Any change to the list or to a setting ends in RefreshPreview, either directly or after
 * a 250 ms debounce. RefreshPreview lays out a grid of cell rectangles and saves that layout in
 * the rendered* fields. The preview and Save_Click both draw from those fields through the same
 * rendering path, so the saved file matches the preview.
 */
using System.Collections.ObjectModel;
using System.IO;
using WpfMediaColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;
using WpfApplication = System.Windows.Application;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfDragDrop = System.Windows.DragDrop;
using WpfDragDropEffects = System.Windows.DragDropEffects;
using WpfDragEventArgs = System.Windows.DragEventArgs;
using WpfListBoxItem = System.Windows.Controls.ListBoxItem;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfMouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using WpfPoint = System.Windows.Point;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfWindow = System.Windows.Window;
using WpfWindowInteropHelper = System.Windows.Interop.WindowInteropHelper;
using WinFormsColorDialog = System.Windows.Forms.ColorDialog;
using Forms = System.Windows.Forms;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DrawingColor = System.Drawing.Color;

namespace ImageCombine;

public partial class MainWindow : WpfWindow
{
    /// <summary>
    /// Order of this collection is the drawing order. Cell rectangles are indexed in parallel with
    /// it.
    /// </summary>
    private readonly ObservableCollection<SourceImage> images = [];
    /// <summary>
    /// Debounce timer: Setting_Changed restarts it on every edit, so rapid typing produces one
    /// render 250 ms after the last change.
    /// </summary>
    private readonly DispatcherTimer previewTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Last successful preview bitmap; null while there are no images or the last layout failed.
    /// Save and zoom both check it before acting.
    /// </summary>
    private RenderTargetBitmap? rendered;
    /// <summary>
    /// Snapshot of the layout behind the current preview. Save_Click re-renders from these values
    /// at full size instead of reading the controls again.
    /// </summary>
    private int renderedWidth, renderedHeight, renderedFit;
    private Rect[]? renderedCells;
    private bool renderedAutoAspect;
    private WpfMediaColor renderedBackground;
    /// <summary>
    /// Re-entrancy guards: updatingZoom, applyingResolution and updatingAutoDimension are raised
    /// around programmatic control writes so the change handlers do not treat those writes as user
    /// edits.
    /// </summary>
    private bool fitZoom = true, initialized, updatingZoom, applyingResolution, updatingAutoDimension;
    private WpfPoint dragStart;
    private SourceImage? draggedImage;

    public MainWindow()
    {
        // Defaults are assigned before initialized is set, so selection-change handlers that fire
        // during this setup return early.
        InitializeComponent();
        ImageList.ItemsSource = images;
        LayoutBox.SelectedIndex = 0;
        FitBox.SelectedIndex = 0;
        FormatBox.SelectedIndex = 0;
        ColumnsBox.ItemsSource = Enumerable.Range(1, 20);
        ColumnsBox.SelectedItem = 2;
        int[] marginValues = [0, 5, 10, 20, 30, 50, 70, 100];
        PaddingBox.ItemsSource = marginValues;
        GapBox.ItemsSource = marginValues;
        PaddingBox.SelectedItem = 0;
        GapBox.SelectedItem = 0;
        ResolutionBox.SelectedIndex = 1;
        AutoSizeBasisBox.SelectedIndex = 0;
        var theme = ((App)WpfApplication.Current).ThemePreference;
        // Maps the stored preference to combo index: "Light" to 1, "Dark" to 2, anything else to
        // 0.
        ThemeBox.SelectedIndex = theme == "Light" ? 1 : theme == "Dark" ? 2 : 0;
        previewTimer.Tick += (_, _) => { previewTimer.Stop(); RefreshPreview(); };
        initialized = true;
        UpdateAutoAspectControls();
        // Startup files are added only after the window has loaded, so the preview area has a real
        // size when FitPreview runs.
        Loaded += (_, _) => LoadStartupImages();
    }

    private void LoadStartupImages()
    {
        // Skip(1) drops the executable path. Arguments that are not existing files are ignored
        // without a message.
        var paths = Environment.GetCommandLineArgs().Skip(1).Where(File.Exists).ToArray();
        if (paths.Length > 0) AddFiles(paths);
    }

    private void Theme_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Items without a Tag fall back to "System".
        if (!initialized || ThemeBox.SelectedItem is not ComboBoxItem item) return;
        ((App)WpfApplication.Current).SetThemePreference(item.Tag?.ToString() ?? "System");
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "画像|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp|すべてのファイル|*.*", Multiselect = true };
        if (dialog.ShowDialog() == true) AddFiles(dialog.FileNames);
    }

    /// <summary>
    /// An internal SourceImage drag (list reordering) shows Move; files dragged in from outside
    /// show Copy; anything else is refused.
    /// </summary>
    private void Window_DragOver(object sender, WpfDragEventArgs e)
        => e.Effects = e.Data.GetDataPresent(typeof(SourceImage))
            ? WpfDragDropEffects.Move
            : e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)
                ? WpfDragDropEffects.Copy
                : WpfDragDropEffects.None;
    private void Window_Drop(object sender, WpfDragEventArgs e)
    {
        // Only file drops add images here; reorder drops carry a SourceImage and are handled by
        // ImageList_Drop.
        if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is string[] paths) AddFiles(paths);
    }

    /// <summary>
    /// Loads each path on its own, so one unreadable file does not stop the rest; the collected
    /// messages are shown together at the end.
    /// </summary>
    private void AddFiles(IEnumerable<string> paths)
    {
        var errors = new List<string>();
        foreach (var path in paths)
        {
            try
            {
                using var stream = File.OpenRead(path);
                // OnLoad decodes the whole image while the stream is open, so disposing the stream
                // afterwards leaves a usable bitmap. Freezing makes it read-only and usable from
                // any thread.
                var bitmap = BitmapFrame.Create(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
                bitmap.Freeze();
                images.Add(new SourceImage(path, Path.GetFileName(path), bitmap));
            }
            catch (Exception ex) { errors.Add(Path.GetFileName(path) + ": " + ex.Message); }
        }
        // Runs even if every file failed, which also refreshes the status text.
        RefreshPreview();
        if (errors.Count > 0) WpfMessageBox.Show(string.Join("\n", errors), "読み込めない画像", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void Up_Click(object sender, RoutedEventArgs e) => Move(-1);
    private void Down_Click(object sender, RoutedEventArgs e) => Move(1);
    private void Move(int delta)
    {
        // Example: with 3 images, moving index 0 up gives target -1 and nothing happens, and
        // moving index 2 down gives target 3, which is also rejected.
        int index = ImageList.SelectedIndex, target = index + delta;
        if (index < 0 || target < 0 || target >= images.Count) return;
        images.Move(index, target);
        ImageList.SelectedIndex = target;
        RefreshPreview();
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (ImageList.SelectedItem is not SourceImage image) return;
        images.Remove(image);
        RefreshPreview();
    }
    private void Crop_Click(object sender, RoutedEventArgs e) => CropSelectedImage();

    private void ImageList_DoubleClick(object sender, WpfMouseButtonEventArgs e) => CropSelectedImage();

    private void CropSelectedImage()
    {
        int index = ImageList.SelectedIndex;
        if (index < 0)
        {
            WpfMessageBox.Show("トリミングする画像を一覧から選択してください。", "画像を選択",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var image = images[index];
        var window = new CropWindow(image.Bitmap) { Owner = this };
        if (window.ShowDialog() != true || window.CroppedImage is not { } cropped) return;
        // The record copy keeps Path and Name and swaps only the bitmap. Replacing by index keeps
        // the item's position in the list.
        images[index] = image with { Bitmap = cropped };
        // Selection is set again because replacing the item can clear the list's selection.
        ImageList.SelectedIndex = index;
        RefreshPreview();
        StatusText.Text = $"{image.Name} をトリミングしました";
    }

    private void Clear_Click(object sender, RoutedEventArgs e) { images.Clear(); RefreshPreview(); }

    private void Setting_Changed(object sender, EventArgs e)
    {
        // Writes made by SetCalculatedDimension are ignored here; otherwise every auto-computed
        // size would schedule another render.
        if (!initialized || updatingAutoDimension) return;
        UpdateAutoAspectControls();
        // A width or height typed by hand re-selects the matching preset, or the last entry if
        // none matches. Preset-driven writes skip this step.
        if (!applyingResolution && (sender == OutputWidthBox || sender == OutputHeightBox))
            UpdateResolutionSelection();
        previewTimer.Stop();
        previewTimer.Start();
    }

    private void Resolution_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Preset tags have the form "width,height"; tags that are missing, "Custom" or not two
        // parts leave the size boxes alone.
        if (applyingResolution || ResolutionBox.SelectedItem is not ComboBoxItem item) return;
        var tag = item.Tag?.ToString();
        if (tag is null || tag == "Custom") return;
        var values = tag.Split(',');
        if (values.Length != 2) return;
        applyingResolution = true;
        OutputWidthBox.Text = values[0];
        OutputHeightBox.Text = values[1];
        applyingResolution = false;
        // Calls the handler itself after the guard is lowered, so the new size schedules a render.
        if (initialized) Setting_Changed(sender, e);
    }

    private void UpdateAutoAspectControls()
    {
        var enabled = AutoAspectBox.IsChecked == true;
        // Any basis index other than 1 counts as width-based.
        bool basisIsWidth = AutoSizeBasisBox.SelectedIndex != 1;
        FixedCountLabel.Text = LayoutBox.SelectedIndex == 1 ? "固定行数" : "固定列数";
        AutoSizeBasisBox.IsEnabled = enabled;
        // With automatic aspect only the basis dimension stays editable; the other is computed in
        // RefreshPreview. Fit mode is disabled because every cell then has its image's own aspect
        // ratio.
        OutputWidthBox.IsEnabled = !enabled || basisIsWidth;
        OutputHeightBox.IsEnabled = !enabled || !basisIsWidth;
        FitBox.IsEnabled = !enabled;
    }

    /// <summary>
    /// Writes a computed dimension into its box and switches the preset combo to its last entry.
    /// Both guard flags are raised so neither write counts as a user edit.
    /// </summary>
    private void SetCalculatedDimension(WpfTextBox box, int value)
    {
        var text = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Skipping an unchanged value avoids needless change events on every render.
        if (box.Text == text) return;
        updatingAutoDimension = true;
        box.Text = text;
        applyingResolution = true;
        ResolutionBox.SelectedIndex = ResolutionBox.Items.Count - 1;
        applyingResolution = false;
        updatingAutoDimension = false;
    }

    private void UpdateResolutionSelection()
    {
        var value = OutputWidthBox.Text + "," + OutputHeightBox.Text;
        var index = -1;
        // The last entry is left out of the search and serves as the fallback when no preset tag
        // matches the current "width,height" text.
        for (var itemIndex = 0; itemIndex < ResolutionBox.Items.Count - 1; itemIndex++)
        {
            if (ResolutionBox.Items[itemIndex] is ComboBoxItem item &&
                item.Tag?.ToString() == value)
            {
                index = itemIndex;
                break;
            }
        }
        ResolutionBox.SelectedIndex = index < 0
            ? ResolutionBox.Items.Count - 1
            : index;
    }

    #region ドラッグによる画像の並び変え
    /// <summary>
    /// Climbs the visual tree from a hit element, such as a text block inside a row, to the
    /// ListBoxItem that contains it. Returns null when the hit was outside any item.
    /// </summary>
    private static WpfListBoxItem? ItemAt(DependencyObject? current)
    {
        while (current is not null && current is not WpfListBoxItem)
            current = VisualTreeHelper.GetParent(current);
        return current as WpfListBoxItem;
    }

    private void ImageList_MouseDown(object sender, WpfMouseButtonEventArgs e)
    {
        dragStart = e.GetPosition(ImageList);
        // Remembers the pressed item and position; a drag starts only in MouseMove.
        draggedImage = ItemAt(e.OriginalSource as DependencyObject)?.DataContext as SourceImage;
    }

    private void ImageList_MouseMove(object sender, WpfMouseEventArgs e)
    {
        if (draggedImage is null || e.LeftButton != MouseButtonState.Pressed) return;
        var position = e.GetPosition(ImageList);
        // Movement below the system drag threshold on both axes counts as a click, not a drag.
        if (Math.Abs(position.X - dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(position.Y - dragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        var image = draggedImage;
        // Cleared before DoDragDrop, which blocks until the drop ends, so one press starts at most
        // one drag.
        draggedImage = null;
        WpfDragDrop.DoDragDrop(ImageList, image, WpfDragDropEffects.Move);
    }

    private void ImageList_Drop(object sender, WpfDragEventArgs e)
    {
        if (e.Data.GetData(typeof(SourceImage)) is not SourceImage source) return;
        var target = ItemAt(e.OriginalSource as DependencyObject)?.DataContext as SourceImage;
        int oldIndex = images.IndexOf(source);
        // Dropping onto empty list space moves the item to the end.
        int newIndex = target is null ? images.Count - 1 : images.IndexOf(target);
        if (oldIndex >= 0 && newIndex >= 0 && oldIndex != newIndex)
        {
            images.Move(oldIndex, newIndex);
            ImageList.SelectedIndex = newIndex;
            RefreshPreview();
        }
        // Marked handled so the window-level drop handler does not also process this drop.
        e.Handled = true;
    }
    #endregion

    /// <summary>
    /// Non-numeric text yields the fallback, and out-of-range numbers are clamped. Example: "30000"
    /// with maximum 20000 gives 20000, and "abc" gives the fallback.
    /// </summary>
    private static int Number(WpfTextBox box, int fallback, int minimum, int maximum)
        => int.TryParse(box.Text, out var value) ? Math.Clamp(value, minimum, maximum) : fallback;
    private static int Number(WpfComboBox box, int fallback, int minimum, int maximum)
        => int.TryParse(box.Text, out var value) ? Math.Clamp(value, minimum, maximum) : fallback;
    private static WpfMediaColor ColorOf(WpfTextBox box, WpfMediaColor fallback)
    {
        // ConvertFromString accepts named colors and hex forms; any parse failure returns the
        // fallback.
        try { return (WpfMediaColor)WpfColorConverter.ConvertFromString(box.Text); }
        catch { return fallback; }
    }

    private void BackgroundColor_Click(object sender, RoutedEventArgs e)
        => SelectColor(BackgroundBox, WpfColors.White);

    /// <summary>
    /// Alpha is not passed to the dialog, and the chosen color is written back as opaque #RRGGBB
    /// text.
    /// </summary>
    private void SelectColor(WpfTextBox box, WpfMediaColor fallback)
    {
        var current = ColorOf(box, fallback);
        using WinFormsColorDialog dialog = new()
        {
            AnyColor = true,
            FullOpen = true,
            Color = DrawingColor.FromArgb(current.R, current.G, current.B),
        };
        // DialogOwner wraps this window's handle so the Windows Forms dialog is modal to the WPF
        // window.
        if (dialog.ShowDialog(new DialogOwner(new WpfWindowInteropHelper(this).Handle)) ==
            Forms.DialogResult.OK)
        {
            box.Text = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
        }
    }

    #region プレビュー倍率
    private void Zoom_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    { if (!initialized || updatingZoom) return; fitZoom = false; ApplyZoom(); }
    private void ZoomFit_Click(object sender, RoutedEventArgs e) { fitZoom = true; FitPreview(); }
    private void Zoom100_Click(object sender, RoutedEventArgs e) { fitZoom = false; ZoomSlider.Value = 100; ApplyZoom(); }
    private void PreviewScroll_SizeChanged(object sender, SizeChangedEventArgs e) { if (initialized && fitZoom) FitPreview(); }
    private void PreviewScroll_MouseWheel(object sender, WpfMouseWheelEventArgs e)
    {
        // The wheel zooms only while Ctrl is held, in steps of 10 percent. Handling the event
        // stops the viewer from scrolling as well.
        if (rendered is null || (Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
        ZoomSlider.Value = Math.Clamp(ZoomSlider.Value + Math.Sign(e.Delta) * 10, ZoomSlider.Minimum, ZoomSlider.Maximum);
        e.Handled = true;
    }
    /// <summary>
    /// Fit never zooms above 100 percent. Example: 800×600 viewer (775×575 after the 25 px
    /// allowance) and a 1920×1080 output give min(0.404, 0.532), about 40.4 percent.
    /// </summary>
    private void FitPreview()
    {
        if (rendered is null) return;
        double availableWidth = PreviewScroll.ActualWidth - 25, availableHeight = PreviewScroll.ActualHeight - 25;
        if (availableWidth <= 0 || availableHeight <= 0) return;
        double zoom = Math.Clamp(100 * Math.Min(1, Math.Min(availableWidth / renderedWidth, availableHeight / renderedHeight)),
            ZoomSlider.Minimum, ZoomSlider.Maximum);
        updatingZoom = true;
        ZoomSlider.Value = zoom;
        updatingZoom = false;
        ApplyZoom();
    }
    private void ApplyZoom()
    {
        ZoomText.Text = $"{ZoomSlider.Value:0.#}%";
        if (rendered is null) return;
        double scale = ZoomSlider.Value / 100;
        // Sizes use the full output dimensions, not the preview bitmap's pixels, so a downscaled
        // preview still shows at output size times zoom.
        PreviewImage.Width = renderedWidth * scale;
        PreviewImage.Height = renderedHeight * scale;
    }
    #endregion

    /// <summary>
    /// Cells are indexed like the images collection. With automatic aspect or fit index 2, each
    /// image is stretched into its cell. Index 1 uses the larger scale so the image covers the cell
    /// and is clipped. Other values use the smaller scale so the whole image fits, centered.
    /// </summary>
    private DrawingVisual CreateCompositionVisual(int width, int height, Rect[] cells,
        bool autoAspect, int fit, WpfMediaColor background, double renderScale = 1)
    {
        var visual = new DrawingVisual();
        // Both preview and export use this same drawing path.
        using (var drawing = visual.RenderOpen())
        {
            // The layout stays in output coordinates; a preview render only scales the whole
            // drawing.
            if (renderScale != 1) drawing.PushTransform(new ScaleTransform(renderScale, renderScale));
            drawing.DrawRectangle(new SolidColorBrush(background), null, new Rect(0, 0, width, height));
            for (int imageIndex = 0; imageIndex < images.Count; imageIndex++)
            {
                var bitmap = images[imageIndex].Bitmap;
                var cell = cells[imageIndex];
                double scaleX = cell.Width / bitmap.PixelWidth, scaleY = cell.Height / bitmap.PixelHeight;
                if (autoAspect || fit == 2)
                {
                    drawing.DrawImage(bitmap, cell);
                    continue;
                }
                double scale = fit == 1 ? Math.Max(scaleX, scaleY) : Math.Min(scaleX, scaleY);
                var drawRect = new Rect(cell.X + (cell.Width - bitmap.PixelWidth * scale) / 2,
                    cell.Y + (cell.Height - bitmap.PixelHeight * scale) / 2,
                    bitmap.PixelWidth * scale, bitmap.PixelHeight * scale);
                // The clip keeps cover-scaled images from spilling into the gap or into
                // neighboring cells.
                drawing.PushClip(new RectangleGeometry(cell));
                drawing.DrawImage(bitmap, drawRect);
                drawing.Pop();
            }
            if (renderScale != 1) drawing.Pop();
        }
        return visual;
    }

    private RenderTargetBitmap RenderComposition(int width, int height, Rect[] cells,
        bool autoAspect, int fit, WpfMediaColor background, double scale = 1)
    {
        // At 96 DPI one layout unit equals one pixel. Max(1, ...) keeps very small scales from
        // asking for a zero-sized bitmap.
        int renderWidth = Math.Max(1, (int)Math.Ceiling(width * scale));
        int renderHeight = Math.Max(1, (int)Math.Ceiling(height * scale));
        var target = new RenderTargetBitmap(renderWidth, renderHeight, 96, 96,
            PixelFormats.Pbgra32);
        target.Render(CreateCompositionVisual(width, height, cells, autoAspect, fit,
            background, scale));
        // The frozen bitmap is read-only and can be shared by the preview and the encoder.
        target.Freeze();
        return target;
    }

    private void RefreshPreview()
    {
        // State is reset first, so a failed layout leaves no stale preview and Save stays
        // disabled. Stopping the timer drops any pending duplicate render.
        previewTimer.Stop();
        rendered = null;
        PreviewImage.Source = null;
        SaveButton.IsEnabled = false;
        if (images.Count == 0) { StatusText.Text = "画像を追加してください"; DimensionsText.Text = ""; return; }
        try
        {
            int width = Number(OutputWidthBox, 1920, 1, 20000), height = Number(OutputHeightBox, 1080, 1, 20000);
            int padding = Number(PaddingBox, 0, 0, 1000), gap = Number(GapBox, 0, 0, 1000);
            bool verticalOrder = LayoutBox.SelectedIndex == 1;
            // Clamped to the image count so no row or column is empty. Example: 3 images with 5
            // columns requested gives 3 columns.
            int fixedCount = Math.Min(Number(ColumnsBox, 2, 1, 100), images.Count);
            // Ceiling division. With 5 images and count 2: horizontal order gives rows 3 and
            // columns 2; vertical order gives rows 2 and columns 3.
            int rows = verticalOrder ? fixedCount : (images.Count + fixedCount - 1) / fixedCount;
            int columns = verticalOrder ? (images.Count + rows - 1) / rows : fixedCount;
            var grid = Enumerable.Range(0, rows).Select(_ => new List<int>()).ToArray();
            for (int imageIndex = 0; imageIndex < images.Count; imageIndex++)
            {
                // Vertical order fills down the columns, so image 3 of 5 with 2 rows goes to row 3
                // % 2 = 1. Horizontal order fills rows left to right.
                int row = verticalOrder ? imageIndex % rows : imageIndex / columns;
                grid[row].Add(imageIndex);
            }
            bool autoAspect = AutoAspectBox.IsChecked == true;
            var cells = new Rect[images.Count];
            // Automatic aspect gives every image in a row the same height and keeps its own aspect
            // ratio. The row's summed aspect ratio turns a row width into that height.
            if (autoAspect)
            {
                bool basisIsWidth = AutoSizeBasisBox.SelectedIndex != 1;
                var rowSum = new double[rows];
                var rowCount = new int[rows];
                for (int row = 0; row < rows; row++)
                {
                    var indices = grid[row];
                    int count = indices.Count;
                    rowCount[row] = count;
                    double sum = 0;
                    for (int i = 0; i < count; i++)
                    {
                        var bitmap = images[indices[i]].Bitmap;
                        sum += (double)bitmap.PixelWidth / bitmap.PixelHeight;
                    }
                    rowSum[row] = sum;
                }
                var rowHeights = new double[rows];
                if (basisIsWidth)
                {
                    double availableWidth = width - 2 * padding;
                    if (availableWidth <= 0 || rowCount.Any(count => availableWidth <= (count - 1) * gap))
                        throw new InvalidOperationException("出力幅に対して余白または画像間隔が大きすぎます。");
                    for (int row = 0; row < rows; row++)
                        rowHeights[row] = (availableWidth - (rowCount[row] - 1) * gap) / rowSum[row];
                    // checked turns an overflow into an OverflowException, which the catch below
                    // shows as a status message.
                    height = checked((int)Math.Ceiling(rowHeights.Sum() + (rows - 1) * gap + 2 * padding));
                    SetCalculatedDimension(OutputHeightBox, height);
                }
                else
                {
                    // Height basis: all rows share one width W, with row height (W - gaps) /
                    // rowSum. The heights must add up to availableHeight, which gives W =
                    // (availableHeight + gapTotal) / denominator.
                    double availableHeight = height - 2 * padding - (rows - 1) * gap;
                    if (availableHeight <= 0)
                        throw new InvalidOperationException("出力高さに対して余白または画像間隔が大きすぎます。");
                    double denominator = 0, gapTotal = 0;
                    for (int row = 0; row < rows; row++)
                    {
                        denominator += 1 / rowSum[row];
                        gapTotal += (rowCount[row] - 1) * gap / rowSum[row];
                    }
                    // Example: two single-image rows of aspect 1, height 1010, gap 10 and no
                    // padding give available 1000, denominator 2 and W = 500, so each row is 500
                    // high.
                    double commonRowWidth = (availableHeight + gapTotal) / denominator;
                    for (int row = 0; row < rows; row++)
                        rowHeights[row] = (commonRowWidth - (rowCount[row] - 1) * gap) / rowSum[row];
                    if (rowHeights.Any(value => value <= 0))
                        throw new InvalidOperationException("出力高さに対して画像間隔が大きすぎます。");
                    width = checked((int)Math.Ceiling(commonRowWidth + 2 * padding));
                    SetCalculatedDimension(OutputWidthBox, width);
                }
                double y = padding;
                for (int row = 0; row < rows; row++)
                {
                    var indices = grid[row];
                    int count = rowCount[row];
                    double rowHeight = rowHeights[row];
                    double rowWidth = rowHeight * rowSum[row] + (count - 1) * gap;
                    // Centers the row; Max(0, ...) keeps the row from starting left of the padding
                    // when its width exceeds the space.
                    double x = padding + Math.Max(0, (width - 2 * padding - rowWidth) / 2);
                    for (int col = 0; col < count; col++)
                    {
                        int imageIndex = indices[col];
                        var bitmap = images[imageIndex].Bitmap;
                        double cellWidth = rowHeight * bitmap.PixelWidth / bitmap.PixelHeight;
                        cells[imageIndex] = new Rect(x, y, cellWidth, rowHeight);
                        x += cellWidth + gap;
                    }
                    y += rowHeight + gap;
                }
            }
            else
            {
                double availableWidth = width - 2 * padding, availableHeight = height - 2 * padding;
                if (availableWidth <= 0 || availableHeight <= 0 ||
                    availableWidth <= (columns - 1) * gap || availableHeight <= (rows - 1) * gap)
                    throw new InvalidOperationException("出力サイズに対して余白または画像間隔が大きすぎます。");
                // Example: available width 1000, 2 columns and no gap give 500 per cell. A last
                // row holding one image starts at padding + 250, so it is centered.
                double cellWidth = (availableWidth - (columns - 1) * gap) / columns;
                double cellHeight = (availableHeight - (rows - 1) * gap) / rows;
                for (int row = 0; row < rows; row++)
                {
                    var indices = grid[row];
                    int count = indices.Count;
                    double rowWidth = count * cellWidth + (count - 1) * gap;
                    double x = padding + (availableWidth - rowWidth) / 2;
                    for (int col = 0; col < count; col++)
                        cells[indices[col]] = new Rect(x + col * (cellWidth + gap), padding + row * (cellHeight + gap), cellWidth, cellHeight);
                }
            }
            // 大きすぎるビットマップはWPF描画/保存に失敗するため、あらかじめ止める
            if (width > 65535 || height > 65535 || (long)width * height > 100_000_000L)
                throw new InvalidOperationException("出力画像が大きすぎます。画像サイズや列数を小さくしてください。");
            // Snapshot taken only after every check has passed, so Save always gets a consistent
            // layout.
            renderedWidth = width;
            renderedHeight = height;
            renderedCells = cells;
            renderedAutoAspect = autoAspect;
            renderedFit = FitBox.SelectedIndex;
            renderedBackground = ColorOf(BackgroundBox, WpfColors.White);
            // Preview-only downscale for very large compositions.
            var previewScale = Math.Min(1, Math.Min(8192.0 / Math.Max(width, height),
                Math.Sqrt(16_000_000.0 / ((double)width * height))));
            rendered = RenderComposition(width, height, cells, autoAspect, renderedFit,
                renderedBackground, previewScale);
            PreviewImage.Source = rendered;
            if (fitZoom) FitPreview(); else ApplyZoom();
            DimensionsText.Text = $"{width:N0} × {height:N0} px / {images.Count} 枚";
            StatusText.Text = "プレビューを更新しました";
            SaveButton.IsEnabled = true;
        }
        catch (Exception ex) { StatusText.Text = ex.Message; DimensionsText.Text = ""; }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Requires a successful preview; it re-renders at scale 1 from the snapshot, not from the
        // current controls.
        if (rendered is null || renderedCells is null) return;
        bool jpeg = FormatBox.SelectedIndex == 1;
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = jpeg ? "JPEG画像|*.jpg" : "PNG画像|*.png", DefaultExt = jpeg ? ".jpg" : ".png", FileName = "combined" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            StatusText.Text = "保存用画像を作成しています...";
            var export = RenderComposition(renderedWidth, renderedHeight, renderedCells,
                renderedAutoAspect, renderedFit, renderedBackground);
            // JPEG is written at quality 90; PNG uses the encoder's defaults.
            BitmapEncoder encoder = jpeg ? new JpegBitmapEncoder { QualityLevel = 90 } : new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(export));
            using var stream = File.Create(dialog.FileName);
            encoder.Save(stream);
            StatusText.Text = $"保存しました: {dialog.FileName}";
        }
        catch (Exception ex) { WpfMessageBox.Show(ex.Message, "保存に失敗しました", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Immutable entry; cropping replaces the entry through a with copy rather than changing it.
    /// </summary>
    private sealed record SourceImage(string Path, string Name, BitmapSource Bitmap);

    /// <summary>
    /// Minimal IWin32Window so a Windows Forms dialog can take a WPF window's handle as its owner.
    /// </summary>
    private sealed class DialogOwner(IntPtr handle) : Forms.IWin32Window
    {
        public IntPtr Handle { get; } = handle;
    }
}
