/*
 * Holds an agent's reply as a pair of explanation text and HTML.
 */
namespace ObbeRex.Backend.TorrozaAgent.Workspace;

public sealed record AgentReply(string Explanation, string Html);
