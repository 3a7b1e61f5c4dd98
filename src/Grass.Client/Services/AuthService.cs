/*
 * Holds the signed-in user's token and profile in memory and mirrors them to auth.json under the
 * app data folder. SetAuth and UpdateToken rewrite the file, Logout clears the fields and deletes
 * it, and TryLoadSaved restores them, reporting whether a token was found.
 */
using System;
using System.IO;
using System.Text.Json;
using Grass.Data;

namespace Grass.Client.Services;

/// <summary>Manages JWT authentication state, persisted to disk.</summary>
public class AuthService
{
    private static readonly string AuthFilePath = Path.Combine(GrassPaths.AppData, "auth.json");

    public string? Token { get; private set; }
    public string? UserId { get; private set; }
    public string? UserEmail { get; private set; }
    public string? FirstName { get; private set; }
    public string? LastName { get; private set; }
    /// <summary>
    /// Never below 30: SetAuth and TryLoadSaved clamp it with Math.Max, so 7 becomes 30 while 90
    /// stays 90.
    /// </summary>
    public int RetentionDays { get; private set; } = 30;

    /// <summary>
    /// Checks only that a token is present; an expired token still counts until a refresh or logout
    /// replaces it.
    /// </summary>
    public bool IsAuthenticated => Token != null;

    /// <summary>Update just the JWT token (e.g. after refresh rotation).</summary>
    public void UpdateToken(string newToken)
    {
        // Profile fields are left as they are, and Save rewrites the whole file with them.
        Token = newToken;
        Save();
    }

    public void SetAuth(string token, string userId, string email, string? firstName, string? lastName, int retentionDays = 30)
    {
        Token = token;
        UserId = userId;
        UserEmail = email;
        FirstName = firstName;
        LastName = lastName;
        RetentionDays = Math.Max(30, retentionDays);
        Save();
    }

    public void Logout()
    {
        Token = null;
        UserId = null;
        UserEmail = null;
        FirstName = null;
        LastName = null;
        RetentionDays = 30;
        if (File.Exists(AuthFilePath)) File.Delete(AuthFilePath);
    }

    public bool TryLoadSaved()
    {
        if (!File.Exists(AuthFilePath)) return false;
        try
        {
            var json = File.ReadAllText(AuthFilePath);
            var data = JsonSerializer.Deserialize<AuthData>(json);
            // A file without a token is treated as signed out. An unreadable file or malformed
            // JSON falls to the catch, and because fields are assigned only after parsing
            // succeeds, state is left untouched whenever this returns false.
            if (data?.Token == null) return false;
            Token = data.Token;
            UserId = data.UserId;
            UserEmail = data.Email;
            FirstName = data.FirstName;
            LastName = data.LastName;
            RetentionDays = Math.Max(30, data.RetentionDays);
            return true;
        }
        catch { return false; }
    }

    private void Save()
    {
        var data = new AuthData { Token = Token!, UserId = UserId!, Email = UserEmail!, FirstName = FirstName, LastName = LastName, RetentionDays = RetentionDays };
        var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
        // The folder is created first so that the first save works when it does not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(AuthFilePath)!);
        File.WriteAllText(AuthFilePath, json);
    }

    private class AuthData
    {
        public required string Token { get; set; }
        public required string UserId { get; set; }
        public required string Email { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public int RetentionDays { get; set; } = 30;
    }
}
