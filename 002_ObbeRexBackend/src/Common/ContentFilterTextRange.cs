/*
 * Immutable record that pairs a start offset with a length.
 */
namespace ObbeRex.Backend.Common;

public sealed record ContentFilterTextRange(int start, int length);
