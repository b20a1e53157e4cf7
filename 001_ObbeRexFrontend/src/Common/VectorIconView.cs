/*
 * Turns short asset keys into WPF images loaded from the app's frontend folder. It prefers an SVG
 * beside any named file and caches each decoded source by full path. Keys starting with icon_, and
 * the website logo when text is light, are recoloured with the current TextBrush. SVGs become
 * frozen drawings clipped to their viewBox. ArtworkViewport shows such a source as a Border
 * background and, for vector drawings, swaps in a bitmap rendered at the control's device-pixel
 * size on load, resize and DPI change.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;

namespace ObbeRex.Frontend.Common;

public static class VectorIconView
{
    /// <summary>
    /// Keyed by resolved full path rather than by name, so keys that lead to one file share one
    /// decoded source. Entries are never removed, and recoloured images are not stored here.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> image_cache = [];

    /// <summary>
    /// Maps keys to paths under the frontend folder; a key not listed falls back to
    /// common/assets/&lt;key&gt;.svg.
    /// </summary>
    private static readonly Dictionary<string, string> files = new()
    {
        ["website_logo"] = "common/assets/website_logo.png",
        ["login_character"] = "login/assets/login_character.svg",
        ["profile_default"] = "account/assets/profile_default.svg",
        ["social_google"] = "login/assets/login_google.png",
        ["social_kakao"] = "login/assets/login_kakao.png",
        ["social_naver"] = "login/assets/login_naver.png",
        ["agent"] = "landing_page/assets/experience_minecraft.svg",
        ["project"] = "landing_page/assets/experience_class_d.svg",
        ["community"] = "landing_page/assets/experience_community.svg",
        ["worksheet"] = "torroza_project/curriculum/assets/project_worksheet_cover.svg",
        ["minecraft-build"] = "torroza_agent/academy/assets/academy_minecraft.svg",
        ["torroza-project"] = "torroza_agent/academy/assets/academy_torroza_project.svg",
        ["data-library-rank"] = "torroza_agent/academy/assets/academy_data_library.svg",
        ["data-before-sharing"] = "torroza_agent/academy/assets/academy_data_before_sharing.svg",
        ["data-number-traps"] = "torroza_agent/academy/assets/academy_data_number_traps.svg",
        ["data-one-number"] = "torroza_agent/academy/assets/academy_data_one_number.svg",
        ["neon-breakout"] = "torroza_agent/academy/assets/academy_neon_breakout.svg",
        ["space-dodger"] = "torroza_agent/academy/assets/academy_space_dodger.svg",
    };

    public static Image Create(string name, double height)
    {
        var relative = files.GetValueOrDefault(name, $"common/assets/{name}.svg");
        var path = Path.Combine(AppContext.BaseDirectory, "ObbeRex/frontend", relative);
        // A .svg with the same stem wins over the mapped file, so social_google loads
        // login/assets/login_google.svg whenever that file exists.
        var svg = Path.ChangeExtension(path, ".svg");
        if (File.Exists(svg))
            path = svg;
        // A missing file yields an Image with no Source, still sized and tooltipped with the key,
        // so layout keeps its height.
        if (!File.Exists(path))
            return new() { Height = height, ToolTip = name, Stretch = Stretch.Uniform };
        if (!image_cache.TryGetValue(path, out var source))
        {
            if (Path.GetExtension(path).Equals(".svg", StringComparison.OrdinalIgnoreCase))
            {
                source = WpfDrawingImage(path);
            }
            else
            {
                BitmapImage bitmap = new();
                bitmap.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open
                // afterwards; Freeze lets the cached bitmap be shared.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new(path);
                bitmap.EndInit();
                bitmap.Freeze();
                source = bitmap;
            }
            image_cache[path] = source;
        }
        // Recolouring applies to every icon_ key, and to the logo only when TextBrush's red
        // channel exceeds 200. TextBrush is read as a SolidColorBrush here.
        if (name.StartsWith("icon_", StringComparison.Ordinal)
            || (name == "website_logo" && ((SolidColorBrush)Application.Current.Resources["TextBrush"]).Color.R > 200))
        {
            // The source serves as an opacity mask over a TextBrush-filled rectangle of the
            // source's size, so only its alpha survives and each visible pixel takes the text
            // colour. Math.Max(1, ...) keeps the rectangle non-empty for a zero-sized source. The
            // result is rebuilt on each call and reflects TextBrush at that moment.
            DrawingGroup drawing = new()
            {
                OpacityMask = new ImageBrush(source) { Stretch = Stretch.Fill },
            };
            drawing.Children.Add(new GeometryDrawing((Brush)Application.Current.Resources["TextBrush"],
                                                     null,
                                                     new RectangleGeometry(new(0, 0,
                                                                               Math.Max(1, source.Width),
                                                                               Math.Max(1, source.Height)))));
            drawing.Freeze();
            DrawingImage drawing_image = new(drawing);
            drawing_image.Freeze();
            source = drawing_image;
        }
        return new()
        {
            Source = source,
            Height = height,
            Stretch = Stretch.Uniform,
            Margin = new(0),
        };
    }

    public static Border create_artwork_viewport(string name, double height, bool fill_viewport = false)
    {
        // Only the Source is kept, and NaN leaves this throwaway Image's height unset. A missing
        // file gives a null source.
        var icon = Create(name, double.NaN);
        return new ArtworkViewport(icon.Source, fill_viewport)
        {
            Height = height,
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            SnapsToDevicePixels = true,
        };
    }

    /// <summary>
    /// The file is read twice: SharpVectors builds the drawing, and a separate XML pass with DTDs
    /// prohibited and no resolver reads only the root viewBox attribute.
    /// </summary>
    private static DrawingImage WpfDrawingImage(string path)
    {
        var settings = new WpfDrawingSettings
        {
            IncludeRuntime = false,
            TextAsGeometry = true,
        };
        using FileSvgReader reader = new(settings, false);
        var drawing = reader.Read(path);
        using var document_reader = System.Xml.XmlReader.Create(path, new() { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null });
        var values = ((string?)System.Xml.Linq.XDocument.Load(document_reader).Root?.Attribute("viewBox") ?? "")
                     .Split([' ', ',', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        var view_box_drawing = drawing;
        // The viewBox is applied only when it has four finite numbers with positive width and
        // height; otherwise the drawing's own content bounds set the image size. For viewBox "0 0
        // 100 50" the box is Rect(0, 0, 100, 50).
        if (values.Length == 4)
        {
            var numbers = values.Select(value => double.Parse(value, CultureInfo.InvariantCulture)).ToArray();
            if (numbers.All(double.IsFinite) && numbers[2] > 0 && numbers[3] > 0)
            {
                Rect view_box = new(numbers[0], numbers[1], numbers[2], numbers[3]);
                view_box_drawing = new() { ClipGeometry = new RectangleGeometry(view_box) };
                // The transparent rectangle stretches the group's bounds to the full view box, so
                // empty margins count toward the image size, while ClipGeometry trims anything
                // drawn outside it.
                view_box_drawing.Children.Add(new GeometryDrawing(Brushes.Transparent,
                                                                  null,
                                                                  new RectangleGeometry(view_box)));
                view_box_drawing.Children.Add(drawing);
            }
        }
        view_box_drawing.Freeze();
        DrawingImage image = new(view_box_drawing);
        image.Freeze();
        return image;
    }
}

/// <summary>
/// Border that paints artwork as its background. DrawingImage sources are replaced by a bitmap
/// rendered at the current device-pixel size, while bitmap sources keep the original brush.
/// </summary>
internal sealed class ArtworkViewport : Border
{
    private readonly ImageBrush original_artwork_brush;
    /// <summary>
    /// Size and DPI of the bitmap now in Background; a zero width means no bitmap is in use.
    /// </summary>
    private int cached_pixel_width, cached_pixel_height;
    private double cached_dpi_x, cached_dpi_y;

    public ArtworkViewport(ImageSource artwork_source, bool fill_viewport)
    {
        original_artwork_brush = new ImageBrush(artwork_source)
        {
            Stretch = fill_viewport ? Stretch.UniformToFill : Stretch.Uniform,
            AlignmentX = AlignmentX.Center,
            AlignmentY = AlignmentY.Center,
        };
        original_artwork_brush.Freeze();
        Background = original_artwork_brush;
        Loaded += (_, _) => artwork_bitmap_refresh();
        SizeChanged += (_, _) => artwork_bitmap_refresh();
        // Unloading restores the vector brush and zeroes the cached size, so the next Loaded
        // renders again even if nothing else changed.
        Unloaded += (_, _) =>
        {
            Background = original_artwork_brush;
            cached_pixel_width = cached_pixel_height = 0;
        };
    }

    protected override void OnDpiChanged(DpiScale old_dpi, DpiScale new_dpi)
    {
        base.OnDpiChanged(old_dpi, new_dpi);
        artwork_bitmap_refresh();
    }

    private void artwork_bitmap_refresh()
    {
        if (!IsLoaded
            || original_artwork_brush.ImageSource is not DrawingImage
            || ActualWidth <= 0
            || ActualHeight <= 0)
        {
            return;
        }
        var dpi = VisualTreeHelper.GetDpi(this);
        var physical_width = Math.Ceiling(ActualWidth * dpi.DpiScaleX);
        var physical_height = Math.Ceiling(ActualHeight * dpi.DpiScaleY);
        // Caps the bitmap at 4096 pixels per side and 4,194,304 pixels in area, and never scales
        // up. Example: 3000×2000 device pixels gives min(1, 1.365, 0.836) = 0.836, so the bitmap
        // is 2508×1672.
        var budget_factor = Math.Min(1, Math.Min(4096 / Math.Max(physical_width, physical_height),
                                                 Math.Sqrt(4194304 / (physical_width * physical_height))));
        var pixel_width = Math.Max(1, (int)(physical_width * budget_factor));
        var pixel_height = Math.Max(1, (int)(physical_height * budget_factor));
        // The DPI makes the bitmap span exactly ActualWidth×ActualHeight units. With ActualWidth
        // 1500 and 2508 pixels, 96·2508/1500 ≈ 160.5 dpi, and 2508 pixels at that DPI cover 1500
        // units.
        var dpi_x = 96 * pixel_width / ActualWidth;
        var dpi_y = 96 * pixel_height / ActualHeight;
        // Rendering is skipped when the pixel size matches and both DPI values differ by less than
        // 0.01.
        if (pixel_width == cached_pixel_width
            && pixel_height == cached_pixel_height
            && Math.Abs(dpi_x - cached_dpi_x) < 0.01
            && Math.Abs(dpi_y - cached_dpi_y) < 0.01)
        {
            return;
        }
        // The original brush is drawn into the control's box once, which bakes in its Uniform or
        // UniformToFill stretch and centring. The bitmap brush therefore only needs Fill.
        DrawingVisual visual = new();
        using (var context = visual.RenderOpen())
            context.DrawRectangle(original_artwork_brush, null, new(0, 0, ActualWidth, ActualHeight));
        RenderTargetBitmap bitmap = new(pixel_width, pixel_height, dpi_x, dpi_y, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        ImageBrush fixed_resolution_brush = new(bitmap) { Stretch = Stretch.Fill };
        fixed_resolution_brush.Freeze();
        Background = fixed_resolution_brush;
        cached_pixel_width = pixel_width;
        cached_pixel_height = pixel_height;
        cached_dpi_x = dpi_x;
        cached_dpi_y = dpi_y;
    }
}
