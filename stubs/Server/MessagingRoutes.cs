// Stand-in for the school API server: the messaging routes.
using MidaLix.Services;

namespace MidaLix.Server;

public static class MessagingRoutes
{
    public static void Map(WebApplication app, Store db)
    {
    }
}
