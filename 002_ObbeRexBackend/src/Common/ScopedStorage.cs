/*
 * Stores JSON values as files under root/accounts/{account guid}/{feature}/{key}.json. The account
 * must parse as a Guid, and feature and key are limited to ASCII letters, digits and a few
 * joiners, so no part can contain a path separator or dot. Each value therefore resolves under its
 * own account and feature folder. Writes go to a side file first and then replace the target.
 */
namespace ObbeRex.Backend.Common;

using System.Text.Json;
using ObbeRex.Common;

/// <summary>SOLVALIX_v1과 같은 계정/기능/키 구조를 주어진 루트 경로 아래에 둔다.</summary>
public sealed class ScopedStorage(string root)
{
    public string AccountDirectory(
        string accountId, string feature, bool create_directory = true)
    {
        // Any Guid form the parser accepts is rewritten in the hyphenated "D" form, so different
        // spellings of one id share a folder. An empty feature passes the check and resolves to
        // the account folder itself.
        if (!Guid.TryParse(accountId, out Guid account)
            || feature.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_'))
        {
            throw new ArgumentException("저장소 범위가 올바르지 않습니다.");
        }
        string path = Path.Combine(
            root, "accounts", account.ToString("D"), feature);
        if (create_directory) Directory.CreateDirectory(path);
        return path;
    }

    public T? Read<T>(string accountId, string feature, string key)
    {
        string path = Resolve(accountId, feature, key, false);
        // A missing file reads as default rather than throwing, and reads never create folders.
        if (!File.Exists(path)) return default;
        // Files larger than 12,000,000 bytes are refused before any content is loaded.
        if (new FileInfo(path).Length > 12_000_000)
        {
            throw new InvalidDataException("저장 파일이 허용 크기를 초과했습니다.");
        }
        // A file containing JSON null is treated as damaged rather than returned as default.
        return JsonSerializer.Deserialize<T>(
            File.ReadAllText(path), JsonOptions.Value)
            ?? throw new InvalidDataException("저장 파일이 손상되었습니다.");
    }

    public void Write<T>(
        string accountId, string feature, string key, T value)
    {
        string path = Resolve(accountId, feature, key);
        string temporary = path + ".new";
        // The full text is written to "<key>.json.new" and then moved over the target, so a write
        // that fails partway leaves the previous file in place.
        File.WriteAllText(temporary, JsonSerializer.Serialize(value, JsonOptions.Value));
        File.Move(temporary, path, true);
    }

    private string Resolve(
        string accountId, string feature, string key, bool create_directory = true)
    {
        // An empty key passes this check and maps to a file named ".json".
        if (key.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
        {
            throw new ArgumentException("저장 키가 올바르지 않습니다.");
        }
        return Path.Combine(
            AccountDirectory(accountId, feature, create_directory), key + ".json");
    }
}
