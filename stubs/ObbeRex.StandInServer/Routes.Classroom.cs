// Stand-in for the company's API: the Classroom routes of the server contract.
namespace ObbeRex.StandInServer;

public static partial class StandInServer
{
    private static void MapClassroom(WebApplication app, State state)
    {
    }
}
