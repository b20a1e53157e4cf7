// Stand-in for the company's API: the Agent routes of the server contract.
namespace ObbeRex.StandInServer;

public static partial class StandInServer
{
    private static void MapAgent(WebApplication app, State state)
    {
    }
}
