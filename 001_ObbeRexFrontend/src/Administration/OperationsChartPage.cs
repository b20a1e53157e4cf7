/*
 * Draws the operations statistics charts on a canvas and hosts an expanded chart in its own page.
 * The chart turns each metric point into a value according to a style string ("percent", "pie",
 * "horizontal", "line", or anything else for vertical bars). It then rebuilds all of its shapes
 * whenever it loads or is resized. Pie values and legend values are the point value divided by 60
 * and labelled as minutes. The legend colours slices by point index, so its swatches match the
 * pie. The page checks read permission first, then adds the chart, a legend for pie charts and a
 * collapsible text list of the same numbers.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using ObbeRex.Frontend.App;
using ObbeRex.Frontend.Common;
namespace ObbeRex.Frontend.Administration;
public sealed class OperationsMetricChart : Canvas
{
    /// <summary>
    /// Slice and swatch colours are picked by point index modulo this length, so after ten points
    /// the colours repeat.
    /// </summary>
    static readonly Color[] chart_colors = [
        Color.FromRgb(22,136,255), Color.FromRgb(52,190,92), Color.FromRgb(255,146,36),
        Color.FromRgb(183,61,216), Color.FromRgb(245,63,99), Color.FromRgb(51,180,194),
        Color.FromRgb(255,200,25), Color.FromRgb(35,180,220), Color.FromRgb(108,82,245), Color.FromRgb(175,125,86)];
    readonly IReadOnlyList<OperationsMetricPoint> metric_points;
    readonly string chart_style;
    readonly bool english;
    readonly bool expanded_chart;
    readonly Brush chart_brush = new SolidColorBrush(Color.FromRgb(22,136,255));
    public OperationsMetricChart(IReadOnlyList<OperationsMetricPoint> points, string style, bool is_english, bool expanded = false)
    {
        (metric_points, chart_style, english, expanded_chart) = (points, style, is_english, expanded);
        // Horizontal charts grow with the data: each row takes 48 units plus 35 of padding, e.g. 5
        // points give 275, which is above the 220 minimum but below the expanded minimum of 300.
        Height = style=="horizontal" ? Math.Max(expanded?300:220, points.Count*48+35) : style=="pie" && expanded ? 360 : expanded ? 400 : 220;
        if (style=="pie") { MaxWidth=expanded?420:320; HorizontalAlignment=HorizontalAlignment.Center; }
        ClipToBounds=true;
        // An expanded pie tracks its width up to 360 so it stays roughly square; every size change
        // then redraws from scratch.
        SizeChanged += (_,_) => {
            if (chart_style=="pie" && expanded_chart && ActualWidth>0) Height = Math.Min(360, ActualWidth);
            chart_redraw();
        };
        Loaded += (_,_) => chart_redraw();
    }
    void chart_redraw()
    {
        Children.Clear();
        double width=ActualWidth, height=ActualHeight;
        // Before layout the actual size is zero, so drawing waits for the Loaded or SizeChanged
        // pass that has real dimensions.
        if (width<=1 || height<=1) return;
        var text_brush=(Brush)Application.Current.Resources["SecondaryTextBrush"];
        if (metric_points.Count==0)
        {
            var empty=ProductTheme.Text(english?"No data collected yet":"아직 수집된 데이터가 없어요",16,false);
            empty.Foreground=text_brush; empty.Width=Math.Max(1,width-24); empty.TextAlignment=TextAlignment.Center;
            SetLeft(empty,12); SetTop(empty,height/2-18); Children.Add(empty);
            return;
        }
        // Percent uses Value/Total×100 clamped to 0–100, and gives 0 when Total is missing or not
        // positive (e.g. 30 of 40 gives 75); pie divides by 60; other styles use the raw value.
        var values = metric_points.Select(point => chart_style=="percent"
            ? point.Total is > 0 ? Math.Clamp(point.Value / point.Total.Value*100, 0, 100) : 0
            : chart_style=="pie" ? point.Value/60 : point.Value).ToArray();
        if (chart_style=="pie")
        {
            // The radius is 47% of the shorter side, with at least 10, so the pie fits with a
            // small margin.
            double total=values.Sum(), radius=Math.Max(10,Math.Min(width,height)*0.47), cx=width/2, cy=height/2;
            if (total<=0) { var empty_ring=new Ellipse{Width=radius*2,Height=radius*2,Stroke=Brushes.LightGray,StrokeThickness=3}; SetLeft(empty_ring,cx-radius); SetTop(empty_ring,cy-radius); Children.Add(empty_ring); }
            else {
                // An angle of -90 degrees points straight up on screen, so the first slice starts
                // at twelve o'clock and slices run clockwise.
                double start=-90;
                for (int i=0;i<values.Length;i++) {
                    if (values[i]<=0) continue;
                    // The sweep is capped just under 360 because an arc whose end point equals its
                    // start point draws nothing, which would blank a single slice holding the
                    // whole total; beyond 180 degrees the large-arc flag is set.
                    double sweep=Math.Min(359.999, values[i]/total*360), a1=start*Math.PI/180, a2=(start+sweep)*Math.PI/180;
                    var figure=new PathFigure{StartPoint=new Point(cx,cy),IsClosed=true};
                    figure.Segments.Add(new LineSegment(new Point(cx+radius*Math.Cos(a1),cy+radius*Math.Sin(a1)),true));
                    figure.Segments.Add(new ArcSegment(new Point(cx+radius*Math.Cos(a2),cy+radius*Math.Sin(a2)),new Size(radius,radius),0,sweep>180,SweepDirection.Clockwise,true));
                    var geometry=new PathGeometry(); geometry.Figures.Add(figure);
                    // Skipped non-positive slices still consume their index, keeping each slice's
                    // colour equal to its legend swatch.
                    Children.Add(new System.Windows.Shapes.Path{Data=geometry,Fill=new SolidColorBrush(chart_colors[i%chart_colors.Length]),ToolTip=metric_points[i].Label+": "+values[i].ToString("N1")});
                    start+=sweep;
                }
            }
            // The filled centre covers 58% of the radius to turn the pie into a ring, using the
            // page or card background brush to match where the chart sits.
            var center=new Ellipse{Width=radius*1.16,Height=radius*1.16,Fill=(Brush)Application.Current.Resources[expanded_chart?"PageBrush":"GroupedCardBrush"]};
            SetLeft(center,cx-radius*.58); SetTop(center,cy-radius*.58); Children.Add(center);
            return;
        }
        // Percent charts always scale to 100; other styles scale to the largest value but at least
        // 1, which also avoids dividing by zero when every value is 0.
        double maximum = chart_style=="percent" ? 100 : Math.Max(1, values.Max());
        if (chart_style=="horizontal")
        {
            // Labels take up to 38% of the width (at most 160), and 55 is reserved for the value
            // text; e.g. width 400 gives 152 for labels and 193 for bars.
            double label_width=Math.Min(160,width*.38), bar_width=Math.Max(1,width-label_width-55);
            for (int i=0;i<values.Length;i++)
            {
                // The 48-unit row pitch matches the height formula in the constructor, so every
                // row fits.
                double y=8+i*48;
                var label=ProductTheme.Text(metric_points[i].Label,14,false);
                label.Width=label_width-8; label.MaxHeight=42; label.ToolTip=metric_points[i].Label;
                SetTop(label,y); Children.Add(label);
                double bar_value=Math.Max(0,values[i]/maximum*bar_width);
                var bar=new Rectangle{Width=bar_value,Height=13,Fill=chart_brush,RadiusX=3,RadiusY=3};
                SetLeft(bar,label_width); SetTop(bar,y+4); Children.Add(bar);
                var value=ProductTheme.Text(values[i].ToString("N0"),13,false);
                SetLeft(value,label_width+bar_value+5); SetTop(value,y); Children.Add(value);
            }
            return;
        }
        double left=0, bottom=46, top=12, plot_height=Math.Max(1,height-top-bottom), plot_width=Math.Max(1,width-42);
        // Grid steps aim at about four intervals rounded to 1, 2 or 5 times a power of ten: a
        // maximum of 730 gives a raw value of 182.5, a magnitude of 100 and a step of 100, so
        // lines are drawn at 0 through 700.
        double baseline=top+plot_height, raw=maximum/4, magnitude=Math.Pow(10,Math.Floor(Math.Log10(raw))), normalized=raw/magnitude;
        // When the maximum is 1 the step is fixed at 0.5, giving lines at 0, 0.5 and 1.
        double step=maximum<=1 ? .5 : (normalized>=5?5:normalized>=2?2:1)*magnitude;
        for (int i=0;i<=Math.Floor(maximum/step);i++)
        {
            double value=step*i, y=baseline-plot_height*value/maximum;
            Children.Add(new Line{X1=left,X2=plot_width,Y1=y,Y2=y,Stroke=(Brush)Application.Current.Resources["OutlineBrush"],StrokeThickness=i==0?1:.6});
            var axis=new TextBlock{Text=value.ToString(maximum>10?"0":"0.##"),FontSize=13,Foreground=text_brush};
            SetLeft(axis,plot_width+4); SetTop(axis,y-9); Children.Add(axis);
        }
        var line=new Polyline{Stroke=chart_brush,StrokeThickness=2.5};
        // Each point gets an equal slot across the plot, which ends 42 units short of the right
        // edge to leave room for the axis labels.
        double group_width=plot_width/metric_points.Count;
        for (int i=0;i<values.Length;i++)
        {
            double center=left+group_width*(i+.5), y=baseline-plot_height*values[i]/maximum;
            if (chart_style=="line") {
                line.Points.Add(new Point(center,y));
                var point=new Ellipse{Width=7,Height=7,Fill=chart_brush}; SetLeft(point,center-3.5); SetTop(point,y-3.5); Children.Add(point);
            } else {
                var bar=new Rectangle{Width=Math.Max(1,group_width*.6),Height=Math.Max(0,baseline-y),Fill=chart_brush,RadiusX=3,RadiusY=3};
                SetLeft(bar,center-bar.Width/2); SetTop(bar,y); Children.Add(bar);
            }
            // At most about six category labels are drawn: with 14 points every third is labelled
            // (indices 0, 3, 6, 9 and 12).
            if (i % Math.Max(1,(int)Math.Ceiling(metric_points.Count/6.0))==0)
            {
                var label=new TextBlock{Text=metric_points[i].Label,FontSize=13,Foreground=text_brush,TextAlignment=TextAlignment.Center,TextWrapping=TextWrapping.Wrap,Width=Math.Min(120,Math.Max(32,group_width*.95)),ToolTip=metric_points[i].Label};
                SetLeft(label,center-label.Width/2); SetTop(label,baseline+9); Children.Add(label);
            }
        }
        // The polyline is inserted first so it renders beneath the grid lines and point dots added
        // earlier.
        if (chart_style=="line") Children.Insert(0,line);
    }
    /// <summary>
    /// Builds one row per point, with a colour swatch and the value divided by 60 shown as minutes,
    /// mirroring how pie slices are coloured and scaled.
    /// </summary>
    public static FrameworkElement legend_build(IReadOnlyList<OperationsMetricPoint> points, bool is_english)
    {
        var legend_grid = new UniformGrid { Columns = 1, Margin = new Thickness(0, 12, 0, 8), MaxWidth = 1100, HorizontalAlignment = HorizontalAlignment.Center };
        for (int i=0;i<points.Count;i++)
        {
            var row = new Grid { Margin = new Thickness(0,0,16,14) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            var swatch = new Ellipse { Width=10,Height=10,Fill=new SolidColorBrush(chart_colors[i%chart_colors.Length]),VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(0,7,0,0) };
            row.Children.Add(swatch);
            var text = new StackPanel();
            var label = ProductTheme.Text(points[i].Label,16,false); label.Margin=new Thickness(0,0,0,2);
            text.Children.Add(label);
            var value = ProductTheme.Text((points[i].Value/60).ToString("0.#") + (is_english?" min":" 분"),16,false);
            value.SetResourceReference(TextBlock.ForegroundProperty,"SecondaryTextBrush"); value.Margin=new Thickness(0);
            text.Children.Add(value);
            Grid.SetColumn(text,1); row.Children.Add(text); legend_grid.Children.Add(row);
        }
        // The column count reflows with width: one below 520, two below 820, otherwise four.
        legend_grid.SizeChanged += (_,_) => legend_grid.Columns = legend_grid.ActualWidth<520?1:legend_grid.ActualWidth<820?2:4;
        return legend_grid;
    }
}
public sealed class OperationsChartPage : ProductPage
{
    public OperationsChartPage(AppServices s,string title,IReadOnlyList<OperationsMetricPoint> points,string style,string unit,string note) : base(s,title,note)
    {
        // Without administration read access only a notice is shown and nothing else is built.
        if (!s.AccessPreview.can_read_administration) { Notice(T("현재 권한으로 운영 통계를 볼 수 없어요. 모든 권한으로 돌아가 주세요.","Operations statistics are unavailable. Return to All access.")); return; }
        Body.MaxWidth = style=="pie" ? 1200 : 2200;
        // The second TextBlock already in Body, if present, is centred and dimmed.
        var block = Body.Children.OfType<TextBlock>().Skip(1).FirstOrDefault();
        if (block is not null) { block.TextAlignment=TextAlignment.Center; block.SetResourceReference(TextBlock.ForegroundProperty,"SecondaryTextBrush"); }
        Body.Children.Add(new OperationsMetricChart(points,style,s.Preferences.Language=="en",true));
        if (style=="pie") Body.Children.Add(OperationsMetricChart.legend_build(points, s.Preferences.Language=="en"));
        var table=new StackPanel();
        // Percent rows show value and total, or a not-collected text when Total is missing or not
        // positive; pie rows divide by 60 like the chart, and every other row shows the raw value
        // followed by the unit.
        foreach (var item in points) { var value=style=="percent" ? (item.Total is {} total && total>0 ? item.Value.ToString("N0")+" / "+total.ToString("N0") : T("미집계","Not collected")) : ((style=="pie"?item.Value/60:item.Value).ToString("N1")+" "+unit); table.Children.Add(ProductTheme.Text(item.Label+" · "+value,15,false)); }
        var expander=new Expander{Header=T("숫자로 보기","View numbers"),Content=table,FontSize=17,Margin=new Thickness(0,18,0,0)}; expander.SetResourceReference(Expander.ForegroundProperty,"AccentBrush");
        Body.Children.Add(expander);
    }
}
