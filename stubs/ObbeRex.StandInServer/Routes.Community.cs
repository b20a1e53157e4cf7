// Stand-in for the company's API: the Community routes of the server contract, and the Supabase-style
// storage route that serves the community photos.
using System.Text.Json.Nodes;

namespace ObbeRex.StandInServer;

public static partial class StandInServer
{
    private static void MapCommunity(WebApplication app, State state)
    {
        const int PageSize = 20;
        string PhotoUrl(HttpContext context, CommunityPhoto photo) => Origin(context) + "/storage/v1/object/sign/native-community-images/" + photo.ObjectName + "?token=" + photo.Token;
        IEnumerable<CommunityComment> VisibleComments(CommunityPost post, Member? viewer) => post.Comments.Where(x => !x.Removed && !state.HasBlocked(viewer, x.Author));
        // The top-level comment a reply's thread starts from (a reply's parent is always written before it).
        CommunityComment Thread(CommunityPost post, CommunityComment comment) => post.Comments.FirstOrDefault(x => x.Id == comment.ParentId) is { } parent ? Thread(post, parent) : comment;

        // K1: a board's posts, newest first, 20 a page; searched, or the caller's bookmarks.
        app.MapGet("/v3/community/posts", (HttpContext context) =>
        {
            var query = context.Request.Query;
            var board = query["board"].ToString();
            var search_field = query["search_field"].ToString() is { Length: > 0 } field ? field : "all";
            var search = query["search"].ToString().Normalize().Trim();
            var bookmarks_only = query["bookmarks_only"].ToString() == "true";
            if (!State.CommunityBoards.Contains(board) || !int.TryParse(query["page"], out var page) || page < 1 || search_field is not ("all" or "title" or "author" or "body"))
                return Fail(400, "bad_request", "게시판과 검색 범위를 확인해 주세요.");
            lock (state.Gate)
            {
                var caller = state.Caller(context);
                if (bookmarks_only && caller is null) return Unauthorized();
                var posts = state.Posts.Where(x => !x.Removed && !state.HasBlocked(caller, x.Author))
                    .Where(x => bookmarks_only ? x.Bookmarks.Contains(caller!) : x.Board == board)
                    .Where(x => search == "" || search_field switch
                    {
                        "title" => x.Title.Contains(search, StringComparison.OrdinalIgnoreCase),
                        "author" => x.Author.Name.Contains(search, StringComparison.OrdinalIgnoreCase),
                        "body" => x.Body.Contains(search, StringComparison.OrdinalIgnoreCase),
                        _ => x.Title.Contains(search, StringComparison.OrdinalIgnoreCase) || x.Body.Contains(search, StringComparison.OrdinalIgnoreCase) || x.Author.Name.Contains(search, StringComparison.OrdinalIgnoreCase),
                    })
                    .OrderByDescending(x => x.CreatedAt).Skip((page - 1) * PageSize).Take(PageSize);
                var list = new JsonArray();
                foreach (var post in posts)
                    list.Add(new JsonObject
                    {
                        ["id"] = post.Id, ["title"] = post.Title, ["body"] = post.Body, ["author_name"] = post.Author.Name, ["created_at"] = When(post.CreatedAt),
                        ["like_count"] = post.Likes.Count, ["comment_count"] = VisibleComments(post, caller).Count(),
                    });
                return Ok(new JsonObject { ["can_write"] = state.CanWrite(caller, board), ["posts"] = list });
            }
        });

        // K2: one post with its photos, the caller's reactions and the comments they have not blocked.
        app.MapGet("/v3/community/posts/{postId}", (HttpContext context, string postId) =>
        {
            lock (state.Gate)
            {
                var caller = state.Caller(context);
                if (state.FindPost(postId) is not { } post) return NotFound();
                var comments = new JsonArray();
                // Each thread in the order it was started, its replies after it in the order they were written.
                foreach (var comment in VisibleComments(post, caller).OrderBy(x => post.Comments.IndexOf(Thread(post, x))))
                    comments.Add(new JsonObject { ["id"] = comment.Id, ["author_name"] = comment.Author.Name, ["body"] = comment.Body, ["parent_id"] = comment.ParentId });
                return Ok(new JsonObject
                {
                    ["post"] = new JsonObject
                    {
                        ["title"] = post.Title, ["body"] = post.Body, ["author_name"] = post.Author.Name, ["author_id"] = post.Author.AccountId,
                        ["created_at"] = When(post.CreatedAt), ["board"] = post.Board,
                    },
                    ["attachments"] = new JsonArray(post.Photos.Select(x => (JsonNode?)new JsonObject { ["url"] = PhotoUrl(context, x) }).ToArray()),
                    ["can_react"] = caller is not null && caller.Role != "tester",
                    ["liked_by_me"] = caller is not null && post.Likes.Contains(caller), ["disliked_by_me"] = caller is not null && post.Dislikes.Contains(caller),
                    ["bookmarked_by_me"] = caller is not null && post.Bookmarks.Contains(caller), ["joined_by_me"] = caller is not null && post.Joined.Contains(caller),
                    ["can_write"] = state.CanComment(caller), ["like_count"] = post.Likes.Count, ["comments"] = comments,
                });
            }
        });

        // K3: a new post on a board the caller may write to; photos go to storage; the content filter
        // rejects a post holding an enabled community term, naming the terms.
        app.MapPost("/v3/community/posts", async (HttpContext context) =>
        {
            var body = await Body(context);
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } caller) return Unauthorized();
                var board = Text(body, "board");
                if (!State.CommunityBoards.Contains(board)) return Fail(400, "invalid_board", "게시판을 확인해 주세요.");
                if (!state.CanWrite(caller, board)) return Fail(403, "forbidden", "현재 계정으로 이 게시판에 작성할 수 없습니다.");
                var request_id = Text(body, "request_id");
                if (state.Posts.FirstOrDefault(x => x.Author == caller && x.RequestId == request_id && request_id != "") is { } earlier)
                    return Ok(new JsonObject { ["server_post_id"] = earlier.Id });
                var title = body["title"]?.GetValue<string>()?.Trim() ?? "";
                var text = Text(body, "body");
                var attachments = body["inline_attachments"] as JsonArray ?? [];
                if (title.Length is < 3 or > 120 || string.IsNullOrWhiteSpace(text) || text.Length > 20000 || attachments.Count > 3)
                    return Fail(400, "invalid_post", "제목은 3~120자, 사진은 최대 3장으로 작성해 주세요.");
                var matches = state.FilterMatches(title + "\n" + text);
                if (matches.Count > 0)
                    return Fail(422, "content_filter_rejected", "사용할 수 없는 표현이 있습니다. 표시된 부분을 고쳐 주세요.",
                        new JsonObject { ["content_filter_matches"] = new JsonArray(matches.Select(x => (JsonNode?)new JsonObject { ["term"] = x.Term, ["match_mode"] = x.MatchMode }).ToArray()) });
                var post = new CommunityPost { Author = caller, RequestId = request_id, Board = board, Title = title, Body = text };
                foreach (var attachment in attachments)
                {
                    var content_type = Text(attachment, "content_type");
                    var data = Convert.FromBase64String(Text(attachment, "image_data"));
                    if (content_type is not ("image/png" or "image/jpeg" or "image/webp") || data.Length is 0 or > 5_000_000)
                        return Fail(400, "invalid_attachment", "사진은 PNG/JPEG/WebP, 장당 5MB 이하로 선택해 주세요.");
                    var extension = content_type["image/".Length..].Replace("jpeg", "jpg");
                    post.Photos.Add(new CommunityPhoto { ObjectName = post.Id + "/" + Guid.NewGuid() + "." + extension, Token = NewToken(), ContentType = content_type, Data = data });
                }
                state.Posts.Add(post);
                return Ok(new JsonObject { ["server_post_id"] = post.Id });
            }
        });

        // K4: like, dislike (one of the two) and bookmark.
        app.MapPut("/v3/community/posts/{postId}/{kind}", async (HttpContext context, string postId, string kind) =>
        {
            var body = await Body(context);
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } caller) return Unauthorized();
                if (state.FindPost(postId) is not { } post) return NotFound();
                if (kind is not ("like" or "dislike" or "bookmark")) return NotFound();
                if (kind != "bookmark" && caller.Role == "tester") return Forbidden();
                var enabled = body["enabled"]?.GetValue<bool>() == true;
                var (set, other) = kind switch { "like" => (post.Likes, post.Dislikes), "dislike" => (post.Dislikes, post.Likes), _ => (post.Bookmarks, null) };
                if (enabled) { set.Add(caller); other?.Remove(caller); } else set.Remove(caller);
                return Ok(new JsonObject { ["enabled"] = enabled, ["like_count"] = post.Likes.Count });
            }
        });

        // K5: a comment or a reply; the request_id makes a retry return the same comment.
        app.MapPost("/v3/community/posts/{postId}/comments", async (HttpContext context, string postId) =>
        {
            var body = await Body(context);
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } caller) return Unauthorized();
                if (state.FindPost(postId) is not { } post) return NotFound();
                if (!state.CanComment(caller)) return Fail(403, "forbidden", "현재 계정으로 댓글을 쓸 수 없습니다.");
                var request_id = Text(body, "request_id");
                if (post.Comments.FirstOrDefault(x => x.Author == caller && x.RequestId == request_id && request_id != "") is { } earlier)
                    return Ok(new JsonObject { ["comment_id"] = earlier.Id });
                var text = Text(body, "body");
                var parent = body["parent_comment_id"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(text) || text.Length > 2000) return Fail(400, "invalid_comment", "댓글을 2,000자 이내로 입력해 주세요.");
                if (parent is not null && !post.Comments.Any(x => x.Id == parent && !x.Removed)) return Fail(400, "invalid_parent", "답글을 달 댓글을 찾을 수 없습니다.");
                var comment = new CommunityComment { Author = caller, RequestId = request_id, Body = text, ParentId = parent };
                post.Comments.Add(comment);
                return Ok(new JsonObject { ["comment_id"] = comment.Id });
            }
        });

        // K6: the author or an admin deletes a post.
        app.MapDelete("/v3/community/posts/{postId}", (HttpContext context, string postId) =>
        {
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } caller) return Unauthorized();
                if (state.FindPost(postId) is not { } post) return NotFound();
                if (post.Author != caller && caller.Role != "admin") return Forbidden();
                post.Removed = true;
                return Ok(new JsonObject { ["deleted"] = true });
            }
        });

        // K7: a report on a post or a comment, for the admins' list.
        app.MapPost("/v3/community/reports", async (HttpContext context) =>
        {
            var body = await Body(context);
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } caller) return Unauthorized();
                var request_id = Text(body, "request_id");
                if (state.Reports.Any(x => x.Reporter == caller && x.RequestId == request_id && request_id != "")) return Ok(new JsonObject { ["received"] = true });
                var kind = Text(body, "target_kind");
                var target = Text(body, "target_id");
                var reason = Text(body, "reason_code");
                if (reason is not ("harassment" or "hate" or "spam" or "sexual" or "violence" or "privacy" or "other")) return Fail(400, "invalid_reason", "신고 항목을 확인해 주세요.");
                var found = kind switch
                {
                    "post" => state.FindPost(target) is not null,
                    "comment" => state.Posts.Any(x => !x.Removed && x.Comments.Any(c => c.Id == target && !c.Removed)),
                    _ => false,
                };
                if (!found) return NotFound();
                state.Reports.Add(new CommunityReport { Reporter = caller, RequestId = request_id, TargetKind = kind, TargetId = target, ReasonCode = reason, Detail = Text(body, "detail_text") });
                return Ok(new JsonObject { ["received"] = true });
            }
        });

        // K8 and K9: the caller's blocks; a blocked member's posts and comments are hidden from the caller.
        app.MapPut("/v3/community/blocks/{memberId}", async (HttpContext context, string memberId) =>
        {
            var body = await Body(context);
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } caller) return Unauthorized();
                if (state.FindById(memberId) is not { } member) return NotFound();
                if (member == caller) return Fail(400, "self_block", "본인은 차단할 수 없습니다.");
                var enabled = body["enabled"]?.GetValue<bool>() == true;
                if (!state.Blocks.TryGetValue(caller, out var blocked)) state.Blocks[caller] = blocked = [];
                if (enabled) blocked.Add(member); else blocked.Remove(member);
                return Ok(new JsonObject { ["enabled"] = enabled });
            }
        });
        app.MapGet("/v3/community/blocks", (HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } caller) return Unauthorized();
                var members = state.Blocks.TryGetValue(caller, out var blocked) ? blocked : [];
                return Ok(new JsonObject { ["members"] = new JsonArray(members.Select(x => (JsonNode?)new JsonObject { ["id"] = x.AccountId, ["name"] = x.Name }).ToArray()) });
            }
        });

        // K10: joining or visiting an event post.
        app.MapPost("/v3/events/{postId}/{kind}", (HttpContext context, string postId, string kind) =>
        {
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } caller) return Unauthorized();
                if (state.FindPost(postId) is not { Board: "events" } post || kind is not ("join" or "visit")) return NotFound();
                (kind == "join" ? post.Joined : post.Visited).Add(caller);
                return Ok(new JsonObject { ["joined"] = post.Joined.Contains(caller) });
            }
        });

        // PH: a stored photo, only under its signed path with its token; no bearer.
        app.MapGet("/storage/v1/object/sign/native-community-images/{**objectName}", (HttpContext context, string objectName) =>
        {
            var token = context.Request.Query["token"].ToString();
            lock (state.Gate)
            {
                var photo = state.Posts.SelectMany(x => x.Photos).FirstOrDefault(x => x.ObjectName == objectName);
                // Supabase signs each signed-URL token itself and lets it expire after the time
                // chosen when the URL was made; this stub instead checks the token for an exact
                // match against the random one stored with the photo, and that token never
                // expires.
                if (photo is null || photo.Token != token)
                    return Fail(400, "invalid_signature", "사진 서명이 올바르지 않습니다.");
                return Results.Bytes(photo.Data, photo.ContentType);
            }
        });
    }
}
