// Stand-in for the school API server: the attendance routes.
using MidaLix.Services;

namespace MidaLix.Server;

public static class AttendanceRoutes
{
    public static void Map(WebApplication app, Store db)
    {
    }
}
