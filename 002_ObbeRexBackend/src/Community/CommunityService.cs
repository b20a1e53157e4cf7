namespace ObbeRex.Backend.Community;

public sealed record CommunityAttachment(Guid Id, string FileName, string ContentType, string ImageData);
/// <summary>
/// The draft keeps its owner account and a request ID alongside the attachment paths.
/// </summary>
public sealed record CommunityDraft(string OwnerAccountId, Guid RequestId, string Board, string Title, string Body, List<string> AttachmentPaths);
