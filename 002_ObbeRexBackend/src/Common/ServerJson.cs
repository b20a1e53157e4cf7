/*
 * Extension helpers that read fields from a possibly null JSON node, treating a missing node or
 * field as empty text, false, zero or an empty list. Type mismatches are not absorbed: GetValue
 * throws when a field is present but has another JSON type.
 */
namespace ObbeRex.Backend.Common;

using System.Text.Json.Nodes;

/// <summary>SOLVALIX_v1 서버 계약의 필드 누락과 타입 오류를 같은 방식으로 처리한다.</summary>
public static class ServerJson
{
    public static string Text(
        this JsonNode? node, string key, string fallback = "")
        => node?[key]?.GetValue<string>() ?? fallback;
    public static string RequiredText(this JsonNode? node, string key)
    {
        // Blank or whitespace-only values count as missing, not just absent keys.
        if (string.IsNullOrWhiteSpace(Text(node, key)))
        {
            throw new InvalidDataException(
                "서버 응답에 " + key + " 값이 없습니다.");
        }
        return Text(node, key);
    }
    public static bool Flag(this JsonNode? node, string key)
        => node?[key]?.GetValue<bool>() == true;
    public static int Number(this JsonNode? node, string key)
        => node?[key]?.GetValue<int>() ?? 0;
    /// <summary>
    /// A field that is absent or is not an array yields an empty sequence, and null array elements
    /// are skipped.
    /// </summary>
    public static IEnumerable<JsonNode> Items(
        this JsonNode? node, string key)
        => node?[key] is JsonArray array ? array.OfType<JsonNode>()
            : Array.Empty<JsonNode>();
}
