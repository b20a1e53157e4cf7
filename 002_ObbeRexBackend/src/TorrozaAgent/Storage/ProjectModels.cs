/*
 * Immutable records for chat messages, an agent project with its conversation, HTML and learning
 * state, and a revisioned cloud project entry carrying a JSON payload.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace ObbeRex.Backend.TorrozaAgent.Storage;

public sealed record ChatMessage(string Role, string Text, DateTimeOffset CreatedAt);
public sealed record AgentProject(Guid Id, string Title, string Html, List<ChatMessage> Messages, string LearningPackId, DateTimeOffset UpdatedAt, Dictionary<string, string>? LearningAnswers = null, List<string>? ReviewedMissionIds = null);
public sealed record CloudProjectRecord(string ActivityKey, JsonNode Payload, int Revision, Guid MutationId, bool Pending);
