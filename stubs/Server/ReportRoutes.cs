// Stand-in for the school API server: the report routes.
using MidaLix.Services;

namespace MidaLix.Server;

public static class ReportRoutes
{
    public static void Map(WebApplication app, Store db)
    {
    }
}
