// Stand-in for the school API server (which can't be had here): an ASP.NET Core minimal API that
// keeps one school in memory. `dotnet run --project stubs/Server -- [--user NAME] [--password PASS] [--urls URL]`.
using MidaLix.Server;

var app = ServerApp.Build(args);
app.Run();

namespace MidaLix.Server
{
    public static class ServerApp
    {
        /// <summary>Builds the server; tests call this with their own --urls and start it in-process.</summary>
        public static WebApplication Build(string[] args)
        {
            string Arg(string name, string def) { int i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : def; }
            var builder = WebApplication.CreateBuilder(args);
            if (builder.Configuration["urls"] == null) builder.WebHost.UseUrls("http://localhost:5080");
            var store = new Store(Arg("--user", "admin"), Arg("--password", "admin123"));
            builder.Services.AddSingleton(store);
            var app = builder.Build();
            app.Use(async (ctx, next) =>
            {
                // Every api/ route but sign-in needs the bearer token of a signed-in user.
                var path = ctx.Request.Path.Value ?? "";
                if (path.StartsWith("/api/") && path != "/api/auth/login")
                {
                    var auth = ctx.Request.Headers.Authorization.ToString();
                    var user = auth.StartsWith("Bearer ") ? store.UserByToken(auth[7..]) : null;
                    if (user == null) { ctx.Response.StatusCode = 401; return; }
                    ctx.Items["user"] = user;
                }
                await next();
            });
            AccountRoutes.Map(app, store);
            PeopleRoutes.Map(app, store);
            AttendanceRoutes.Map(app, store);
            MessagingRoutes.Map(app, store);
            ReportRoutes.Map(app, store);
            return app;
        }

        /// <summary>The signed-in user of a request (set by the token check).</summary>
        public static UserRec Me(this HttpContext ctx) => (UserRec)ctx.Items["user"]!;
    }
}
