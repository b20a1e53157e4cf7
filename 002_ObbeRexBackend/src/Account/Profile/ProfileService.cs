/*
 * Reads and saves the signed-in account's profile through v3/account/profile and rejects any
 * response whose profile account_id differs from the session's account. SaveAsync reads the
 * current profile first, then sends a PUT only with fields that differ.
 */
using System.Text.Json.Nodes;
using ObbeRex.Backend.Account.Login;
using ObbeRex.Backend.Common;

namespace ObbeRex.Backend.Account.Profile;

/// <summary>계정별 프로필을 현재 세션 범위 안에서 읽고 변경된 항목만 저장한다.</summary>
public sealed class ProfileService(AppServiceClient api, UserSession session)
{
    public async Task<JsonNode> ReadAsync(CancellationToken cancellation)
    {
        // The sign-in check comes first, which the later Account! dereference relies on.
        session.RequireSignIn();
        var response = await api.SendAsync("v3/account/profile", null, null, cancellation);
        if (ServerJson.Text(response["profile"], "account_id") != session.Account!.AccountId)
            throw new InvalidDataException("다른 계정의 프로필 응답입니다.");
        return response;
    }

    /// <summary>현재 값과 다른 문자열 필드와 지정된 학년만 보낸다.</summary>
    public async Task SaveAsync(
        string displayName, string occupation, string institution,
        int? educationGrade, CancellationToken cancellation)
    {
        session.RequireSignIn();
        // The length limit applies to the untrimmed name, while the trimmed name is what gets
        // compared and sent.
        if (string.IsNullOrWhiteSpace(displayName) || displayName.Length > 100)
            throw new ArgumentException("닉네임을 확인해 주세요.");
        var current = await ReadAsync(cancellation);
        var changes = new JsonObject();
        var stringValues = new Dictionary<string, string>
        {
            ["display_name"] = displayName.Trim(),
            ["occupation"] = occupation,
            ["institution_name"] = institution
        };
        // Occupation and institution are compared and sent untrimmed, so added whitespace counts
        // as a change.
        foreach (var field in stringValues)
            if (ServerJson.Text(current["profile"], field.Key) != field.Value)
                changes[field.Key] = field.Value;
        // A given grade is always sent, even if unchanged; null leaves the stored grade alone.
        if (educationGrade.HasValue) changes["education_grade"] = educationGrade.Value;
        // With nothing changed no PUT is made.
        if (changes.Count == 0) return;
        var response = await api.SendAsync("v3/account/profile", HttpMethod.Put, changes, cancellation);
        if (ServerJson.Text(response["profile"], "account_id") != session.Account!.AccountId)
            throw new InvalidDataException("프로필 저장 응답을 확인하지 못했습니다.");
    }
}
