/*
 * Main window of a WPF tool that imports images and a list of numbers from an Excel workbook, lets
 * the user pick layout, paper, spacing, font and colour options, then previews, prints or exports
 * the laid-out pages as JPG or TIFF. Edits to the lists or layout settings end in RebuildPreview,
 * which reads the controls into a LayoutSettings, asks LayoutEngine for a LayoutDocument and
 * renders the current page through RenderService into the preview image. The _document field holds
 * that result and is what paging, printing and export read; it is set to null whenever the last
 * layout or colour read failed. The current inputs can be saved to TaskStorage and restored on
 * startup, and _isRestoring mutes the change handlers while RestoreTask sets many controls so the
 * preview is rebuilt once at the end.
 */
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SkiaSharp;

namespace TorviRo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Images in the order they were added; ChooseImages_Click skips a path already present,
    /// compared case-insensitively.
    /// </summary>
    private readonly List<SourceImage> _images = new();
    /// <summary>
    /// Entries from the Excel reader; an import replaces the whole list, while single rows are
    /// removed by reference from the list view.
    /// </summary>
    private readonly List<NumberEntry> _numbers = new();
    private readonly LayoutEngine _layoutEngine = new();
    private readonly RenderService _renderer = new();
    private readonly PrintService _printService = new();
    private readonly TaskStorage _taskStorage = new();

    /// <summary>
    /// Result of the last successful layout, or null after a layout or colour error; Print_Click
    /// and ExportAsync refuse to run while it is null.
    /// </summary>
    private LayoutDocument? _document;
    /// <summary>
    /// Zero-based page shown in the preview; RebuildPreview clamps it after the page count changes,
    /// and the paging buttons keep it inside the document.
    /// </summary>
    private int _pageIndex;
    /// <summary>
    /// True only while RestoreTask writes controls, so the settings, colour-mode and colour-input
    /// handlers return early instead of rebuilding the preview once per control.
    /// </summary>
    private bool _isRestoring;
    /// <summary>
    /// Colour from the last ReadColor that succeeded; ReadSettings falls back to it in Images mode
    /// so a half-typed colour does not block a layout that draws no numbers.
    /// </summary>
    private SKColor _lastValidColor = ColorService.Black;

    public MainWindow()
    {
        InitializeComponent();
        // Fonts not installed on this machine get a suffix and are disabled so they cannot be
        // chosen; Tag holds the font key that CurrentFontKey and SelectFont read back.
        foreach (var option in FontService.Options)
        {
            var available = FontService.IsAvailable(option.Key);
            // WithSearchText sets the keyboard search text to the plain display name, so typing a
            // font name matches even when the shown content carries the suffix.
            FontBox.Items.Add(new ComboBoxItem
            {
                Content = available ? option.DisplayName : option.DisplayName + "（本机未安装）",
                Tag = option.Key,
                IsEnabled = available
            }.WithSearchText(option.DisplayName));
        }
        // Handlers that react to this selection return early because IsLoaded is still false; the
        // first real layout is built in MainWindow_Loaded.
        FontBox.SelectedIndex = 0;
        // Fills both list panels with their empty hints before the window appears.
        RefreshLists();
        Loaded += MainWindow_Loaded;
    }

    /// <summary>
    /// Adds each chosen file that is not already listed, inspecting it through ImageLoader.Inspect;
    /// if one file throws, the loop stops, the message is shown, and images added earlier in this
    /// call stay in _images.
    /// </summary>
    private void ChooseImages_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "图片文件 (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png",
            Multiselect = true,
            Title = "添加需要排版的图片"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        try
        {
            foreach (var path in dialog.FileNames)
            {
                if (!_images.Any(item => string.Equals(item.Path, path, System.StringComparison.OrdinalIgnoreCase)))
                {
                    _images.Add(ImageLoader.Inspect(path));
                }
            }
            RefreshLists();
            RebuildPreview();
        }
        catch (System.Exception exception)
        {
            ShowError(exception.Message);
        }
    }

    /// <summary>
    /// Replaces the whole number list with the rows read from the chosen .xlsx workbook.
    /// </summary>
    private void ChooseExcel_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Excel 工作簿 (*.xlsx)|*.xlsx",
            Title = "选择编号Excel"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        try
        {
            // The read finishes before the list is cleared, so a workbook that fails to read
            // leaves the current numbers untouched.
            var numbers = new ExcelNumberReader().Read(dialog.FileName);
            _numbers.Clear();
            _numbers.AddRange(numbers);
            RefreshLists();
            RebuildPreview();
        }
        catch (System.Exception exception)
        {
            ShowError(exception.Message);
        }
    }

    /// <summary>
    /// Rebuilds both list panels from scratch on each call; every row gets a delete callback that
    /// removes its item and then calls RefreshLists and RebuildPreview again, so the list, its
    /// numbering and the preview stay in step.
    /// </summary>
    private void RefreshLists()
    {
        ImageListPanel.Children.Clear();
        if (_images.Count == 0)
        {
            ImageListPanel.Children.Add(EmptyHint("尚未导入图片"));
        }
        // Each row's lambda captures its own image object, so deleting removes exactly that item
        // even after the list has changed.
        foreach (var image in _images.ToList())
        {
            ImageListPanel.Children.Add(ImageListRow(image, () =>
            {
                _images.Remove(image);
                RefreshLists();
                RebuildPreview();
            }));
        }

        NumberListPanel.Children.Clear();
        NumberCountText.Text = $"已导入编号：{_numbers.Count}条";
        // The delete-all buttons are enabled only while their list has something in it.
        DeleteAllImagesButton.IsEnabled = _images.Count > 0;
        DeleteAllNumbersButton.IsEnabled = _numbers.Count > 0;
        if (_numbers.Count == 0)
        {
            NumberListPanel.Children.Add(EmptyHint("尚未导入编号"));
        }
        // Pairs each entry with its position so the row can show a running number; positions are
        // zero-based and shown plus one.
        foreach (var pair in _numbers.Select((entry, index) => (entry, index)).ToList())
        {
            // Entries without middle text show just the value; otherwise both parts are shown with
            // labels.
            var rowText = string.IsNullOrWhiteSpace(pair.entry.MiddleText)
                ? pair.entry.Value
                : "文字：" + pair.entry.MiddleText + "　编号：" + pair.entry.Value;
            NumberListPanel.Children.Add(NumberListRow(pair.index, rowText, () =>
            {
                // Looks the entry up by reference rather than by the captured index or by value,
                // so the exact entry of this row is removed even when the list has shifted or
                // holds equal values.
                _numbers.RemoveAt(_numbers.FindIndex(entry => ReferenceEquals(entry, pair.entry)));
                RefreshLists();
                RebuildPreview();
            }));
        }
    }

    /// <summary>
    /// Grey hint line shown in a list panel while that list is empty.
    /// </summary>
    private static TextBlock EmptyHint(string text) => new()
    {
        Text = text,
        Foreground = new SolidColorBrush(Color.FromRgb(107, 115, 112)),
        Margin = new Thickness(0, 3, 0, 3)
    };

    /// <summary>
    /// Row for one image: a 56-pixel thumbnail column, a stretching name and size column, and an
    /// auto-width delete button.
    /// </summary>
    private static Border ImageListRow(SourceImage image, System.Action delete)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var thumbnail = new Image { Width = 48, Height = 48, Stretch = System.Windows.Media.Stretch.Uniform };
        // OnLoad makes EndInit read the whole stream, so the file can be closed by the using;
        // DecodePixelWidth of 96 decodes a small copy at twice the 48-pixel display size, and
        // Freeze makes the bitmap read-only.
        try
        {
            using var stream = File.OpenRead(image.Path);
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = 96;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            thumbnail.Source = bitmap;
        }
        catch
        {
        }

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = image.DisplayName,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = image.Path,
            FontWeight = FontWeights.SemiBold
        });
        text.Children.Add(new TextBlock
        {
            Text = $"{image.PixelWidth} × {image.PixelHeight}px",
            Foreground = new SolidColorBrush(Color.FromRgb(107, 115, 112)),
            FontSize = 12
        });

        var button = new Button
        {
            Content = "删除 ×",
            Padding = new Thickness(8, 2, 8, 2),
            MinHeight = 26,
            Foreground = new SolidColorBrush(Color.FromRgb(166, 50, 50))
        };
        button.Click += (_, _) => delete();

        Grid.SetColumn(text, 1);
        Grid.SetColumn(button, 2);
        grid.Children.Add(thumbnail);
        grid.Children.Add(text);
        grid.Children.Add(button);

        return new Border
        {
            Child = grid,
            Background = new SolidColorBrush(Color.FromRgb(247, 249, 248)),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 3, 3, 3),
            Margin = new Thickness(0, 2, 0, 2)
        };
    }

    /// <summary>
    /// Row for one number entry: a 42-pixel index column, the text column of at least 240 pixels,
    /// and a 62-pixel delete button column.
    /// </summary>
    private static Border NumberListRow(int index, string text, System.Action delete)
    {
        var grid = new Grid { MinWidth = 345 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 240 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });

        // The "000" format pads the one-based index, so index 4 shows "005"; beyond 999 the number
        // simply grows longer.
        var number = new TextBlock { Text = $"{index + 1:000}", VerticalAlignment = VerticalAlignment.Center };
        var content = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, ToolTip = text };
        var button = new Button
        {
            Content = "删除",
            Padding = new Thickness(8, 2, 8, 2),
            MinHeight = 26,
            Foreground = new SolidColorBrush(Color.FromRgb(166, 50, 50))
        };
        button.Click += (_, _) => delete();

        Grid.SetColumn(content, 1);
        Grid.SetColumn(button, 2);
        grid.Children.Add(number);
        grid.Children.Add(content);
        grid.Children.Add(button);

        return new Border
        {
            Child = grid,
            Background = new SolidColorBrush(Color.FromRgb(247, 249, 248)),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 2, 2, 2),
            Margin = new Thickness(0, 1, 0, 1)
        };
    }

    /// <summary>
    /// Shared handler for layout settings; ignored before the window has loaded and while a stored
    /// task is being restored.
    /// </summary>
    private void Settings_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _isRestoring)
        {
            return;
        }
        UpdateParameterVisibility();
        RebuildPreview();
    }


    /// <summary>
    /// Clears every number after an OK/Cancel confirmation; an empty list returns without asking.
    /// </summary>
    private void DeleteAllNumbers_Click(object sender, RoutedEventArgs e)
    {
        if (_numbers.Count == 0)
        {
            return;
        }
        if (MessageBox.Show("是否删除全部Excel编号？", "删除全部编号", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }
        _numbers.Clear();
        RefreshLists();
        RebuildPreview();
    }

    /// <summary>
    /// Clears every image after an OK/Cancel confirmation; an empty list returns without asking.
    /// </summary>
    private void DeleteAllImages_Click(object sender, RoutedEventArgs e)
    {
        if (_images.Count == 0)
        {
            return;
        }
        if (MessageBox.Show("是否删除全部图片？", "删除全部图片", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }
        _images.Clear();
        RefreshLists();
        RebuildPreview();
    }

    /// <summary>
    /// Switching colour mode changes which input panel is shown and re-reads the colour before
    /// rebuilding.
    /// </summary>
    private void ColorMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || _isRestoring)
        {
            return;
        }
        UpdateColorEditorVisibility();
        UpdateColorAndPreview();
    }

    /// <summary>
    /// Each keystroke in an RGB or CMYK box re-reads the colour, so errors show at once under the
    /// input.
    /// </summary>
    private void ColorInput_Changed(object sender, TextChangedEventArgs e)
    {
        if (!IsLoaded || _isRestoring)
        {
            return;
        }
        UpdateColorAndPreview();
    }

    /// <summary>
    /// The image settings panel is shown for every layout mode except the numbers-only mode, and
    /// the image–number gap panel only for the modes that combine images with numbers.
    /// </summary>
    private void UpdateParameterVisibility()
    {
        var showImages = ImagesMode.IsChecked == true ||
                         CombinedMode.IsChecked == true ||
                         TripleMode.IsChecked == true ||
                         NumberAboveImageMode.IsChecked == true ||
                         LeftImageRightNumberMode.IsChecked == true ||
                         RightNumberLeftImageMode.IsChecked == true;
        ImageSettingsPanel.Visibility = showImages ? Visibility.Visible : Visibility.Collapsed;
        NumberSettingsPanel.Visibility = Visibility.Visible;
        // The custom font size box is shown only when the selected size item carries the tag
        // "custom".
        CustomFontSizePanel.Visibility = (FontSizeBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "custom"
            ? Visibility.Visible
            : Visibility.Collapsed;
        var showImageGap = CombinedMode.IsChecked == true ||
                           TripleMode.IsChecked == true ||
                           NumberAboveImageMode.IsChecked == true ||
                           LeftImageRightNumberMode.IsChecked == true ||
                           RightNumberLeftImageMode.IsChecked == true;
        GapSettingsPanel.Visibility = showImageGap ? Visibility.Visible : Visibility.Collapsed;
        GapCustomPanel.Visibility = GapCustom.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ItemSpacingPanel.Visibility = Visibility.Visible;
        NumberVerticalCustomPanel.Visibility = NumberVerticalCustom.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        NumberHorizontalCustomPanel.Visibility = NumberHorizontalCustom.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        UpdateColorEditorVisibility();
    }

    /// <summary>
    /// Shows the RGB input panel for the "Rgb" tag and the CMYK panel for the "Cmyk" tag; the named
    /// colours need neither.
    /// </summary>
    private void UpdateColorEditorVisibility()
    {
        var tag = (ColorBox.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        RgbPanel.Visibility = tag == "Rgb" ? Visibility.Visible : Visibility.Collapsed;
        CmykPanel.Visibility = tag == "Cmyk" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// On success stores the colour, updates the swatch and rebuilds; on failure shows the message
    /// and clears the document and preview, so printing and export stay blocked until the colour
    /// input is valid again, while _lastValidColor keeps the previous value.
    /// </summary>
    private void UpdateColorAndPreview()
    {
        try
        {
            _lastValidColor = ReadColor();
            ColorErrorText.Text = "";
            // The swatch uses only the red, green and blue channels of the colour.
            ColorPreview.Background = new SolidColorBrush(Color.FromRgb(_lastValidColor.Red, _lastValidColor.Green, _lastValidColor.Blue));
            RebuildPreview();
        }
        catch (System.Exception exception)
        {
            ColorErrorText.Text = exception.Message;
            _document = null;
            PreviewImage.Source = null;
            StatusText.Text = exception.Message;
        }
    }

    /// <summary>
    /// Recomputes the whole layout from the current lists and controls; any exception from reading
    /// settings, layout or rendering lands in the catch, which blanks the preview and shows the
    /// message in the status bar.
    /// </summary>
    private void RebuildPreview()
    {
        try
        {
            var settings = ReadSettings();
            _document = _layoutEngine.Create(_images, _numbers, settings);
            // Keeps the shown page inside the new document, so being on index 4 when a rebuild
            // yields 3 pages moves the preview to index 2.
            _pageIndex = System.Math.Clamp(_pageIndex, 0, _document.Pages.Count - 1);
            RenderCurrentPage();
            var firstPage = _document.Pages[0];
            // Roll modes report width, height and length in centimetres, so a 1234.5 mm page reads
            // as 123.45CM; other modes report the fixed page size and the page count.
            var paper = LayoutEngine.IsRollPrintMode(_document.Mode)
                ? $"{firstPage.WidthMm:0} × {firstPage.HeightMm:0.##}mm（{firstPage.HeightMm / 10.0:0.##}CM长）"
                : $"{firstPage.WidthMm:0} × {firstPage.HeightMm:0}mm，共{_document.Pages.Count}页";
            // The margin setting is in centimetres, so 0.5 becomes 5 mm; the printable area drops
            // it on both sides, turning a 210 mm width into 200 mm.
            var margin = _document.Settings.PageMarginCm * 10.0;
            StatusText.Text = $"已排版 {_document.ItemCount} 项｜纸张 {paper}｜四边各保留{margin:0.#}mm";
            var printableWidth = firstPage.WidthMm - margin * 2;
            var printableHeight = firstPage.HeightMm - margin * 2;
            PreviewInfoText.Text = $"纸张：{firstPage.WidthMm:0.##}×{firstPage.HeightMm:0.##}mm　有效区域：{printableWidth:0.##}×{printableHeight:0.##}mm　总数量：{_document.ItemCount}";
        }
        catch (System.Exception exception)
        {
            _document = null;
            PreviewImage.Source = null;
            PageText.Text = "0 / 0";
            StatusText.Text = exception.Message;
            PreviewInfoText.Text = "纸张尺寸：—　有效区域：—　总数量：0";
        }
    }

    /// <summary>
    /// Parses the inputs in order and throws InvalidOperationException naming the first bad field;
    /// RebuildPreview shows that message in the status bar.
    /// </summary>
    private LayoutSettings ReadSettings()
    {
        var imageWidth = ParseDouble(WidthBox.Text, "图片宽度");
        if (!int.TryParse(ImageQuantityBox.Text, out var imageQuantity))
        {
            throw new System.InvalidOperationException("请输入正确的图片数量。");
        }
        var numberWidth = ParseDouble(NumberWidthBox.Text, "编号宽度");
        // Radio buttons are tested in a fixed order and the first checked one wins; if none is
        // checked the mode falls back to Images.
        var mode = NumbersMode.IsChecked == true ? LayoutMode.Numbers :
                   RightNumberLeftImageMode.IsChecked == true ? LayoutMode.NumberRightImageLeft :
                   LeftImageRightNumberMode.IsChecked == true ? LayoutMode.ImageLeftNumberRight :
                   NumberAboveImageMode.IsChecked == true ? LayoutMode.NumbersAboveImages :
                   TripleMode.IsChecked == true ? LayoutMode.ImagesWithTextAndNumbers :
                   CombinedMode.IsChecked == true ? LayoutMode.ImagesWithNumbers :
                   LayoutMode.Images;
        var printMode = Roll48Mode.IsChecked == true ? PrintMode.Roll48 :
                        RollMode.IsChecked == true ? PrintMode.Roll50 :
                        A4LandscapeMode.IsChecked == true ? PrintMode.A4Landscape :
                        PrintMode.A4Portrait;
        var alignment = AlignLeft.IsChecked == true ? ContentAlignmentMode.Left :
            AlignRight.IsChecked == true ? ContentAlignmentMode.Right : ContentAlignmentMode.Center;
        // The colour is read only when numbers are drawn; the pure Images mode reuses the last
        // valid colour so an invalid colour entry cannot fail it.
        var color = mode != LayoutMode.Images ? ReadColor() : _lastValidColor;
        // Preset buttons map to 2, 1 or 0.5, with 0.5 the value when neither the 2 nor the 1
        // button is checked; the custom value is parsed without a range check.
        var verticalSpacing = NumberVerticalCustom.IsChecked == true
            ? ParseDouble(NumberVerticalCustomBox.Text, "自定义上下间距")
            : NumberVertical20.IsChecked == true ? 2 : NumberVertical10.IsChecked == true ? 1 : 0.5;
        var horizontalSpacing = NumberHorizontalCustom.IsChecked == true
            ? ParseDouble(NumberHorizontalCustomBox.Text, "编号自定义左右间距")
            : NumberHorizontal20.IsChecked == true ? 2 : NumberHorizontal10.IsChecked == true ? 1 : 0.5;
        // Falls back to FontService.NotoSans when no font item is selected.
        var fontKey = (FontBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? FontService.NotoSans;
        return new LayoutSettings(
            mode,
            imageWidth,
            imageQuantity,
            numberWidth,
            CurrentImageNumberGap(),
            verticalSpacing,
            horizontalSpacing,
            fontKey,
            printMode,
            alignment,
            color,
            MirrorPreviewMode.IsChecked == true,
            300,
            CurrentNumberFontSize(),
            CurrentPageMargin());
    }

    /// <summary>
    /// Maps the selected colour item's tag to a colour; RGB text and CMYK values are parsed and may
    /// throw, and a missing or unknown tag gives black.
    /// </summary>
    private SKColor ReadColor()
    {
        var tag = (ColorBox.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        return tag switch
        {
            "BigRed" => ColorService.BigRed,
            "RoyalBlue" => ColorService.RoyalBlue,
            "Rgb" => ColorService.ParseRgbOrHex(RgbHexBox.Text),
            "Cmyk" => ColorService.FromCmyk(ParseCmyk(CBox.Text), ParseCmyk(MBox.Text), ParseCmyk(YBox.Text), ParseCmyk(KBox.Text)),
            _ => ColorService.Black
        };
    }

    /// <summary>
    /// Parses with the invariant culture, so the decimal separator must be a point; "12.5" is
    /// accepted, while "120", "-1" or non-numeric text throws.
    /// </summary>
    private static double ParseCmyk(string value)
    {
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) || result < 0 || result > 100)
        {
            throw new System.InvalidOperationException("CMYK数值必须在0～100之间。");
        }
        return result;
    }

    /// <summary>
    /// Tries the current culture first and the invariant culture second, so "1.5" is still accepted
    /// where the comma is the decimal mark; no range check is made here.
    /// </summary>
    private static double ParseDouble(string text, string field)
    {
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) &&
            !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            throw new System.InvalidOperationException("请输入正确的" + field + "。");
        }
        return value;
    }

    /// <summary>
    /// Renders the current page, encodes it as PNG and loads that into a frozen BitmapImage; OnLoad
    /// reads the stream fully during EndInit so the using statements can dispose the Skia objects
    /// at the end of the method.
    /// </summary>
    private void RenderCurrentPage()
    {
        if (_document == null)
        {
            return;
        }
        using var bitmap = _renderer.RenderPreview(_document.Pages[_pageIndex], _document.Settings, 1000);
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = data.AsStream();
        var bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
        bitmapImage.BeginInit();
        bitmapImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bitmapImage.StreamSource = stream;
        bitmapImage.EndInit();
        bitmapImage.Freeze();
        PreviewImage.Source = bitmapImage;
        ApplyZoom();
        PageText.Text = $"{_pageIndex + 1} / {_document.Pages.Count}";
    }

    /// <summary>
    /// The selected zoom item's tag is the scale factor; a missing or non-numeric tag gives 0.5.
    /// </summary>
    private void ApplyZoom()
    {
        var tag = (ZoomBox.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        var zoom = double.TryParse(tag, CultureInfo.InvariantCulture, out var value) ? value : 0.5;
        // A LayoutTransform, unlike a RenderTransform, changes the element's layout size, so the
        // surrounding area grows and shrinks with the zoom.
        PreviewImage.LayoutTransform = new System.Windows.Media.ScaleTransform(zoom, zoom);
    }

    /// <summary>
    /// Zoom only rescales the existing bitmap; the page is not rendered again.
    /// </summary>
    private void Zoom_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded)
        {
            ApplyZoom();
        }
    }

    /// <summary>
    /// Steps back one page; does nothing on the first page or without a document.
    /// </summary>
    private void PreviousPage_Click(object sender, RoutedEventArgs e)
    {
        if (_document == null || _pageIndex == 0)
        {
            return;
        }
        _pageIndex--;
        RenderCurrentPage();
    }

    /// <summary>
    /// Steps forward one page; does nothing on the last page or without a document.
    /// </summary>
    private void NextPage_Click(object sender, RoutedEventArgs e)
    {
        if (_document == null || _pageIndex >= _document.Pages.Count - 1)
        {
            return;
        }
        _pageIndex++;
        RenderCurrentPage();
    }



    /// <summary>
    /// Sets panel visibility and builds the first preview, then offers to resume a stored task;
    /// answering No deletes the stored task, and a failed load is reported without deleting it.
    /// </summary>
    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        UpdateParameterVisibility();
        UpdateColorAndPreview();
        if (!_taskStorage.Exists)
        {
            return;
        }
        var continueTask = MessageBox.Show(
            "检测到未完成的暂存任务。\n\n选择“是”继续上次任务；选择“否”新建任务。",
            "云帆智能排版打印系统",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (continueTask == MessageBoxResult.Yes)
        {
            try
            {
                RestoreTask(_taskStorage.Load());
            }
            catch (System.Exception exception)
            {
                ShowError("暂存任务读取失败：" + exception.Message);
            }
        }
        else
        {
            _taskStorage.Clear();
        }
    }

    /// <summary>
    /// Saves the current inputs, asking first when a stored task already exists; text boxes are
    /// stored as raw text so restoring shows them exactly as typed.
    /// </summary>
    private void SaveTask_Click(object sender, RoutedEventArgs e)
    {
        if (_taskStorage.Exists && MessageBox.Show(
            "是否覆盖上一次暂存的排版任务？",
            "暂存任务",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // Middle texts are saved as a separate list aligned by index with the number values;
            // the Current* spacing and font size readers can throw on bad custom input, which is
            // reported as a save failure.
            var task = new StoredTask(
                _images.Select(image => image.Path).ToList(),
                _numbers.Select(number => number.Value).ToList(),
                CurrentLayoutMode(),
                WidthBox.Text,
                ImageQuantityBox.Text,
                NumberWidthBox.Text,
                (ColorBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Black",
                RgbHexBox.Text,
                CBox.Text,
                MBox.Text,
                YBox.Text,
                KBox.Text,
                CurrentImageNumberGap(),
                CurrentPrintMode(),
                CurrentAlignment(),
                MirrorPreviewMode.IsChecked == true,
                CurrentNumberVerticalSpacing(),
                CurrentNumberHorizontalSpacing(),
                CurrentFontKey(),
                _numbers.Select(number => number.MiddleText).ToList(),
                CurrentNumberFontSize(),
                CurrentPageMargin());
            _taskStorage.Save(task);
            StatusText.Text = "任务已暂存到本机：" + TaskStorage.FilePath;
            MessageBox.Show("当前排版任务已暂存。", "云帆", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (System.Exception exception)
        {
            ShowError("暂存失败：" + exception.Message);
        }
    }

    /// <summary>
    /// Rebuilds lists and controls from a stored task; stored image paths that no longer exist are
    /// silently dropped.
    /// </summary>
    private void RestoreTask(StoredTask task)
    {
        if (task == null)
        {
            return;
        }

        // With the flag set, each control change below skips its handler, so the preview is
        // rebuilt once after the finally block.
        _isRestoring = true;
        try
        {
            _images.Clear();
            foreach (var path in task.ImagePaths.Where(File.Exists))
            {
                // An exception from ImageLoader.Inspect leaves this method after the finally
                // block, skipping the refresh below; MainWindow_Loaded shows it as a read failure.
                _images.Add(ImageLoader.Inspect(path));
            }

            _numbers.Clear();
            // If MiddleTexts is null or shorter than Numbers, the entries beyond it get a null
            // middle text.
            _numbers.AddRange(task.Numbers.Select((value, index) => new NumberEntry(
                value,
                task.MiddleTexts != null && index < task.MiddleTexts.Count ? task.MiddleTexts[index] : null)));

            // Every radio button is set explicitly from the stored value; a stored mode that
            // matches none leaves all unchecked, and the mode readers then fall back to Images.
            ImagesMode.IsChecked = task.LayoutMode == LayoutMode.Images;
            CombinedMode.IsChecked = task.LayoutMode == LayoutMode.ImagesWithNumbers;
            TripleMode.IsChecked = task.LayoutMode == LayoutMode.ImagesWithTextAndNumbers;
            NumberAboveImageMode.IsChecked = task.LayoutMode == LayoutMode.NumbersAboveImages;
            NumbersMode.IsChecked = task.LayoutMode == LayoutMode.Numbers;
            LeftImageRightNumberMode.IsChecked = task.LayoutMode == LayoutMode.ImageLeftNumberRight;
            RightNumberLeftImageMode.IsChecked = task.LayoutMode == LayoutMode.NumberRightImageLeft;
            WidthBox.Text = task.ImageWidth;
            ImageQuantityBox.Text = task.ImageQuantity;
            NumberWidthBox.Text = task.NumberWidth;
            SelectColorMode(task.ColorMode);
            RgbHexBox.Text = task.RgbHex;
            CBox.Text = task.Cyan;
            MBox.Text = task.Magenta;
            YBox.Text = task.Yellow;
            KBox.Text = task.Black;
            // A zero or negative stored gap becomes 0.5; a value such as 0.8 checks the custom
            // option and puts "0.8" in its box.
            var imageGap = task.GapCm > 0 ? task.GapCm : 0.5;
            Gap05.IsChecked = imageGap == 0.5;
            Gap10.IsChecked = imageGap == 1;
            GapCustom.IsChecked = imageGap != 0.5 && imageGap != 1;
            GapCustomBox.Text = imageGap.ToString(CultureInfo.InvariantCulture);
            A4PortraitMode.IsChecked = task.PrintMode == PrintMode.A4Portrait;
            A4LandscapeMode.IsChecked = task.PrintMode == PrintMode.A4Landscape;
            RollMode.IsChecked = task.PrintMode == PrintMode.Roll50;
            Roll48Mode.IsChecked = task.PrintMode == PrintMode.Roll48;
            AlignCenter.IsChecked = task.Alignment == ContentAlignmentMode.Center;
            AlignLeft.IsChecked = task.Alignment == ContentAlignmentMode.Left;
            AlignRight.IsChecked = task.Alignment == ContentAlignmentMode.Right;
            MirrorPreviewMode.IsChecked = task.MirrorPreview;
            NormalPreviewMode.IsChecked = !task.MirrorPreview;
            // Any positive vertical spacing is kept. A value that is not a preset selects the
            // custom option.
            var verticalSpacing = task.NumberVerticalSpacingCm > 0 ? task.NumberVerticalSpacingCm : 0.5;
            NumberVertical05.IsChecked = verticalSpacing == 0.5;
            NumberVertical10.IsChecked = verticalSpacing == 1;
            NumberVertical20.IsChecked = verticalSpacing == 2;
            NumberVerticalCustom.IsChecked = verticalSpacing != 0.5 && verticalSpacing != 1 && verticalSpacing != 2;
            NumberVerticalCustomBox.Text = verticalSpacing.ToString(CultureInfo.InvariantCulture);
            // Horizontal spacing is restored the same way.
            var horizontalSpacing = task.NumberHorizontalSpacingCm > 0 ? task.NumberHorizontalSpacingCm : 0.5;
            NumberHorizontal05.IsChecked = horizontalSpacing == 0.5;
            NumberHorizontal10.IsChecked = horizontalSpacing == 1;
            NumberHorizontal20.IsChecked = horizontalSpacing == 2;
            NumberHorizontalCustom.IsChecked = horizontalSpacing != 0.5 && horizontalSpacing != 1 && horizontalSpacing != 2;
            NumberHorizontalCustomBox.Text = horizontalSpacing.ToString(CultureInfo.InvariantCulture);
            // SelectFont and SelectFontSize fall back to the first item when the stored key or
            // size has no usable match.
            SelectFont(task.NumberFontKey);
            SelectFontSize(task.NumberFontSizePt);
            // Only two margins exist: a stored value within 0.001 of 1 restores 1.0 and anything
            // else, such as 0.7, restores 0.5.
            var margin = System.Math.Abs(task.PageMarginCm - 1) < 0.001 ? 1.0 : 0.5;
            PageMargin05.IsChecked = margin == 0.5;
            PageMargin10.IsChecked = margin == 1.0;
        }
        finally
        {
            // Reset in finally so an exception during restore does not leave the change handlers
            // muted.
            _isRestoring = false;
        }

        // One refresh and one rebuild after all controls are set.
        RefreshLists();
        UpdateParameterVisibility();
        UpdateColorAndPreview();
        StatusText.Text = "已继续上一次暂存任务。";
    }

    /// <summary>
    /// Selects the colour item whose tag matches; an unknown tag selects the third item.
    /// </summary>
    private void SelectColorMode(string tag)
    {
        foreach (var item in ColorBox.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag?.ToString() == tag)
            {
                ColorBox.SelectedItem = item;
                return;
            }
        }
        ColorBox.SelectedIndex = 2;
    }

    /// <summary>
    /// Selects the matching font only when its item is enabled, meaning the font is installed;
    /// otherwise the first item is chosen.
    /// </summary>
    private void SelectFont(string key)
    {
        foreach (var item in FontBox.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag?.ToString() == key && item.IsEnabled)
            {
                FontBox.SelectedItem = item;
                return;
            }
        }
        FontBox.SelectedIndex = 0;
    }

    /// <summary>
    /// A preset is matched when its numeric tag is within 0.001 of the stored size; otherwise a
    /// positive size goes into the custom box, 13.456 becoming "13.46", and zero or below selects
    /// the first item.
    /// </summary>
    private void SelectFontSize(double fontSizePt)
    {
        foreach (var item in FontSizeBox.Items.OfType<ComboBoxItem>())
        {
            if (double.TryParse(item.Tag?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var size) &&
                System.Math.Abs(size - fontSizePt) <= 0.001)
            {
                FontSizeBox.SelectedItem = item;
                return;
            }
        }

        if (fontSizePt > 0)
        {
            CustomFontSizeBox.Text = fontSizePt.ToString("0.##", CultureInfo.InvariantCulture);
            // First throws InvalidOperationException when no item carries the "custom" tag.
            FontSizeBox.SelectedItem = FontSizeBox.Items.OfType<ComboBoxItem>()
                .First(item => item.Tag?.ToString() == "custom");
        }
        else
        {
            FontSizeBox.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Same radio order and Images fallback as the mode chosen in ReadSettings, so a saved task
    /// records the mode that was laid out.
    /// </summary>
    private LayoutMode CurrentLayoutMode() => NumbersMode.IsChecked == true ? LayoutMode.Numbers :
        RightNumberLeftImageMode.IsChecked == true ? LayoutMode.NumberRightImageLeft :
        LeftImageRightNumberMode.IsChecked == true ? LayoutMode.ImageLeftNumberRight :
        NumberAboveImageMode.IsChecked == true ? LayoutMode.NumbersAboveImages :
        TripleMode.IsChecked == true ? LayoutMode.ImagesWithTextAndNumbers :
        CombinedMode.IsChecked == true ? LayoutMode.ImagesWithNumbers : LayoutMode.Images;

    /// <summary>
    /// Roll48 is tested first, then Roll50 and A4 landscape, with A4 portrait as the fallback.
    /// </summary>
    private PrintMode CurrentPrintMode() => Roll48Mode.IsChecked == true ? PrintMode.Roll48 :
        RollMode.IsChecked == true ? PrintMode.Roll50 :
        A4LandscapeMode.IsChecked == true ? PrintMode.A4Landscape : PrintMode.A4Portrait;

    private ContentAlignmentMode CurrentAlignment() => AlignLeft.IsChecked == true ? ContentAlignmentMode.Left :
        AlignRight.IsChecked == true ? ContentAlignmentMode.Right : ContentAlignmentMode.Center;

    private double CurrentNumberVerticalSpacing() => NumberVerticalCustom.IsChecked == true
        ? ParseDouble(NumberVerticalCustomBox.Text, "自定义上下间距")
        : NumberVertical20.IsChecked == true ? 2 : NumberVertical10.IsChecked == true ? 1 : 0.5;

    /// <summary>
    /// Gap between image and number: custom text when chosen, otherwise 1 for the 10 button and 0.5
    /// in every other case.
    /// </summary>
    private double CurrentImageNumberGap() => GapCustom.IsChecked == true
        ? ParseDouble(GapCustomBox.Text, "图片与编号自定义间距")
        : Gap10.IsChecked == true ? 1 : 0.5;

    private double CurrentNumberHorizontalSpacing() => NumberHorizontalCustom.IsChecked == true
        ? ParseDouble(NumberHorizontalCustomBox.Text, "编号自定义左右间距")
        : NumberHorizontal20.IsChecked == true ? 2 : NumberHorizontal10.IsChecked == true ? 1 : 0.5;

    private string CurrentFontKey() => (FontBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? FontService.NotoSans;

    /// <summary>
    /// A custom size must be above 0 and at most 1000 pt; a preset tag is parsed as the size, and a
    /// non-numeric tag yields 0, which SelectFontSize maps back to the first item.
    /// </summary>
    private double CurrentNumberFontSize()
    {
        var tag = (FontSizeBox.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        if (tag == "custom")
        {
            var value = ParseDouble(CustomFontSizeBox.Text, "自定义字号");
            if (value <= 0 || value > 1000)
            {
                throw new System.InvalidOperationException("自定义字号必须大于0且不超过1000pt。");
            }
            return value;
        }
        return double.TryParse(tag, NumberStyles.Float, CultureInfo.InvariantCulture, out var size) ? size : 0;
    }

    /// <summary>
    /// Page margin is 1.0 when the 10 button is checked and 0.5 otherwise, matching the two values
    /// RestoreTask can restore.
    /// </summary>
    private double CurrentPageMargin() => PageMargin10.IsChecked == true ? 1.0 : 0.5;

    /// <summary>
    /// Sends the current document to PrintService; errors are shown and the status bar is left
    /// unchanged.
    /// </summary>
    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (_document == null)
        {
            ShowError("请先生成有效排版。");
            return;
        }
        try
        {
            _printService.Print(_document);
            StatusText.Text = "打印任务已按100%实际尺寸发送。";
        }
        catch (System.Exception exception)
        {
            ShowError(exception.Message);
        }
    }

    /// <summary>
    /// async void is needed for an event handler; ExportAsync catches its own exceptions, so none
    /// escape here.
    /// </summary>
    private async void ExportJpg_Click(object sender, RoutedEventArgs e)
    {
        await ExportAsync(ExportFormat.Jpeg);
    }

    private async void ExportTiff_Click(object sender, RoutedEventArgs e)
    {
        await ExportAsync(ExportFormat.Tiff);
    }

    /// <summary>
    /// A4 modes export one file per page into a chosen folder, roll modes a single file; the export
    /// runs on a worker thread while a status line counts down an estimate and the print and export
    /// buttons are disabled.
    /// </summary>
    private async Task ExportAsync(ExportFormat format)
    {
        if (_document == null)
        {
            ShowError("请先生成有效排版。");
            return;
        }
        System.Windows.Threading.DispatcherTimer? countdownTimer = null;
        try
        {
            string target;
            if (!LayoutEngine.IsRollPrintMode(_document.Mode))
            {
                var dialog = new Microsoft.Win32.OpenFolderDialog
                {
                    Title = "选择A4分页输出文件夹"
                };
                if (dialog.ShowDialog() != true)
                {
                    return;
                }
                target = dialog.FolderName;
            }
            else
            {
                var extension = format == ExportFormat.Jpeg ? ".jpg" : ".tif";
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = format == ExportFormat.Jpeg ? "JPG图片 (*.jpg)|*.jpg" : "TIF图片 (*.tif)|*.tif",
                    FileName = "ELVAVIO_PRINT" + extension
                };
                if (dialog.ShowDialog() != true)
                {
                    return;
                }
                target = dialog.FileName;
            }

            SetOutputControlsEnabled(false);
            // Local copy so a rebuild on the UI thread during the export cannot change the
            // document being written.
            var document = _document;
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var currentPercent = 0;
            var currentMessage = "正在准备导出";
            // First estimate before any progress arrives: 4 seconds per page for TIFF and 2 for
            // JPEG, at least 3, so 5 TIFF pages give 20 seconds.
            var initialSeconds = System.Math.Max(3, document.Pages.Count * (format == ExportFormat.Tiff ? 4 : 2));

            void UpdateStatus()
            {
                // Once progress is above zero the time is extrapolated, so 10 seconds at 25% gives
                // 10 × 75 / 25 = 30 seconds; before that the first estimate counts down and stops
                // at 1.
                var remaining = currentPercent > 0
                    ? (int)System.Math.Ceiling(stopwatch.Elapsed.TotalSeconds * (100 - currentPercent) / currentPercent)
                    : System.Math.Max(1, initialSeconds - (int)stopwatch.Elapsed.TotalSeconds);
                StatusText.Text = $"{currentMessage}：{currentPercent}% · 预计剩余 {System.Math.Max(0, remaining)} 秒";
            }

            UpdateStatus();
            // Ticks every second on the UI thread so the estimate keeps moving between progress
            // reports.
            countdownTimer = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromSeconds(1) };
            countdownTimer.Tick += (_, _) => UpdateStatus();
            countdownTimer.Start();

            // Progress<T> created on the UI thread runs its callback there, so the captured
            // variables and StatusText are only touched on that thread.
            var progress = new System.Progress<ExportProgress>(value =>
            {
                currentPercent = value.Percent;
                currentMessage = value.Message;
                UpdateStatus();
            });
            // Export runs on the thread pool so the window stays responsive; its exceptions
            // surface at this await and reach the catch below.
            await Task.Run(() => _renderer.Export(document, target, format, progress));
            countdownTimer.Stop();
            StatusText.Text = "导出完成：" + target;
            var autoOpened = TryOpenExportLocation(target);
            ShowExportResult(target, autoOpened);
        }
        catch (System.Exception exception)
        {
            ShowError(exception.Message);
        }
        finally
        {
            // Stopping again here covers the error paths; stopping an already stopped timer does
            // nothing.
            countdownTimer?.Stop();
            SetOutputControlsEnabled(true);
        }
    }

    /// <summary>
    /// Opens Explorer at an export: a folder target opens that folder, a file target opens its
    /// folder with the file selected; returns false when the folder is missing or starting Explorer
    /// throws.
    /// </summary>
    private static bool TryOpenExportLocation(string target)
    {
        try
        {
            var folder = Directory.Exists(target) ? target : Path.GetDirectoryName(target);
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                return false;
            }

            string arguments;
            if (File.Exists(target))
            {
                // /select, opens the folder and highlights the exported file.
                arguments = "/select,\"" + target + "\"";
            }
            else
            {
                arguments = "\"" + folder + "\"";
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = arguments,
                UseShellExecute = true
            });
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Modal window showing where the export went, with buttons to open the folder, copy the path
    /// or close.
    /// </summary>
    private void ShowExportResult(string target, bool autoOpened)
    {
        // A folder target is shown as is; a file target shows its parent folder, or the target
        // itself when it has no parent.
        var folder = Directory.Exists(target) ? target : Path.GetDirectoryName(target) ?? target;
        var dialog = new Window
        {
            Owner = this,
            Title = "导出完成",
            Width = 570,
            Height = 290,
            MinWidth = 520,
            MinHeight = 260,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.CanMinimize,
            Background = Brushes.White
        };

        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock
        {
            Text = "✓ JPG / TIF 文件已成功导出",
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(18, 107, 84))
        });
        panel.Children.Add(new TextBlock
        {
            Text = autoOpened
                ? "已自动打开文件所在位置。此窗口会保留，方便您再次打开或复制路径。"
                : "系统未能自动弹出资源管理器，请点击下方“打开文件夹”或复制路径。",
            Margin = new Thickness(0, 10, 0, 8),
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(70, 83, 79))
        });
        panel.Children.Add(new TextBlock { Text = "文件存放位置", FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBox
        {
            Text = folder,
            IsReadOnly = true,
            Margin = new Thickness(0, 5, 0, 14),
            Padding = new Thickness(8),
            ToolTip = folder
        });

        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var openButton = new Button { Content = "打开文件夹", MinWidth = 110, Padding = new Thickness(14, 7, 14, 7) };
        openButton.Click += (_, _) =>
        {
            if (!TryOpenExportLocation(target))
            {
                MessageBox.Show("无法自动打开文件夹，请复制下面的路径手动打开：\n" + folder, "云帆", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        };
        var copyButton = new Button { Content = "复制路径", MinWidth = 96, Padding = new Thickness(14, 7, 14, 7) };
        copyButton.Click += (_, _) =>
        {
            // Copies the folder path, not the file path, matching the text box above.
            System.Windows.Clipboard.SetText(folder);
            StatusText.Text = "已复制导出路径：" + folder;
        };
        var closeButton = new Button { Content = "关闭", MinWidth = 82, Padding = new Thickness(14, 7, 14, 7) };
        closeButton.Click += (_, _) => dialog.Close();
        buttons.Children.Add(openButton);
        buttons.Children.Add(copyButton);
        buttons.Children.Add(closeButton);
        panel.Children.Add(buttons);
        dialog.Content = panel;
        // ShowDialog blocks until the window is closed; with Owner set, it is centred on and kept
        // above the main window.
        dialog.ShowDialog();
    }

    /// <summary>
    /// Only the print and export buttons are toggled; settings stay editable during an export.
    /// </summary>
    private void SetOutputControlsEnabled(bool enabled)
    {
        PrintButton.IsEnabled = enabled;
        ExportJpgButton.IsEnabled = enabled;
        ExportTiffButton.IsEnabled = enabled;
    }

    /// <summary>
    /// Puts the message in the status bar and also shows it in a warning box.
    /// </summary>
    private void ShowError(string message)
    {
        StatusText.Text = message;
        MessageBox.Show(message, "云帆", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}

internal static class ComboBoxItemExtensions
{
    /// <summary>
    /// Sets the TextSearch.Text attached property so ComboBox keyboard search matches the given
    /// text instead of the item's content, and returns the same item so it can be used inline.
    /// </summary>
    public static ComboBoxItem WithSearchText(this ComboBoxItem item, string text)
    {
        System.Windows.Controls.TextSearch.SetText(item, text);
        return item;
    }
}
