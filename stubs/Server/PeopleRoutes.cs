// Stand-in for the school API server: the people routes.
using MidaLix.Services;

namespace MidaLix.Server;

public static class PeopleRoutes
{
    public static void Map(WebApplication app, Store db)
    {
    }
}
