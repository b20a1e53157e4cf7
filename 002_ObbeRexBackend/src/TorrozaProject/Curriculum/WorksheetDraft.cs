/*
 * Records edited worksheet content with its base revision, a mutation Guid and a pending flag.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using ObbeRex.Backend.Account.Login;

namespace ObbeRex.Backend.TorrozaProject.Curriculum;

public sealed record WorksheetDraft(string Content, int BaseRevision, Guid MutationId, bool Pending);
