/*
 * Loads the app's JSON configuration and preferences through one shared set of serializer options.
 * Those options read snake_case names case-insensitively and write DateTimeOffset as UTC with
 * milliseconds. AppConfiguration.Load rejects a file whose service, data or portal origin differs
 * from fixed values. AppPreferences reads or creates preferences.json in a given directory and
 * writes it back through a temporary file.
 */
namespace ObbeRex.Common;

using System;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Production endpoint and public Supabase client settings.</summary>
public sealed record AppConfiguration(string ServiceOrigin, string SupabaseOrigin, string SupabasePublicKey, string PortalOrigin, string UnreleasedPreviewAccountId, string Version)
{
    public static AppConfiguration Load(string file)
    {
        var value = JsonSerializer.Deserialize<AppConfiguration>(File.ReadAllText(file), JsonOptions.Value) ?? throw new InvalidDataException("앱 설정이 없습니다.");
        // The comparison is exact and ordinal, so a trailing slash or a change of case fails. The
        // other fields are not checked.
        if (value.ServiceOrigin != "https://api.learning-service.example" || value.SupabaseOrigin != "https://data.learning-service.example" || value.PortalOrigin != "https://portal.learning-service.example")
            throw new InvalidDataException("회사 서버 주소를 확인해 주세요.");
        return value;
    }
}
public static class JsonOptions
{
    /// <summary>
    /// SnakeCaseLower maps, for example, ServiceOrigin to service_origin.
    /// </summary>
    public static readonly JsonSerializerOptions Value = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
        Converters = { new UtcDateConverter() }
    };
}
public sealed class UtcDateConverter : JsonConverter<DateTimeOffset>
{
    public override DateTimeOffset Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) => reader.GetDateTimeOffset();
    /// <summary>
    /// Example: 09:30 at +09:00 is written as 00:30:00.000 with a Z suffix. Reading keeps whatever
    /// offset the reader parses.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) => writer.WriteStringValue(value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture));
}
public sealed class AppPreferences
{
    private readonly string path;
    public string Language {
        get;
        set;
    } = "ko";
    public Guid InstallationId {
        get;
        set;
    } = Guid.NewGuid();
    public bool DarkMode {
        get;
        set;
    }
    public bool NotificationsEnabled {
        get;
        set;
    }
    public AppPreferences(string directory)
    {
        Directory.CreateDirectory(directory);
        path = Path.Combine(directory, "preferences.json");
        // On first run the defaults, including the new installation id, are written at once so the
        // id persists.
        if (!File.Exists(path)) { Save(); return; }
        var value = JsonSerializer.Deserialize<PreferenceData>(File.ReadAllText(path), JsonOptions.Value) ?? throw new InvalidDataException("환경설정이 손상되었습니다.");
        // Any language other than en, including a missing one, becomes ko.
        Language = value.Language == "en" ? "en" : "ko";
        DarkMode = value.DarkMode;
        NotificationsEnabled = value.NotificationsEnabled;
        // An empty id is rejected instead of being regenerated.
        if (value.InstallationId == Guid.Empty) throw new InvalidDataException("설치 식별자가 손상되었습니다.");
        InstallationId = value.InstallationId;
    }
    public string Text(string ko, string en) => Language == "en" ? en : ko;
    public void Save()
    {
        // The content is written to the .new file and then moved over the target, so
        // preferences.json is replaced whole and a failed write leaves the old file in place.
        var temporary = path + ".new";
        File.WriteAllText(temporary, JsonSerializer.Serialize(new PreferenceData(Language, DarkMode, NotificationsEnabled, InstallationId), JsonOptions.Value));
        File.Move(temporary, path, overwrite: true);
    }
    private sealed record PreferenceData(string Language, bool DarkMode, bool NotificationsEnabled, Guid InstallationId);
}
