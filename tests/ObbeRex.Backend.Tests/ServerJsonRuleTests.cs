/*
 * Fixes how the ServerJson accessors read a server reply, using one parsed object that holds one
 * value of each JSON kind. Each test covers one accessor: what counts as missing, what falls back,
 * and which wrong types throw.
 */
using System.Text.Json.Nodes;
using ObbeRex.Backend.Common;

namespace ObbeRex.Backend.Tests;

/// <summary>How strictly ServerJson reads a server reply: missing gives the fallback, a wrong type throws.</summary>
public sealed class ServerJsonRuleTests
{
    /// <summary>
    /// Parsed once and shared by every test; the tests only read from it.
    /// </summary>
    private static readonly JsonNode reply = JsonNode.Parse("""{"text":"a","blank":"  ","none":null,"count":7,"half":3.5,"quoted":"7","yes":true,"no":false,"list":[1,null,2],"object":{}}""")!;

    [Fact]
    public void TextFallsBackOnlyWhenMissing()
    {
        Assert.Equal("a", reply.Text("text"));
        Assert.Equal("fallback", reply.Text("missing", "fallback"));
        // An explicit JSON null is treated like a missing key, and so is a null node on the next
        // line.
        Assert.Equal("fallback", reply.Text("none", "fallback"));
        Assert.Equal("fallback", ServerJson.Text(null, "text", "fallback"));
        // A number where text is expected throws instead of returning the fallback.
        Assert.Throws<InvalidOperationException>(() => reply.Text("count"));
    }

    [Fact]
    public void RequiredTextRefusesMissingAndBlank()
    {
        Assert.Equal("a", reply.RequiredText("text"));
        // A value made only of whitespace counts as blank and is refused.
        Assert.Throws<InvalidDataException>(() => reply.RequiredText("blank"));
        Assert.Throws<InvalidDataException>(() => reply.RequiredText("missing"));
    }

    [Fact]
    public void FlagIsTrueOnlyForAnExplicitTrue()
    {
        Assert.True(reply.Flag("yes"));
        Assert.False(reply.Flag("no"));
        Assert.False(reply.Flag("missing"));
        // A string where a flag is expected throws; only a JSON true yields true.
        Assert.Throws<InvalidOperationException>(() => reply.Flag("text"));
    }

    [Fact]
    public void NumberReadsWholeNumbersOnly()
    {
        Assert.Equal(7, reply.Number("count"));
        Assert.Equal(0, reply.Number("missing"));
        // Neither 3.5 nor the string "7" is converted; both throw, while a missing key gives 0.
        Assert.Throws<InvalidOperationException>(() => reply.Number("half"));
        Assert.Throws<InvalidOperationException>(() => reply.Number("quoted"));
    }

    [Fact]
    public void ItemsSkipsNullsAndNonArrays()
    {
        // The null entry in [1,null,2] is dropped. An object or a missing key gives an empty
        // sequence.
        Assert.Equal([1, 2], reply.Items("list").Select(item => item.GetValue<int>()));
        Assert.Empty(reply.Items("object"));
        Assert.Empty(reply.Items("missing"));
    }
}
