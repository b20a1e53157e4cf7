/*
 * Pins down ContentFilterMatch.ranges_find. Every range is a start and length into the text
 * exactly as given, even when matching runs on a normalized form of it. Find turns the ranges into
 * tuples so each expectation reads as plain (start, length) pairs.
 */
using ObbeRex.Backend.Common;

namespace ObbeRex.Backend.Tests;

/// <summary>ContentFilterMatch: where a rejected term is found, and the ranges it gives into the original text.</summary>
public sealed class ContentFilterRuleTests
{
    private static (int, int)[] Find(string term, string mode, string text)
        => new ContentFilterMatch(term, mode).ranges_find(text).Select(range => (range.start, range.length)).ToArray();

    [Fact]
    public void WordModeMatchesWholeWordsContainsMatchesAnywhere()
    {
        // In "concat cat, Cat!", word mode skips the "cat" that ends "concat" at index 3 and
        // matches at 7 and at 12, the latter regardless of case. Contains mode adds index 3 as
        // well.
        Assert.Equal([(7, 3), (12, 3)], Find("cat", "word", "concat cat, Cat!"));
        Assert.Equal([(3, 3), (7, 3), (12, 3)], Find("cat", "contains", "concat cat, Cat!"));
        // "나쁜말" is one word, so only the standalone "나쁜" at index 5 matches (나0 쁜1 말2 ,3 space4
        // 나5).
        Assert.Equal([(5, 2)], Find("나쁜", "word", "나쁜말, 나쁜 말"));
    }

    [Fact]
    public void WordTermPartsMatchAcrossAnySeparatorButNotJoined()
    {
        // "bad-word" spans 0..8. The second match starts at 9 and covers "bad", a space, a
        // zero-width space, a space and "word", which is 10 characters.
        Assert.Equal([(0, 8), (9, 10)], Find("bad word", "word", "bad-word bad \u200B word"));
        Assert.Empty(Find("bad word", "word", "badword"));
        // Neither the joined form nor a letter directly before "bad" counts as a whole-word match.
        Assert.Empty(Find("bad word", "word", "xbad word"));
    }

    [Fact]
    public void MatchingIsNormalizedButRangesCoverTheOriginalText()
    {
        // The full-width capitals are folded to "cat", but the range still points at index 1 of
        // the original text, with length 3.
        Assert.Equal([(1, 3)], Find("cat", "contains", " ＣＡＴ"));
        // The zero-width space is skipped when matching but counted in the range, giving length 4.
        Assert.Equal([(0, 4)], Find("cat", "contains", "c\u200Bat"));
        // "e" plus a combining acute accent matches "é" and covers both original characters at
        // index 2.
        Assert.Equal([(2, 2)], Find("é", "word", "a e\u0301"));
        // The two-character text "İx" matches the three-character term, and the range covers the
        // original two characters.
        Assert.Equal([(0, 2)], Find("i̇x", "contains", "İx"));
    }

    [Theory]
    [InlineData("cat", "regex", "cat")]
    [InlineData("", "contains", "cat")]
    [InlineData("\u200B", "contains", "c\u200Bat")]
    [InlineData("--", "word", "a -- b")]
    [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", "contains", "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa")]
    public void UnusableTermsMatchNothing(string term, string mode, string text)
        => Assert.Empty(Find(term, mode, text));
}
