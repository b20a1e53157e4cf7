/*
 * Wraps the app service client for community banners: it reads the server's banner items into an
 * array and asks the server to hide one banner, either for today or permanently.
 */
namespace ObbeRex.Backend.Notifications;

using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using ObbeRex.Backend.Common;

public sealed class AnnouncementService(AppServiceClient api)
{
    public async Task<JsonNode[]> ReadAsync(CancellationToken ct) => ServerJson.Items(await api.SendAsync("v3/community/banners", cancellation: ct), "banners").ToArray();
    public async Task HideAsync(string id, string mode, CancellationToken ct)
    {
        // Only these two scopes pass, and anything else fails before a request is sent.
        if (mode is not ("today" or "permanent")) throw new ArgumentException("닫기 범위를 확인해 주세요.");
        await api.SendAsync($"v3/community/banners/{AppServiceClient.Segment(id)}/hide", HttpMethod.Put, new { duration_mode = mode }, ct);
    }
}
