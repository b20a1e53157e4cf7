/*
 * Checks ScopedStorage's layout: the account id in "D" format, then the feature, then the key with
 * ".json" added, all under an "accounts" folder in the root. It also checks that ids leading out
 * of that layout are refused on both write and read. Every test gets its own temporary root, while
 * the account Guid is static and shared.
 */
using ObbeRex.Backend.Common;

namespace ObbeRex.Backend.Tests;

/// <summary>ScopedStorage: each account and feature has its own folder, and no id can step out of it.</summary>
public sealed class StorageRuleTests
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets a new root.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("obberex-rule-").FullName;
    private static readonly Guid account = Guid.NewGuid();

    [Fact]
    public void DataIsScopedPerAccountAndFeature()
    {
        var storage = new ScopedStorage(root);
        storage.Write(account.ToString(), "projects", "recent-list", new[] { "a", "b" });
        // Writing creates root/accounts/<account>/projects/recent-list.json.
        Assert.True(File.Exists(Path.Combine(root, "accounts", account.ToString("D"), "projects", "recent-list.json")));
        // Every spelling of the same GUID reaches the same folder.
        Assert.Equal(["a", "b"], storage.Read<string[]>(account.ToString("B").ToUpperInvariant(), "projects", "recent-list")!);
        // The same key under another feature, or under another account on the next lines, reads
        // back as null.
        Assert.Null(storage.Read<string[]>(account.ToString(), "results", "recent-list"));
        var other = Guid.NewGuid().ToString();
        Assert.Null(storage.Read<string[]>(other, "projects", "recent-list"));
        // Reading creates no folder for an account that has none.
        Assert.False(Directory.Exists(Path.Combine(root, "accounts", other)));
    }

    [Theory]
    [InlineData("../accounts", "projects", "list")]
    [InlineData("{0}", "../projects", "list")]
    [InlineData("{0}", "projects", "../list")]
    [InlineData("{0}", "projects", "list.json")]
    public void IdsThatLeaveTheScopeAreRefused(string account_id, string feature, string key)
    {
        // string.Format puts the real account into {0}, so only the marked part of each case is
        // out of bounds. A key that already carries ".json" is refused too.
        var storage = new ScopedStorage(root); var id = string.Format(account_id, account);
        Assert.Throws<ArgumentException>(() => storage.Write(id, feature, key, 1));
        // Read refuses the same ids with ArgumentException, just as Write does.
        Assert.Throws<ArgumentException>(() => storage.Read<int>(id, feature, key));
    }

    [Fact]
    public void NullOrOversizedFilesThrow()
    {
        var storage = new ScopedStorage(root);
        // Stores a JSON null. Reading it back throws InvalidDataException instead of returning
        // null.
        storage.Write(account.ToString(), "projects", "empty", (string?)null);
        Assert.Throws<InvalidDataException>(() => storage.Read<string>(account.ToString(), "projects", "empty"));
        // AccountDirectory gives the feature folder, and the file is grown to 12,000,001 bytes.
        // Read refuses it with InvalidDataException.
        using (var file = File.Create(Path.Combine(storage.AccountDirectory(account.ToString(), "projects"), "large.json"))) file.SetLength(12_000_001);
        Assert.Throws<InvalidDataException>(() => storage.Read<string>(account.ToString(), "projects", "large"));
    }
}
