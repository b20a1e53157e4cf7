// Stand-in for the company's API: the Account routes of the server contract.
namespace ObbeRex.StandInServer;

public static partial class StandInServer
{
    private static void MapAccount(WebApplication app, State state)
    {
    }
}
