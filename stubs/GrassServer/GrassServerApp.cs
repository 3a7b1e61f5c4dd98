using Grass.Shared.DTOs;

namespace GrassServer;

/// <summary>Builds the stand-in server, so that tests can start it in their own process.</summary>
public static class GrassServerApp
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<ServerState>();
        builder.Services.AddSignalR();
        var app = builder.Build();

        app.MapHub<PeerHub>("/hubs/peers");
        AccountRoutes.Map(app);
        var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
        {
            var state = context.HttpContext.RequestServices.GetRequiredService<ServerState>();
            User? user;
            lock (state.Lock) user = state.UserForToken(BearerToken(context.HttpContext));
            if (user == null) return Error(401, "Sign in again");
            context.HttpContext.Items[nameof(User)] = user;
            return await next(context);
        });
        SharingRoutes.Map(api);
        BackupRoutes.Map(api);
        TelemetryRoutes.Map(app, api);
        return app;
    }

    /// <summary>From the Authorization header, or the query string where SignalR's WebSockets put it.</summary>
    public static string? BearerToken(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ") ? header[7..] : context.Request.Query["access_token"].FirstOrDefault();
    }

    public static User Caller(this HttpContext context) => (User)context.Items[nameof(User)]!;

    public static IResult Error(int status, string message) => Results.Json(new ApiError { Message = message }, statusCode: status);
}
