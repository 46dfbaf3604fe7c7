// Stand-in for the school API server: the account routes.
using MidaLix.Services;

namespace MidaLix.Server;

public static class AccountRoutes
{
    public static void Map(WebApplication app, Store db)
    {
        app.MapPost("/api/auth/login", (LoginBody b) => db.Login(b.Username, b.Password) is { } s ? Results.Ok(s) : Results.Unauthorized());
        app.MapGet("/api/me", (HttpContext ctx) => { lock (db.Gate) return db.Session(ctx.Me()); });
    }

    public record LoginBody(string Username, string Password);
}
