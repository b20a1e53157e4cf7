/*
 * Checks AppConfiguration.Load and AppPreferences against files written to new temporary folders.
 * Settings builds a complete settings JSON in which only the service origin varies, so any refusal
 * points at the origin alone. The preference tests save, reload and hand-edit preferences.json in
 * one folder.
 */
using System.Text.Json;
using ObbeRex.Common;

namespace ObbeRex.Backend.Tests;

/// <summary>AppConfiguration.Load and AppPreferences: what they load, keep and refuse.</summary>
public sealed class ConfigurationRuleTests
{
    /// <summary>
    /// The $$ raw string keeps single braces as literal JSON, and only {{...}} is interpolated.
    /// </summary>
    private static string Settings(string service_origin) => $$"""
        {"service_origin":"{{service_origin}}","supabase_origin":"https://data.learning-service.example","supabase_public_key":"public-key",
         "portal_origin":"https://portal.learning-service.example","unreleased_preview_account_id":"","version":"1.2.3"}
        """;

    private static string Write(string text)
    {
        // Every call creates a new temporary directory, so no two loads share a file.
        var file = Path.Combine(Directory.CreateTempSubdirectory("obberex-rule-").FullName, "appsettings.json");
        File.WriteAllText(file, text);
        return file;
    }

    [Fact]
    public void OnlyTheProductionOriginsLoad()
    {
        var loaded = AppConfiguration.Load(Write(Settings("https://api.learning-service.example")));
        Assert.Equal(("https://api.learning-service.example", "public-key", "1.2.3"), (loaded.ServiceOrigin, loaded.SupabasePublicKey, loaded.Version));
        // The same origin with a trailing slash is refused; only the exact origin text loads.
        Assert.Throws<InvalidDataException>(() => AppConfiguration.Load(Write(Settings("https://api.learning-service.example/"))));
        // A file holding the JSON literal null throws InvalidDataException instead of yielding a
        // null configuration.
        Assert.Throws<InvalidDataException>(() => AppConfiguration.Load(Write("null")));
    }

    [Fact]
    public void PreferencesAreSavedAndReloaded()
    {
        var directory = Directory.CreateTempSubdirectory("obberex-rule-").FullName;
        var first = new AppPreferences(directory) { Language = "en", DarkMode = true };
        first.Save();
        var again = new AppPreferences(directory);
        // A second instance on the same folder reads back the installation id, language and dark
        // mode. NotificationsEnabled comes back false because it was never set.
        Assert.Equal((first.InstallationId, "en", true, false), (again.InstallationId, again.Language, again.DarkMode, again.NotificationsEnabled));
        // With Language set to "en", Text returns its second (English) argument.
        Assert.Equal("Hello", again.Text("안녕하세요", "Hello"));
        // Any language but "en" comes back as Korean.
        File.WriteAllText(Path.Combine(directory, "preferences.json"), $$"""{"language":"fr","installation_id":"{{first.InstallationId}}"}""");
        Assert.Equal("ko", new AppPreferences(directory).Language);
    }

    [Theory]
    [InlineData("null", typeof(InvalidDataException))]
    [InlineData("""{"language":"en","installation_id":"00000000-0000-0000-0000-000000000000"}""", typeof(InvalidDataException))]
    [InlineData("""{"language":"en",""", typeof(JsonException))]
    public void DamagedPreferencesThrow(string text, Type exception)
    {
        var directory = Directory.CreateTempSubdirectory("obberex-rule-").FullName;
        File.WriteAllText(Path.Combine(directory, "preferences.json"), text);
        // Record.Exception captures whatever the constructor throws. IsAssignableFrom also accepts
        // subclasses; truncated JSON, for example, surfaces as the parser's JsonException.
        Assert.IsAssignableFrom(exception, Record.Exception(() => new AppPreferences(directory)));
    }
}
