// Stand-in for the SharpVectors SVG library (SharpVectors.Converters, SharpVectors.Renderers.Wpf),
// which is not served here. It holds only the members the frontend calls and reads plain SVG into a
// DrawingGroup: svg, g and a containers with transforms and opacity; path, rect, circle, ellipse,
// line, polyline and polygon; fill, stroke and their opacities, fill-rule, stroke caps and joins,
// from attributes or a style attribute. Text, gradients, patterns, use, style sheets, masks and
// clip paths are not drawn.
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;
using SharpVectors.Renderers.Wpf;

namespace SharpVectors.Renderers.Wpf
{
    /// <summary>Settings the frontend sets; the stand-in draws no text, so neither changes its output.</summary>
    public sealed class WpfDrawingSettings
    {
        public bool IncludeRuntime { get; set; }
        public bool TextAsGeometry { get; set; }
    }
}

namespace SharpVectors.Converters
{
    public sealed class FileSvgReader : IDisposable
    {
        // Properties a child takes from its parent unless it sets its own.
        private static readonly string[] inherited_names = ["fill", "fill-opacity", "fill-rule", "stroke", "stroke-opacity", "stroke-width", "stroke-linecap", "stroke-linejoin"];

        public FileSvgReader(WpfDrawingSettings settings, bool isEmbedded) { }

        public DrawingGroup Read(string path)
        {
            // DTDs are prohibited and no resolver is set, so reading cannot pull in external entities.
            using var reader = XmlReader.Create(path, new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            var drawing = new DrawingGroup();
            if (XDocument.Load(reader).Root is XElement root) Add(drawing, root, new Dictionary<string, string> { ["fill"] = "black", ["stroke"] = "none", ["stroke-width"] = "1" });
            return drawing;
        }

        public void Dispose() { }

        private static void Add(DrawingGroup parent, XElement element, Dictionary<string, string> inherited)
        {
            // Presentation attributes first, then the style attribute, which wins over them.
            var own = new Dictionary<string, string>();
            foreach (var attribute in element.Attributes()) own[attribute.Name.LocalName] = attribute.Value.Trim();
            foreach (var declaration in ((string?)element.Attribute("style") ?? "").Split(';'))
                if (declaration.Split(':', 2) is [var name, var value]) own[name.Trim()] = value.Trim();
            var paint = new Dictionary<string, string>(inherited);
            foreach (var name in inherited_names) if (own.TryGetValue(name, out var value) && value != "inherit") paint[name] = value;
            var group = new DrawingGroup();
            if (own.TryGetValue("transform", out var transform)) group.Transform = new MatrixTransform(Transform(transform));
            if (own.TryGetValue("opacity", out var opacity)) group.Opacity = Number(opacity);
            if (element.Name.LocalName is "svg" or "g" or "a")
                foreach (var child in element.Elements()) Add(group, child, paint);
            else if (Shape(element.Name.LocalName, own, paint) is Geometry geometry)
            {
                var fill = Paint(paint["fill"], paint.GetValueOrDefault("fill-opacity"));
                var stroke = Paint(paint["stroke"], paint.GetValueOrDefault("stroke-opacity"));
                Pen? pen = stroke is null || Number(paint["stroke-width"]) <= 0 ? null : new Pen(stroke, Number(paint["stroke-width"]))
                {
                    StartLineCap = Cap(paint.GetValueOrDefault("stroke-linecap")), EndLineCap = Cap(paint.GetValueOrDefault("stroke-linecap")),
                    LineJoin = paint.GetValueOrDefault("stroke-linejoin") switch { "round" => PenLineJoin.Round, "bevel" => PenLineJoin.Bevel, _ => PenLineJoin.Miter },
                };
                if (fill is not null || pen is not null) group.Children.Add(new GeometryDrawing(fill, pen, geometry));
            }
            else return;
            parent.Children.Add(group);
        }

        private static Geometry? Shape(string name, Dictionary<string, string> own, Dictionary<string, string> paint)
        {
            double Get(string key) => own.TryGetValue(key, out var value) ? Number(value) : 0;
            // An rx or ry given alone applies to both corners' radii, as in SVG.
            double rx = own.ContainsKey("rx") ? Get("rx") : Get("ry"), ry = own.ContainsKey("ry") ? Get("ry") : Get("rx");
            return name switch
            {
                // WPF's path markup takes SVG path data; F0/F1 sets the even-odd or nonzero fill rule.
                "path" when own.TryGetValue("d", out var data) && data.Length > 0 => Geometry.Parse((paint.GetValueOrDefault("fill-rule") == "evenodd" ? "F0 " : "F1 ") + data),
                "rect" when Get("width") > 0 && Get("height") > 0 => new RectangleGeometry(new Rect(Get("x"), Get("y"), Get("width"), Get("height")), rx, ry),
                "circle" => new EllipseGeometry(new Point(Get("cx"), Get("cy")), Get("r"), Get("r")),
                "ellipse" => new EllipseGeometry(new Point(Get("cx"), Get("cy")), rx, ry),
                "line" => new LineGeometry(new Point(Get("x1"), Get("y1")), new Point(Get("x2"), Get("y2"))),
                "polyline" or "polygon" => Polyline(own.GetValueOrDefault("points", ""), name == "polygon", paint.GetValueOrDefault("fill-rule") == "evenodd"),
                _ => null,
            };
        }

        private static Geometry? Polyline(string points, bool closed, bool even_odd)
        {
            var values = Numbers(points);
            if (values.Length < 4) return null;
            var figure = new PathFigure { StartPoint = new Point(values[0], values[1]), IsClosed = closed };
            var segment = new PolyLineSegment();
            for (int index = 2; index + 1 < values.Length; index += 2) segment.Points.Add(new Point(values[index], values[index + 1]));
            figure.Segments.Add(segment);
            return new PathGeometry([figure]) { FillRule = even_odd ? FillRule.EvenOdd : FillRule.Nonzero };
        }

        // Functions apply right to left, as SVG reads "translate(…) scale(…)": scale first, then translate.
        private static Matrix Transform(string text)
        {
            var result = Matrix.Identity;
            foreach (Match function in Regex.Matches(text, @"(\w+)\s*\(([^)]*)\)"))
            {
                var a = Numbers(function.Groups[2].Value);
                double At(int index, double fallback) => index < a.Length ? a[index] : fallback;
                var matrix = Matrix.Identity;
                switch (function.Groups[1].Value)
                {
                    case "matrix" when a.Length == 6: matrix = new Matrix(a[0], a[1], a[2], a[3], a[4], a[5]); break;
                    case "translate": matrix.Translate(At(0, 0), At(1, 0)); break;
                    case "scale": matrix.Scale(At(0, 1), At(1, At(0, 1))); break;
                    case "rotate": matrix.RotateAt(At(0, 0), At(1, 0), At(2, 0)); break;
                    case "skewX": matrix.Skew(At(0, 0), 0); break;
                    case "skewY": matrix.Skew(0, At(0, 0)); break;
                }
                result = Matrix.Multiply(matrix, result);
            }
            return result;
        }

        // "none", url(...) references and unknown names give no brush, so nothing is painted.
        private static Brush? Paint(string value, string? opacity)
        {
            Color color;
            var rgb = Regex.Match(value, @"^rgb\(\s*([\d.]+)\s*,\s*([\d.]+)\s*,\s*([\d.]+)\s*\)$");
            if (rgb.Success) color = Color.FromRgb((byte)Math.Clamp(Number(rgb.Groups[1].Value), 0, 255), (byte)Math.Clamp(Number(rgb.Groups[2].Value), 0, 255), (byte)Math.Clamp(Number(rgb.Groups[3].Value), 0, 255));
            else if (value == "currentColor") color = Colors.Black;
            else if (value is "none" or "transparent" || value.StartsWith("url(", StringComparison.Ordinal)) return null;
            else
                try { color = (Color)ColorConverter.ConvertFromString(value); }
                catch (FormatException) { return null; }
            var brush = new SolidColorBrush(color) { Opacity = opacity is null ? 1 : Number(opacity) };
            brush.Freeze();
            return brush;
        }

        private static PenLineCap Cap(string? value) => value switch { "round" => PenLineCap.Round, "square" => PenLineCap.Square, _ => PenLineCap.Flat };

        // Plain numbers and px lengths; anything else counts as 0.
        private static double Number(string value) =>
            double.TryParse(value.Trim().Replace("px", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : 0;

        private static double[] Numbers(string text) =>
            Regex.Matches(text, @"[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?").Select(match => double.Parse(match.Value, CultureInfo.InvariantCulture)).ToArray();
    }
}
