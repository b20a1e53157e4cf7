namespace ObbeRex.Backend.Common;

/// <summary>The empty JSON body <c>{}</c> that a POST sends when it has nothing else to say.</summary>
public sealed class RequestMarker { }
