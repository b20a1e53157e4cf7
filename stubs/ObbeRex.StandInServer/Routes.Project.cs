// Stand-in for the company's API: the Project routes of the server contract.
namespace ObbeRex.StandInServer;

public static partial class StandInServer
{
    private static void MapProject(WebApplication app, State state)
    {
    }
}
