using System.Security.Cryptography;
using Grass.Shared.DTOs;
using static GrassServer.GrassServerApp;

namespace GrassServer;

/// <summary>Sign-up and sign-in, the routes that need no token.</summary>
public static class AccountRoutes
{
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);

    public static void Map(WebApplication app)
    {
        app.MapPost("/api/register", (RegisterRequest r, ServerState s) =>
        {
            if (!r.Email.Contains('@') || r.Password.Length < 8)
                return Error(400, "An email address and a password of at least 8 characters are needed");
            lock (s.Lock)
            {
                if (s.FindUser(r.Email) != null) return Error(409, "That email address is already registered");
                var salt = RandomNumberGenerator.GetBytes(16);
                s.Users.Add(new User
                {
                    Id = Guid.NewGuid().ToString(),
                    Email = r.Email.Trim(),
                    Salt = salt,
                    PasswordHash = ServerState.HashPassword(r.Password, salt),
                    FirstName = r.FirstName,
                    LastName = r.LastName,
                    PhoneNumber = r.PhoneNumber,
                });
            }
            return Results.Ok();
        });

        app.MapPost("/api/login", (LoginRequest r, ServerState s) =>
        {
            lock (s.Lock)
            {
                var user = s.FindUser(r.Email);
                return user != null && CryptographicOperations.FixedTimeEquals(user.PasswordHash, ServerState.HashPassword(r.Password, user.Salt))
                    ? Results.Ok()
                    : Error(401, "Wrong email address or password");
            }
        });

        app.MapPost("/api/forgot-password", (ForgotPasswordRequest r, ServerState s) =>
        {
            // The answer is the same whether or not the address is registered.
            lock (s.Lock)
                if (s.FindUser(r.Email) is { } user)
                    s.Mail(user.Email, "A password reset was asked for this account. If it was not you, ignore this message.");
            return Results.Ok();
        });

        app.MapPost("/api/request-code", (RequestCodeRequest r, ServerState s) =>
        {
            lock (s.Lock)
            {
                if (s.FindUser(r.Email) is not { } user) return Error(404, "No account has that email address");
                var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
                s.Codes[user.Email] = (code, DateTime.UtcNow + CodeLifetime);
                s.Mail(user.Email, $"Your Grass sign-in code is {code}");
            }
            return Results.Ok();
        });

        app.MapPost("/api/verify-code", (VerifyCodeRequest r, ServerState s) =>
        {
            lock (s.Lock)
            {
                var user = s.FindUser(r.Email);
                if (user == null || !s.Codes.TryGetValue(user.Email, out var sent) || sent.Expires < DateTime.UtcNow || sent.Code != r.Code.Trim())
                    return Error(401, "Wrong or expired code");
                s.Codes.Remove(user.Email);
                return Results.Ok(s.Session(user));
            }
        });

        // An expired token may be rotated; the old one stops working.
        app.MapPost("/api/refresh", (RefreshRequest r, ServerState s) =>
        {
            lock (s.Lock)
            {
                if (!s.Tokens.Remove(r.Token, out var old)) return Error(401, "Unknown token");
                return Results.Ok(s.Session(s.Users.First(u => u.Id == old.UserId)));
            }
        });
    }
}
