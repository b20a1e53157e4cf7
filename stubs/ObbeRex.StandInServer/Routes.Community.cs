// Stand-in for the company's API: the Community routes of the server contract.
namespace ObbeRex.StandInServer;

public static partial class StandInServer
{
    private static void MapCommunity(WebApplication app, State state)
    {
    }
}
