/*
 * Handles account withdrawal through the app service: it reads the withdrawal quote, sends a
 * verification email, verifies identity and submits the withdrawal, and later checks its status.
 * DeleteAsync runs its steps in order: verify, store a receipt, submit, then drop the stored
 * credentials and the session. The receipt is kept in its own store, so ReadSavedStatusAsync,
 * which does not require sign-in, can still query status after the session has been cleared.
 */
using System.Text.Json.Nodes;
using ObbeRex.Backend.Account.Login;
using ObbeRex.Backend.Common;

namespace ObbeRex.Backend.Account;

public sealed class AccountWithdrawal(AppServiceClient api, UserSession session, ICredentialStore credentials, ICredentialStore receipts)
{
    public async Task<JsonNode> ReadSavedStatusAsync(CancellationToken cancellation)
    {
        // The stored receipt JSON is posted unchanged as the request body; a missing receipt or
        // text that parses to JSON null both throw before any request is sent.
        var body = JsonNode.Parse(receipts.Read() ?? throw new InvalidOperationException("이 기기에 저장된 탈퇴 접수증이 없어요."))
            ?? throw new InvalidDataException("탈퇴 접수증을 읽지 못했어요.");
        return await api.SendAsync("v3/account/withdrawal/status", HttpMethod.Post, body, cancellation);
    }

    public async Task<JsonNode> ReadQuoteAsync(CancellationToken cancellation) { session.RequireSignIn(); return await api.SendAsync("v3/account/withdrawal", null, null, cancellation); }
    public async Task SendVerificationEmailAsync(CancellationToken cancellation) { session.RequireSignIn(); if (!ServerJson.Flag(await api.SendAsync("v3/account/withdrawal/email", HttpMethod.Post, new RequestMarker(), cancellation), "sent")) throw new InvalidDataException("인증 메일 전송을 확인하지 못했습니다."); }

    public async Task DeleteAsync(string method, string value, bool confirmed, Guid requestId, CancellationToken cancellation)
    {
        session.RequireSignIn();
        // The secret goes only into the field that matches the method; the other field is sent as
        // null.
        if (!confirmed || method is not ("password" or "email") || string.IsNullOrEmpty(value)) throw new InvalidOperationException("본인 확인과 탈퇴 최종 확인이 필요합니다.");
        var verified = await api.SendAsync("v3/account/withdrawal/verify", HttpMethod.Post, new { request_id = requestId, method, password = method == "password" ? value : null, email = method == "email" ? value : null }, cancellation);
        // A proof whose length is not exactly 64 characters is rejected even when the server sets
        // the verified flag.
        if (!ServerJson.Flag(verified, "verified") || ServerJson.Text(verified, "proof").Length != 64) throw new InvalidDataException("본인 확인 증빙이 올바르지 않습니다.");
        // The receipt is written before the withdrawal request, so it exists even if that request
        // throws.
        receipts.Write(new JsonObject { ["request_id"] = requestId.ToString(), ["status_token"] = ServerJson.RequiredText(verified, "status_token") }.ToJsonString());
        var response = await api.SendAsync("v3/account/withdrawal", HttpMethod.Post, new { request_id = requestId, proof = ServerJson.RequiredText(verified, "proof"), status_token = ServerJson.RequiredText(verified, "status_token"), confirmed = true, current_provider_confirmed = true }, cancellation);
        // The server must echo the same request id, otherwise the acceptance is not trusted.
        if (!ServerJson.Flag(response, "accepted") || ServerJson.Text(response, "request_id") != requestId.ToString()) throw new InvalidDataException("탈퇴 접수를 확인하지 못했습니다.");
        // Credentials and session are cleared only after acceptance; any earlier throw leaves the
        // user signed in.
        credentials.Delete();
        session.Replace(null, null);
    }
}
