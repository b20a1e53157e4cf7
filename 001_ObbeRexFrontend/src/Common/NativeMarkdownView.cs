/*
 * Turns Markdown-style text into a vertical StackPanel of WPF elements. markdown_render walks the
 * lines with a shared index. For each non-blank line, it picks the first block kind that matches,
 * in this order: fenced code, horizontal rule, table, heading, list item, quote, then paragraph.
 * It builds that block and moves the index past every line the block used. All running text in
 * headings, cells, list items, quotes and paragraphs goes through paragraph_render, which turns
 * inline bold, code, italics and links into Runs in a TextBlock. Text and code colours are set as
 * resource references to "TextBrush" and "CardBrush".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ObbeRex.Frontend.Common
{
    public static class NativeMarkdownView
    {
        public static StackPanel markdown_render(string markdown_text, double body_font_size = 16)
        {
            var root = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
            // Replaces "\r\n" before lone '\r', so a Windows line ending becomes one break instead
            // of two.
            string[] lines = markdown_text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            int index = 0;
            while (index < lines.Length)
            {
                string line = lines[index];
                string trimmed = line.Trim();
                // Blank lines only separate blocks and produce no element.
                if (trimmed.Length == 0) { index++; continue; }
                // Fenced code keeps its lines raw, without trimming. An unclosed fence takes the
                // rest of the text, and the closing fence is consumed only when it exists.
                if (trimmed.StartsWith("```", StringComparison.Ordinal))
                {
                    var code = new List<string>();
                    index++;
                    while (index < lines.Length && !lines[index].TrimStart().StartsWith("```", StringComparison.Ordinal)) code.Add(lines[index++]);
                    if (index < lines.Length)
                        index++;
                    var code_box = new TextBox
                    {
                        Text = string.Join("\n", code),
                        IsReadOnly = true,
                        AcceptsReturn = true,
                        TextWrapping = TextWrapping.NoWrap,
                        FontFamily = new FontFamily("Consolas"),
                        FontSize = Math.Max(13, body_font_size - 1),
                        BorderThickness = new Thickness(0),
                        Padding = new Thickness(14),
                        Margin = new Thickness(0, 6, 0, 18),
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
                    };
                    code_box.SetResourceReference(Control.ForegroundProperty, "TextBrush");
                    code_box.SetResourceReference(Control.BackgroundProperty, "CardBrush");
                    root.Children.Add(code_box);
                }
                else if (Regex.IsMatch(trimmed, "^([-*_])\\1{2,}$"))
                {
                    root.Children.Add(new Border { Height = 1, Background = Brushes.LightGray, Margin = new Thickness(0, 14, 0, 18) });
                    index++;
                }
                else if (trimmed.StartsWith('|') && index + 1 < lines.Length && Regex.IsMatch(lines[index + 1].Trim(), @"^\|?[\s:|\-]+\|?$"))
                {
                    var grid = new Grid { Margin = new Thickness(0, 8, 0, 18) };
                    var rows = new List<string[]>();
                    while (index < lines.Length && lines[index].Trim().StartsWith('|'))
                    {
                        string row = lines[index++].Trim();
                        // Separator rows are dropped. Each other row loses its outer pipes and is
                        // split into cells, so "| a | b |" gives ["a", "b"].
                        if (!Regex.IsMatch(row, @"^\|?[\s:|\-]+\|?$")) rows.Add(row.Trim('|').Split('|').Select(value => value.Trim()).ToArray());
                    }
                    // The widest row sets the column count, and shorter rows simply leave their
                    // last cells empty.
                    int columns = rows.Count == 0 ? 0 : rows.Max(row => row.Length);
                    for (int column = 0; column < columns; column++) grid.ColumnDefinitions.Add(new ColumnDefinition());
                    for (int row_index = 0; row_index < rows.Count; row_index++)
                    {
                        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                        for (int column = 0; column < rows[row_index].Length; column++)
                        {
                            var text = paragraph_render(rows[row_index][column], body_font_size - 1);
                            // The first kept row is treated as the header and made semi-bold.
                            if (row_index == 0) text.FontWeight = FontWeights.SemiBold;
                            var cell = new Border { Child = text, Padding = new Thickness(10), BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(0, 0, 0, 1) };
                            Grid.SetRow(cell, row_index); Grid.SetColumn(cell, column);
                            grid.Children.Add(cell);
                        }
                    }
                    root.Children.Add(grid);
                }
                else
                {
                    var heading = Regex.Match(trimmed, @"^(#{1,6})\s+(.+)$");
                    if (heading.Success)
                    {
                        int level = heading.Groups[1].Value.Length;
                        // Sizes are the body size plus 12, 7 or 3. With the default 16, levels 1,
                        // 2 and 3–6 get 28, 23 and 19.
                        var text = paragraph_render(heading.Groups[2].Value, body_font_size + (level == 1 ? 12 : level == 2 ? 7 : 3));
                        text.FontWeight = FontWeights.Bold;
                        text.Margin = new Thickness(0, level <= 2 ? 22 : 14, 0, 12);
                        root.Children.Add(text);
                        index++;
                    }
                    else if (Regex.Match(trimmed, @"^(?:[-*+]\s+|\d+[.)]\s+)(.*)$") is { Success: true } list)
                    {
                        // Numbered items keep their own marker, such as "3." or "2)"; other
                        // bullets show "•".
                        string marker = Regex.IsMatch(trimmed, @"^\d") ? Regex.Match(trimmed, @"^\d+[.)]").Value : "•";
                        string body = list.Groups[1].Value;
                        // A leading "[ ]" or "[x]" (case-insensitive) replaces the marker with a
                        // checkbox symbol and is removed from the body.
                        if (body.StartsWith("[ ]", StringComparison.Ordinal)) { marker = "☐"; body = body.Substring(3).TrimStart(); }
                        else if (body.StartsWith("[x]", StringComparison.OrdinalIgnoreCase)) { marker = "☑"; body = body.Substring(3).TrimStart(); }
                        var grid = new Grid { Margin = new Thickness(0, 2, 0, 7) };
                        // The marker sits in a fixed 28-pixel column, so wrapped body text lines
                        // up under itself.
                        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
                        grid.ColumnDefinitions.Add(new ColumnDefinition());
                        var mark = paragraph_render(marker, body_font_size);
                        var text = paragraph_render(body, body_font_size);
                        text.Margin = new Thickness(0);
                        Grid.SetColumn(text, 1);
                        grid.Children.Add(mark); grid.Children.Add(text); root.Children.Add(grid);
                        index++;
                    }
                    else if (trimmed.StartsWith('>'))
                    {
                        var quote_lines = new List<string>();
                        while (index < lines.Length && lines[index].TrimStart().StartsWith('>')) quote_lines.Add(lines[index++].TrimStart().Substring(1).TrimStart());
                        var text = paragraph_render(string.Join("\n", quote_lines), body_font_size);
                        text.Margin = new Thickness(0);
                        root.Children.Add(new Border { BorderBrush = new SolidColorBrush(Color.FromRgb(117, 174, 219)), BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(16, 8, 8, 8), Margin = new Thickness(0, 7, 0, 18), Child = text });
                    }
                    else
                    {
                        // The first line is kept untrimmed. Following lines join the paragraph
                        // until a blank line or a line that starts a heading, quote, list item,
                        // fence or table.
                        var paragraph = new List<string> { line }; index++;
                        while (index < lines.Length && lines[index].Trim().Length > 0 && !Regex.IsMatch(lines[index].Trim(), @"^(#|>|[-*+]\s|\d+[.)]\s|```|\|)")) paragraph.Add(lines[index++]);
                        root.Children.Add(paragraph_render(string.Join("\n", paragraph), body_font_size));
                    }
                }
            }
            return root;
        }

        private static TextBlock paragraph_render(string paragraph_text, double font_size)
        {
            // Line height is 1.65 times the font size.
            var block = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = font_size, LineHeight = font_size * 1.65, Margin = new Thickness(0, 0, 0, 12) };
            block.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            // Because the pattern has a capture group, Regex.Split keeps the matched tokens in its
            // output, between the plain text around them. Bold comes before italic in the
            // alternation, so "**x**" is not read as italic.
            foreach (string item in Regex.Split(paragraph_text, @"(\*\*[^*]+\*\*|`[^`]+`|\[[^\]]+\]\([^)]+\)|\*[^*\n]+\*)"))
            {
                // The length check keeps a lone "**" from being cut to a negative range.
                if (item.StartsWith("**", StringComparison.Ordinal) && item.EndsWith("**", StringComparison.Ordinal) && item.Length >= 4)
                    block.Inlines.Add(new Bold(new Run(item[2..^2])));
                else if (item.StartsWith('`') && item.EndsWith('`') && item.Length >= 2)
                    block.Inlines.Add(new Run(item[1..^1]) { FontFamily = new FontFamily("Consolas"), Background = new SolidColorBrush(Color.FromArgb(22, 128, 128, 128)) });
                else if (item.StartsWith('*') && item.EndsWith('*') && item.Length >= 2)
                    block.Inlines.Add(new Italic(new Run(item[1..^1])));
                else
                {
                    // Links are not clickable; they are shown as text in the form "label (url)".
                    var link = Regex.Match(item, @"^\[([^\]]+)\]\(([^)]+)\)$");
                    block.Inlines.Add(new Run(link.Success ? link.Groups[1].Value + " (" + link.Groups[2].Value + ")" : item));
                }
            }
            return block;
        }
    }
}
