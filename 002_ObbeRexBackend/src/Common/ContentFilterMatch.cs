namespace ObbeRex.Backend.Common;

using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>SOLVALIX_v1의 word/contains 검사와 bounded 원문 범위 계산을 보존한다.</summary>
public sealed record ContentFilterMatch(string term, string match_mode)
{
    public IReadOnlyList<ContentFilterTextRange> ranges_find(string original)
    {
        // Empty inputs, terms longer than 80 characters and unknown modes return no ranges instead
        // of an error.
        if (string.IsNullOrEmpty(original) || string.IsNullOrEmpty(term)
            || term.Length > 80 || match_mode is not ("word" or "contains"))
        {
            return Array.Empty<ContentFilterTextRange>();
        }
        StringBuilder normalized = new();
        List<ContentFilterTextRange> sources = [];
        // Working per grapheme cluster means a reported range never splits an emoji, or a base
        // letter from its combining marks.
        TextElementEnumerator elements = StringInfo.GetTextElementEnumerator(original);
        while (elements.MoveNext())
        {
            string source_element = elements.GetTextElement();
            string normalized_element = normalize_for_matching(source_element);
            normalized.Append(normalized_element);
            ContentFilterTextRange source_range = new(elements.ElementIndex, source_element.Length);
            // Adding one entry per normalised char keeps sources index-aligned with the normalised
            // string. For example, "ﬁ" normalises to "fi", so both chars map to the single source
            // ligature. An element that normalises to "", such as a zero-width space, adds no
            // entries, so matches run straight over it.
            for (int index = 0; index < normalized_element.Length; index++)
            {
                sources.Add(source_range);
            }
        }
        string normalized_term = normalize_for_matching(term);
        // A term made only of removed or unnormalisable characters never matches.
        if (normalized_term.Length == 0)
        {
            return Array.Empty<ContentFilterTextRange>();
        }
        string pattern;
        if (match_mode == "word")
        {
            List<string> term_parts = [];
            StringBuilder term_part = new();
            // Letters, numbers and combining marks build a part, and any other rune ends it. So
            // "ice-cream" yields "ice" and "cream", while "--" alone yields no parts.
            foreach (Rune rune in normalized_term.EnumerateRunes())
            {
                UnicodeCategory category = Rune.GetUnicodeCategory(rune);
                if (unicode_letter_or_number_is(rune)
                    || category is UnicodeCategory.NonSpacingMark
                        or UnicodeCategory.SpacingCombiningMark
                        or UnicodeCategory.EnclosingMark)
                {
                    term_part.Append(rune.ToString());
                }
                else if (term_part.Length > 0)
                {
                    term_parts.Add(term_part.ToString());
                    term_part.Clear();
                }
            }
            if (term_part.Length > 0)
            {
                term_parts.Add(term_part.ToString());
            }
            if (term_parts.Count == 0)
            {
                return Array.Empty<ContentFilterTextRange>();
            }
            // 보이지 않는 separator 때문에 구간이 합쳐지지 않도록 non-empty separator를 강제한다.
            pattern = string.Join(@"(?<separator>[^\p{L}\p{N}]+)", term_parts.Select(Regex.Escape));
        }
        else
        {
            // Contains mode treats the whole normalised term, punctuation included, as a literal.
            pattern = Regex.Escape(normalized_term);
        }
        List<ContentFilterTextRange> ranges = [];
        var expression = new Regex(
            pattern,
            RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(100));
        int start = 0;
        while (start <= normalized.Length)
        {
            Match match = expression.Match(normalized.ToString(), start);
            if (!match.Success)
            {
                break;
            }
            // Accepted hits do not overlap, because the next search starts at their end. An empty
            // match still advances by one char, so the loop cannot stall.
            start = match.Index + Math.Max(1, match.Length);
            if (match.Length == 0 || match.Index < 0
                || match.Index + match.Length > sources.Count)
            {
                continue;
            }
            if (match_mode == "word")
            {
                string haystack = normalized.ToString();
                // A letter or number directly before the hit means it sits inside a longer word;
                // for example, "ice" in "slice" is rejected.
                bool has_left = match.Index > 0
                    && Rune.DecodeLastFromUtf16(
                        haystack.AsSpan(0, match.Index), out Rune previous, out _)
                        == OperationStatus.Done
                    && unicode_letter_or_number_is(previous);
                int after = match.Index + match.Length;
                bool has_right = after < haystack.Length
                    && Rune.DecodeFromUtf16(
                        haystack.AsSpan(after), out Rune next, out _)
                        == OperationStatus.Done
                    && unicode_letter_or_number_is(next);
                // The regex class tests single UTF-16 chars, so a surrogate pair for a
                // supplementary-plane letter or digit can slip into a separator. Decoding the
                // capture as runes catches that case and rejects the match.
                bool has_split_boundary = match.Groups["separator"].Captures.Any(
                    capture => capture.Value.EnumerateRunes().Any(unicode_letter_or_number_is));
                if (has_left || has_right || has_split_boundary)
                {
                    // A rejected word hit retries one char later, so a valid occurrence starting
                    // inside it is not skipped.
                    start = match.Index + 1;
                    continue;
                }
            }
            // The first and last matched normalised chars are mapped back to their source
            // graphemes. The range runs from the start of the first grapheme to the end of the
            // last, so it can cover more original chars than the match length.
            ContentFilterTextRange first = sources[match.Index];
            ContentFilterTextRange last = sources[match.Index + match.Length - 1];
            ranges.Add(new ContentFilterTextRange(
                first.start, last.start + last.length - first.start));
        }
        return ranges;
    }

    private static string normalize_for_matching(string text)
    {
        string normalized;
        // Text that cannot be normalised, such as one containing a lone surrogate, becomes empty
        // and therefore never matches.
        try { normalized = text.Normalize(NormalizationForm.FormKC); }
        catch (ArgumentException) { return ""; }
        StringBuilder result = new();
        var runes = normalized.EnumerateRunes().ToArray();
        for (int index = 0; index < runes.Length; index++)
        {
            Rune rune = runes[index];
            int value = rune.Value;
            // Zero-width space, non-joiner, joiner and byte-order mark are dropped so they cannot
            // break up a term.
            if (value is >= 0x200B and <= 0x200D or 0xFEFF)
            {
                continue;
            }
            if (rune.Value == 304) result.Append("i̇");
            else if (rune.Value == 931)
            {
                bool before = false, after = false;
                for (int scan = index - 1; scan >= 0; scan--)
                    if (!case_ignorable_is(runes[scan]))
                    {
                        before = Rune.ToLowerInvariant(runes[scan])
                            != Rune.ToUpperInvariant(runes[scan]);
                        break;
                    }
                for (int scan = index + 1; scan < runes.Length; scan++)
                    if (!case_ignorable_is(runes[scan]))
                    {
                        after = Rune.ToLowerInvariant(runes[scan])
                            != Rune.ToUpperInvariant(runes[scan]);
                        break;
                    }
                // Capital sigma becomes final ς when a cased letter precedes it and none follows,
                // skipping case-ignorable characters in between; otherwise it becomes σ. For
                // example, "ΟΔΟΣ" ends in ς, while a lone "Σ" gives σ.
                result.Append(before && !after ? 'ς' : 'σ');
            }
            else result.Append(Rune.ToLowerInvariant(rune).ToString());
        }
        return result.ToString();
    }
    private static bool unicode_letter_or_number_is(Rune scalar)
    {
        if (Rune.IsLetter(scalar)) return true;
        UnicodeCategory category = Rune.GetUnicodeCategory(scalar);
        // Decimal digits, letter numbers such as Roman numerals, and other numbers such as
        // superscripts all count, in line with \p{N}.
        return category is UnicodeCategory.DecimalDigitNumber
            or UnicodeCategory.LetterNumber or UnicodeCategory.OtherNumber;
    }
    private static bool case_ignorable_is(Rune scalar)
    {
        // UCD Case_Ignorable property; categories are inclusive shorthands.
        UnicodeCategory category = Rune.GetUnicodeCategory(scalar);
        // Besides the mark, format and modifier categories, a fixed set of apostrophe, period,
        // colon and middle-dot-like marks is skipped when looking for a neighbouring cased letter.
        return category is
                UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark
                or UnicodeCategory.Format or UnicodeCategory.ModifierLetter
                or UnicodeCategory.ModifierSymbol
            || scalar.Value is 39 or 46 or 58 or 183
                or 0x0387 or 0x05F4 or 0x2018 or 0x2019 or 0x2024 or 0x2027;
    }
}
