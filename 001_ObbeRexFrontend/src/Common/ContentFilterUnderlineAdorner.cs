/*
 * Draws red wavy underlines in an adorner layer over a TextBox, under the text ranges that a set
 * of content-filter matches find in the box's current text. matches_display stores the matches and
 * marks the ranges stale, then asks for a redraw. Redraws also run on Loaded, TextChanged and
 * LayoutUpdated. Each redraw clears the single Canvas child and recomputes ranges only when they
 * are stale or the text has changed. It then measures each character of a range and adds one wave
 * Path per visual line that the range spans.
 */
using ObbeRex.Backend.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ObbeRex.Frontend.Common
{
    public sealed class ContentFilterUnderlineAdorner : Adorner
    {
        private readonly TextBox text_box;
        private readonly Canvas underline_canvas;
        /// <summary>
        /// Holds a private copy of the matches, so later changes to the caller's list have no
        /// effect until matches_display is called again.
        /// </summary>
        private IReadOnlyList<ContentFilterMatch> current_matches;
        /// <summary>
        /// Caches the ranges found in range_source_text, so a redraw caused only by layout does not
        /// search the text again.
        /// </summary>
        private IReadOnlyList<ContentFilterTextRange> current_ranges;
        private string range_source_text;
        private bool ranges_are_stale = true;
        private AdornerLayer adorner_layer;
        /// <summary>
        /// Guards against re-entry: a redraw that starts while another is running returns at once
        /// instead of nesting.
        /// </summary>
        private bool drawing_in_progress;
        /// <summary>
        /// Last seen size, font size and scroll offsets, used to ignore LayoutUpdated events that
        /// change none of them.
        /// </summary>
        private (double width, double height, double font_size, double horizontal_offset, double vertical_offset) previous_layout;

        public ContentFilterUnderlineAdorner(TextBox target_text_box) : base(target_text_box)
        {
            text_box = target_text_box;
            underline_canvas = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
            IsHitTestVisible = false;
            ClipToBounds = true;
            current_matches = Array.Empty<ContentFilterMatch>();
            current_ranges = Array.Empty<ContentFilterTextRange>();
            AddVisualChild(underline_canvas);

            text_box.Loaded += (_, _) =>
            {
                adorner_layer = AdornerLayer.GetAdornerLayer(text_box);
                // GetAdorners returns null when the box has no adorners yet, which also leads to
                // an add; the Contains check stops a repeated Loaded from adding this adorner
                // twice.
                if (adorner_layer is not null &&
                    (adorner_layer.GetAdorners(text_box) is not { } adorners ||
                    !adorners.Contains(this)))
                {
                    adorner_layer.Add(this);
                }

                underlines_redraw();
            };
            text_box.Unloaded += (_, _) =>
            {
                // Detaches on unload and drops the layer reference, so the next Loaded looks up
                // the layer again.
                adorner_layer?.Remove(this);
                adorner_layer = null;
                underline_canvas.Children.Clear();
            };
            text_box.TextChanged += (_, _) =>
            {
                ranges_are_stale = true;
                underlines_redraw();
            };
            text_box.LayoutUpdated += (_, _) =>
            {
                var layout = (text_box.ActualWidth, text_box.ActualHeight, text_box.FontSize,
                    text_box.HorizontalOffset, text_box.VerticalOffset);
                // LayoutUpdated fires on every layout pass, including those caused by adding Paths
                // to the canvas, so a redraw happens only when one of these five values differs.
                if (layout == previous_layout)
                {
                    return;
                }

                previous_layout = layout;
                underlines_redraw();
            };
        }

        public void matches_display(IReadOnlyList<ContentFilterMatch> matches)
        {
            current_matches = matches.ToArray();
            ranges_are_stale = true;
            underlines_redraw();
        }

        private void underlines_redraw()
        {
            if (drawing_in_progress)
            {
                return;
            }

            drawing_in_progress = true;
            try
            {
                // Clearing comes before the early exits, so a hidden box or an empty match list is
                // left with no old underlines.
                underline_canvas.Children.Clear();
                if (!text_box.IsLoaded || !text_box.IsVisible || text_box.ActualWidth < 1 || current_matches.Count == 0)
                {
                    return;
                }

                // The text comparison also catches text changes that arrive before the TextChanged
                // handler sets the stale flag.
                if (ranges_are_stale || range_source_text != text_box.Text)
                {
                    current_ranges = current_matches.SelectMany(match => match.ranges_find(text_box.Text)).Distinct().ToArray();
                    range_source_text = text_box.Text;
                    ranges_are_stale = false;
                }
                foreach (var range in current_ranges)
                {
                    // A NaN left means no segment is open; right and bottom are meaningful only
                    // once left is set.
                    double left = double.NaN, right = 0, bottom = 0;
                    // Stops at the text length as well, so a cached range that runs past the
                    // current text does not ask for a missing index.
                    for (int index = range.start; index < range.start + range.length && index < text_box.Text.Length; index++)
                    {
                        // The leading-edge and trailing-edge rectangles of one character are
                        // combined with Min and Max, giving its full horizontal extent whatever
                        // the flow direction.
                        var start = text_box.GetRectFromCharacterIndex(index, false);
                        var end = text_box.GetRectFromCharacterIndex(index, true);
                        if (start.IsEmpty || end.IsEmpty)
                        {
                            continue;
                        }

                        double character_left = Math.Min(start.Left, end.Left);
                        double character_right = Math.Max(start.Right, end.Right);
                        // Subtracting 1 places the wave just inside the character's bottom edge.
                        double character_bottom = Math.Max(start.Bottom, end.Bottom) - 1;
                        // A bottom that moves by more than 2 pixels means the range has wrapped.
                        // For example, bottoms of 18 then 38 close the first segment and start a
                        // second one on the next line.
                        if (!double.IsNaN(left) && Math.Abs(bottom - character_bottom) > 2)
                        {
                            wave_add(left, right, bottom);
                            left = double.NaN;
                        }
                        if (double.IsNaN(left))
                        {
                            (left, right, bottom) = (character_left, character_right, character_bottom);
                        }
                        else
                        {
                            left = Math.Min(left, character_left);
                            right = Math.Max(right, character_right);
                        }
                    }
                    if (!double.IsNaN(left))
                    {
                        wave_add(left, right, bottom);
                    }
                }
            }
            catch (ArgumentException)
            {
                underline_canvas.Children.Clear();
            }
            catch (InvalidOperationException)
            {
                underline_canvas.Children.Clear();
            }
            catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
            {
                underline_canvas.Children.Clear();
            }
            finally
            {
                drawing_in_progress = false;
            }
        }

        private void wave_add(double left, double right, double bottom)
        {
            // Skips empty or reversed spans and baselines outside the box's height, for example
            // text scrolled out of view.
            if (right <= left || bottom < 0 || bottom > text_box.ActualHeight) return;
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(new Point(left, bottom), false, false);
                bool up = true;
                // Zigzags every 2 pixels, alternating 1.2 above and below the baseline. For left
                // 10 and right 17, the points are 12 (+1.2), 14 (−1.2) and 16 (+1.2), then the
                // wave ends flat at 17.
                for (double position = left + 2; position < right; position += 2)
                {
                    context.LineTo(new Point(position, bottom + (up ? 1.2 : -1.2)), true, false);
                    up = !up;
                }
                context.LineTo(new Point(right, bottom), true, false);
            }
            // Freezing makes the geometry read-only once it has been built.
            geometry.Freeze();
            underline_canvas.Children.Add(new Path
            {
                Data = geometry,
                Stroke = Brushes.Red,
                StrokeThickness = 1.2,
                IsHitTestVisible = false
            });
        }

        /// <summary>
        /// The canvas is the only visual child, so index 0 is the only valid index.
        /// </summary>
        protected override int VisualChildrenCount => 1;
        protected override Visual GetVisualChild(int index) => index == 0 ? underline_canvas : throw new ArgumentOutOfRangeException(nameof(index));
        /// <summary>
        /// Sizes the canvas to the adorned text box, so canvas coordinates match those returned by
        /// GetRectFromCharacterIndex.
        /// </summary>
        protected override Size MeasureOverride(Size constraint) { underline_canvas.Measure(AdornedElement.RenderSize); return AdornedElement.RenderSize; }
        protected override Size ArrangeOverride(Size final_size) { underline_canvas.Arrange(new Rect(final_size)); return final_size; }
    }
}
