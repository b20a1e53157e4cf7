// Stand-in for the company's API: the Administration routes of the server contract.
namespace ObbeRex.StandInServer;

public static partial class StandInServer
{
    private static void MapAdministration(WebApplication app, State state)
    {
    }
}
