/*
 * Wraps the community endpoints of the app service for one signed-in session: listing and reading
 * posts, reacting, commenting, reporting, blocking, deleting and joining events. Most methods
 * check their input locally before any request goes out. Drafts live in account-scoped storage and
 * carry their owner's account ID, so reading, saving and publishing all refuse a draft that
 * belongs to another account. Publishing saves the draft first and posts it with its RequestId.
 * Only after the server returns a GUID post ID does it replace the draft with an empty one under a
 * fresh RequestId. Initial derives a one-character index key from a text, using Hangul initial
 * consonants where they apply.
 */
namespace ObbeRex.Backend.Community;

using System.Text.Json.Nodes;
using ObbeRex.Backend.Account.Login;
using ObbeRex.Backend.Common;

public sealed record CommunityAttachment(Guid Id, string FileName, string ContentType, string ImageData);
public sealed record CommunityDraft(string OwnerAccountId, Guid RequestId, string Board, string Title, string Body, List<string> AttachmentPaths);

public sealed class CommunityService(AppServiceClient api, UserSession session, ScopedStorage storage)
{
    /// <summary>
    /// These are the only board names the service accepts, and only an administrator can publish to
    /// "notices" and "events".
    /// </summary>
    private static readonly string[] Boards = ["notices", "events", "everyday", "tips", "questions", "suggestions"];
    public async Task<JsonNode> ListAsync(string board, string search, int page, bool bookmarks, CancellationToken ct, string search_field = "all")
    {
        // Board and search_field are checked against fixed lists before they go into the query
        // unescaped, while the search text is normalized and escaped. Page numbering starts at 1.
        if (!Boards.Contains(board) || page < 1 || search_field is not ("all" or "title" or "author" or "body"))
            throw new ArgumentException("게시판과 검색 범위를 확인해 주세요.");
        return await api.SendAsync($"v3/community/posts?board={board}&page={page}&search_field={search_field}&search={Uri.EscapeDataString(search.Normalize())}&bookmarks_only={bookmarks.ToString().ToLowerInvariant()}", cancellation: ct);
    }
    public async Task<JsonNode> ReadAsync(string postId, CancellationToken ct) =>
        await api.SendAsync("v3/community/posts/" + AppServiceClient.Segment(postId), cancellation: ct);
    public CommunityDraft? ReadDraft()
    {
        session.RequireSignIn();
        var draft = storage.Read<CommunityDraft>(session.Account!.AccountId, "community", "draft");
        // A draft stored under this account but owned by another one is an error rather than null,
        // so the caller cannot silently edit it.
        return draft is not null && draft.OwnerAccountId != session.Account.AccountId ? throw new InvalidDataException("다른 계정의 초안입니다.") : draft;
    }
    public void SaveDraft(CommunityDraft draft)
    {
        session.RequireSignIn();
        if (draft.OwnerAccountId != session.Account!.AccountId)
            throw new UnauthorizedAccessException("계정이 변경되었습니다.");
        storage.Write(session.Account.AccountId, "community", "draft", draft);
    }
    public async Task PublishAsync(CommunityDraft draft, CommunityAttachment[] attachments, CancellationToken ct)
    {
        session.RequireSignIn();
        if (draft.OwnerAccountId != session.Account!.AccountId)
            throw new UnauthorizedAccessException("계정이 변경되었습니다.");
        // The title limits apply to the trimmed title, while the body's 20,000 limit counts the
        // untrimmed text. At most three attachments are allowed.
        if (!Boards.Contains(draft.Board) || string.IsNullOrWhiteSpace(draft.Title) || draft.Title.Trim().Length < 3
            || string.IsNullOrWhiteSpace(draft.Body) || draft.Title.Trim().Length > 120 || draft.Body.Length > 20000 || attachments.Length > 3)
            throw new ArgumentException("제목은 3~120자, 사진은 최대 3장으로 작성해 주세요.");
        if (draft.Board is "notices" or "events" && !session.Account.IsAdministrator)
            throw new UnauthorizedAccessException("공지와 이벤트는 admin만 게시합니다.");
        foreach (var attachment in attachments)
        {
            // The 5,000,000-byte limit is checked on the decoded bytes, so ImageData must be valid
            // Base64 or Convert throws FormatException before any request is sent.
            if (attachment.ContentType is not ("image/png" or "image/jpeg" or "image/webp") || Convert.FromBase64String(attachment.ImageData).Length > 5_000_000)
                throw new ArgumentException("사진은 PNG/JPEG/WebP, 장당 5MB 이하로 선택해 주세요.");
        }
        // Saving before the request keeps the draft and its RequestId if the post fails, so a
        // retry sends the same request_id.
        SaveDraft(draft);
        var response = await api.SendAsync("v3/community/posts", HttpMethod.Post, new
        {
            request_id = draft.RequestId,
            board = draft.Board,
            title = draft.Title.Trim(),
            body = draft.Body,
            attachment_storage_paths = Array.Empty<string>(),
            inline_attachments = attachments
        }, ct);
        // Success is judged only by server_post_id parsing as a GUID; anything else leaves the
        // saved draft unchanged.
        if (!Guid.TryParse(ServerJson.Text(response, "server_post_id"), out _))
            throw new InvalidDataException("게시 완료를 확인하지 못했습니다.");
        // The board is kept, while title, body and attachment paths are cleared and a new
        // RequestId starts the next post.
        SaveDraft(draft with { RequestId = Guid.NewGuid(), Title = "", Body = "", AttachmentPaths = [] });
    }
    public async Task ReactAsync(string postId, string kind, bool enabled, CancellationToken ct)
    {
        session.RequireSignIn();
        if (kind is not ("like" or "dislike" or "bookmark")) throw new ArgumentException("반응을 확인해 주세요.");
        // The reaction kind becomes the last path segment and enabled sets or clears it, so the
        // same call also undoes a reaction.
        await api.SendAsync($"v3/community/posts/{AppServiceClient.Segment(postId)}/{kind}", HttpMethod.Put, new { enabled }, ct);
    }
    public async Task CommentAsync(string postId, string body, string? parentId, Guid requestId, CancellationToken ct)
    {
        session.RequireSignIn();
        if (string.IsNullOrWhiteSpace(body) || body.Length > 2000) throw new ArgumentException("댓글을 2,000자 이내로 입력해 주세요.");
        await api.SendAsync($"v3/community/posts/{AppServiceClient.Segment(postId)}/comments", HttpMethod.Post, new { body, parent_comment_id = parentId, request_id = requestId }, ct);
    }
    public async Task ReportAsync(string kind, string id, string reason, string detail, Guid requestId, CancellationToken ct)
    {
        session.RequireSignIn();
        if (kind is not ("post" or "comment") || reason is not ("harassment" or "hate" or "spam" or "sexual" or "violence" or "privacy" or "other"))
            throw new ArgumentException("신고 항목을 확인해 주세요.");
        var response = await api.SendAsync("v3/community/reports", HttpMethod.Post, new { request_id = requestId, target_kind = kind, target_id = id, reason_code = reason, detail_text = detail }, ct);
        // A report counts as filed only when the response's received flag is set.
        if (!ServerJson.Flag(response, "received")) throw new InvalidDataException("신고 접수를 확인하지 못했습니다.");
    }
    public async Task BlockAsync(string memberId, bool enabled, CancellationToken ct)
    {
        session.RequireSignIn();
        // Blocking one's own account is refused locally, before any request.
        if (memberId == session.Account!.AccountId)
            throw new ArgumentException("본인은 차단할 수 없습니다.");
        await api.SendAsync("v3/community/blocks/" + AppServiceClient.Segment(memberId), HttpMethod.Put, new { enabled }, ct);
    }
    public async Task<JsonNode> ReadBlocksAsync(CancellationToken ct)
    {
        session.RequireSignIn();
        return await api.SendAsync("v3/community/blocks", cancellation: ct);
    }
    public async Task DeletePostAsync(string postId, bool confirmed, CancellationToken ct)
    {
        session.RequireSignIn();
        if (!confirmed) throw new InvalidOperationException("삭제 확인이 필요합니다.");
        await api.SendAsync("v3/community/posts/" + AppServiceClient.Segment(postId), HttpMethod.Delete, cancellation: ct);
    }
    public async Task JoinEventAsync(string postId, bool join, CancellationToken ct)
    {
        session.RequireSignIn();
        // A true join picks the join endpoint and false picks visit, both posted with an empty
        // body.
        await api.SendAsync($"v3/events/{AppServiceClient.Segment(postId)}/{(join ? "join" : "visit")}", HttpMethod.Post, new { }, ct);
    }
    public static string Initial(string text)
    {
        // FormKC composes conjoining jamo into syllables where possible, so decomposed and
        // precomposed forms map to the same initial. Empty or all-whitespace text maps to "#".
        text = text.Normalize(System.Text.NormalizationForm.FormKC).Trim();
        if (text.Length == 0) return "#";
        const string Choseong = "ㄱㄲㄴㄷㄸㄹㅁㅂㅃㅅㅆㅇㅈㅉㅊㅋㅌㅍㅎ";
        char c = text[0];
        // Each initial consonant spans 588 syllables (21 vowels times 28 finals). For '나' (U+B098)
        // the offset from '가' is 1176, which divides to 2 and gives ㄴ.
        if (c is >= '가' and <= '힣') return Choseong[(c - '가') / 588].ToString();
        // Leading consonant jamo U+1100 to U+1112 come in the same order as Choseong, so the
        // offset indexes it directly.
        if (c is >= '\u1100' and <= '\u1112') return Choseong[c - '\u1100'].ToString();
        // Any other first character is returned lowercased.
        return char.ToLowerInvariant(c).ToString();
    }
}
