namespace Grass.Shared.DTOs;

public class ContactResponse
{
    public Guid Id { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string Email { get; set; } = "";
}

public class AddContactRequest
{
    public string Email { get; set; } = "";
}

/// <summary>Registered users whose email matched the search.</summary>
public class SearchUsersResponse
{
    public List<ContactResponse> Users { get; set; } = [];
}

/// <summary>A folder shared by one user with another; Status is pending, accepted, declined or revoked.</summary>
public class ShareResponse
{
    public string ShareId { get; set; } = "";
    public string FolderPath { get; set; } = "";
    public string Status { get; set; } = "";
    public string? SharedByUserId { get; set; }
    public string? SharedByEmail { get; set; }
    public string? SharedWithEmail { get; set; }
}

/// <summary>FolderPath is relative to the owner's sync root.</summary>
public class CreateShareRequest
{
    public string FolderPath { get; set; } = "";
    public string SharedWithEmail { get; set; } = "";
}

public class ShareActionRequest
{
    public string ShareId { get; set; } = "";
}
