using Grass.Shared.DTOs;
using static GrassServer.GrassServerApp;

namespace GrassServer;

/// <summary>Contacts and shared folders between registered users.</summary>
public static class SharingRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/contacts", (HttpContext c, ServerState s) =>
        {
            lock (s.Lock)
                return Results.Ok(c.Caller().Contacts.Select(kv => Contact(kv.Key, s.Users.First(u => u.Id == kv.Value))).ToList());
        });

        api.MapPost("/contacts", (AddContactRequest r, HttpContext c, ServerState s) =>
        {
            lock (s.Lock)
            {
                var me = c.Caller();
                if (s.FindUser(r.Email) is not { } user) return Error(404, "No Grass user has that email address");
                if (user == me) return Error(400, "You cannot add yourself");
                var id = me.Contacts.FirstOrDefault(kv => kv.Value == user.Id).Key;
                if (id == Guid.Empty) me.Contacts[id = Guid.NewGuid()] = user.Id;
                return Results.Ok(Contact(id, user));
            }
        });

        api.MapDelete("/contacts/{id:guid}", (Guid id, HttpContext c, ServerState s) =>
        {
            lock (s.Lock)
                return c.Caller().Contacts.Remove(id) ? Results.Ok() : Error(404, "No such contact");
        });

        api.MapGet("/contacts/search", (string email, HttpContext c, ServerState s) =>
        {
            lock (s.Lock)
                return Results.Ok(new SearchUsersResponse
                {
                    Users = s.Users.Where(u => u != c.Caller() && u.Email.Contains(email.Trim(), StringComparison.OrdinalIgnoreCase))
                        .Select(u => Contact(Guid.Empty, u)).ToList(),
                });
        });

        api.MapGet("/shares", (HttpContext c, ServerState s) =>
        {
            lock (s.Lock)
                return Results.Ok(s.Shares.Where(x => (x.Owner == c.Caller() || x.Recipient == c.Caller()) && x.Status is "pending" or "accepted")
                    .Select(ShareDto).ToList());
        });

        api.MapGet("/shares/pending", (HttpContext c, ServerState s) =>
        {
            lock (s.Lock)
                return Results.Ok(s.Shares.Where(x => x.Recipient == c.Caller() && x.Status == "pending").Select(ShareDto).ToList());
        });

        api.MapPost("/shares", (CreateShareRequest r, HttpContext c, ServerState s) =>
        {
            lock (s.Lock)
            {
                if (s.FindUser(r.SharedWithEmail) is not { } recipient) return Error(404, "No Grass user has that email address");
                if (recipient == c.Caller()) return Error(400, "You cannot share with yourself");
                var share = new Share { Id = Guid.NewGuid().ToString(), FolderPath = r.FolderPath, Owner = c.Caller(), Recipient = recipient };
                s.Shares.Add(share);
                return Results.Ok(ShareDto(share));
            }
        });

        api.MapPost("/shares/accept", (ShareActionRequest r, HttpContext c, ServerState s) => Act(r, c, s, recipient: true, "accepted"));
        api.MapPost("/shares/decline", (ShareActionRequest r, HttpContext c, ServerState s) => Act(r, c, s, recipient: true, "declined"));
        api.MapPost("/shares/revoke", (ShareActionRequest r, HttpContext c, ServerState s) => Act(r, c, s, recipient: false, "revoked"));
    }

    /// <summary>Only the recipient accepts or declines a pending share; only the owner revokes.</summary>
    private static IResult Act(ShareActionRequest r, HttpContext c, ServerState s, bool recipient, string status)
    {
        lock (s.Lock)
        {
            var share = s.Shares.FirstOrDefault(x => x.Id == r.ShareId
                && (recipient ? x.Recipient == c.Caller() && x.Status == "pending" : x.Owner == c.Caller() && x.Status != "revoked"));
            if (share == null) return Error(404, "No such share for you");
            share.Status = status;
            // A declined or revoked share no longer relates the two sides' peers.
            if (status != "accepted")
                foreach (var peer in s.HubPeers.Values) peer.Groups.Remove(share.Id);
            return Results.Ok();
        }
    }

    private static ContactResponse Contact(Guid id, User user) =>
        new() { Id = id, Email = user.Email, FirstName = user.FirstName, LastName = user.LastName };

    private static ShareResponse ShareDto(Share share) => new()
    {
        ShareId = share.Id,
        FolderPath = share.FolderPath,
        Status = share.Status,
        SharedByUserId = share.Owner.Id,
        SharedByEmail = share.Owner.Email,
        SharedWithEmail = share.Recipient.Email,
    };
}
