/*
 * Request and response bodies for account calls: registering, signing in, resetting a password,
 * requesting and checking emailed codes, refreshing a token, setting retention, checking for
 * updates and listing STUN servers. All are plain settable properties. Required strings start as
 * empty strings and optional ones are nullable, so an unset required field is "" rather than null.
 */
namespace Grass.Shared.DTOs;

/// <summary>Error body of a failed call.</summary>
public class ApiError
{
    public string? Message { get; set; }
}

public class RegisterRequest
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? PhoneNumber { get; set; }
}

public class LoginRequest
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
}

public class ForgotPasswordRequest
{
    public string Email { get; set; } = "";
}

public class RequestCodeRequest
{
    public string Email { get; set; } = "";
}

public class VerifyCodeRequest
{
    public string Email { get; set; } = "";
    public string Code { get; set; } = "";
}

/// <summary>Sends a token, expired or not, to be rotated for a new one.</summary>
public class RefreshRequest
{
    public string Token { get; set; } = "";
}

/// <summary>A signed-in session: what AuthService.SetAuth keeps.</summary>
public class AuthResponse
{
    /// <summary>
    /// Token is nullable, so a reader must check it before storing or sending it.
    /// </summary>
    public string? Token { get; set; }
    public string UserId { get; set; } = "";
    public string Email { get; set; } = "";
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    /// <summary>
    /// RetentionDays is an int, so it reads 0 when it is never set.
    /// </summary>
    public int RetentionDays { get; set; }
}

public class RetentionRequest
{
    public int RetentionDays { get; set; }
}

public class RetentionResponse
{
    public int RetentionDays { get; set; }
}

public class UpdateCheckResponse
{
    public bool UpdateAvailable { get; set; }
    public string? LatestVersion { get; set; }
}

public class StunServerListResponse
{
    /// <summary>
    /// Servers starts as an empty list, so a response built without servers holds an empty list,
    /// not null.
    /// </summary>
    public List<string> Servers { get; set; } = [];
}
