/*
 * Holds one token string that can be read (possibly null), written or deleted.
 */
namespace ObbeRex.Backend.Common;

public interface ICredentialStore
{
    string? Read();
    void Write(string token);
    void Delete();
}
