/*
 * Starts the GrassServer web application inside the test process on loopback port 0 and reads back
 * the address it actually bound. It exposes the server's ServerState so tests can inspect what the
 * server recorded. SignUpAsync calls the register, request-code and verify-code endpoints in that
 * order, reading the code from the state's mail outbox between the second and third calls.
 * ClientFor then builds an authenticated client from the token that comes back.
 */
using System.Net.Http.Json;
using Grass.Shared.DTOs;
using GrassServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace Grass.Tests;

/// <summary>The server stand-in, started in this process on a free loopback port.</summary>
public sealed class TestServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    public string Url { get; }
    public ServerState State { get; }

    private TestServer(WebApplication app)
    {
        _app = app;
        // Port 0 leaves the choice of port to the operating system, so the real address can only
        // be read from the server features once the app has started.
        Url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        State = app.Services.GetRequiredService<ServerState>();
    }

    public static async Task<TestServer> StartAsync(params string[] settings)
    {
        // The caller's settings are appended after the defaults for URL and log level.
        var app = GrassServerApp.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning", .. settings]);
        await app.StartAsync();
        return new TestServer(app);
    }

    /// <summary>The one-time code the mail stand-in last logged for this address.</summary>
    public string LastCode(string email)
    {
        lock (State.Lock)
            return State.MailOutbox.Last(m => m.StartsWith(email + ":"))[^6..];
    }

    /// <summary>Registers a user and signs in with the emailed code, the way the sign-in window does.</summary>
    public async Task<AuthResponse> SignUpAsync(string email, string firstName = "Test")
    {
        using var http = new HttpClient { BaseAddress = new Uri(Url) };
        (await http.PostAsJsonAsync("api/register", new RegisterRequest { Email = email, Password = "correct horse", FirstName = firstName })).EnsureSuccessStatusCode();
        (await http.PostAsJsonAsync("api/request-code", new RequestCodeRequest { Email = email })).EnsureSuccessStatusCode();
        var response = await http.PostAsJsonAsync("api/verify-code", new VerifyCodeRequest { Email = email, Code = LastCode(email) });
        return (await response.Content.ReadFromJsonAsync<AuthResponse>())!;
    }

    public HttpClient ClientFor(AuthResponse auth)
    {
        // Each call returns a new client that carries the token as a Bearer header; the caller
        // disposes it.
        var http = new HttpClient { BaseAddress = new Uri(Url) };
        http.DefaultRequestHeaders.Authorization = new("Bearer", auth.Token);
        return http;
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
