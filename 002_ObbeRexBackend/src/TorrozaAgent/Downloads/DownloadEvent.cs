/*
 * Immutable record holding an event id, project id, text field and timestamp.
 */
namespace ObbeRex.Backend.TorrozaAgent.Downloads;

public sealed record DownloadEvent(Guid EventId, Guid ProjectId, string HtmlSha256, DateTimeOffset DownloadedAt);
