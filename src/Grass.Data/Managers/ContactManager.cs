/*
 * Stores and reads address-book contacts in the SQLite contacts table through the shared
 * GrassDatabase, passing every SQL value as a named parameter. Every query selects the same six
 * columns in the same order, so MapContact can read them by position. A contact with no UserId is
 * written as SQL NULL and read back as null. Single-row lookups take the first mapped row, or
 * return null when nothing matches.
 */
using Microsoft.Data.Sqlite;
using Grass.Core.Models;

namespace Grass.Data.Managers;

/// <summary>
/// CRUD operations for contacts — GRASS users in the user's address book.
/// </summary>
public class ContactManager
{
    /// <summary>
    /// The caller supplies the database wrapper, and this class only sends statements through it.
    /// </summary>
    private readonly GrassDatabase _db;

    public ContactManager(GrassDatabase db)
    {
        _db = db;
    }

    public async Task AddContactAsync(ContactRecord contact)
    {
        // A C# null UserId is replaced with DBNull.Value so the column is stored as SQL NULL. The
        // statement is a plain INSERT with no conflict clause.
        await _db.ExecuteAsync(
            """
            INSERT INTO contacts (contact_id, first_name, last_name, email, user_id, status)
            VALUES (@id, @first, @last, @email, @userId, @status)
            """,
            new SqliteParameter("@id", contact.ContactId),
            new SqliteParameter("@first", contact.FirstName),
            new SqliteParameter("@last", contact.LastName),
            new SqliteParameter("@email", contact.Email),
            new SqliteParameter("@userId", (object?)contact.UserId ?? DBNull.Value),
            new SqliteParameter("@status", contact.Status));
    }

    public async Task<ContactRecord?> GetContactAsync(string contactId)
    {
        return (await _db.QueryAsync(
            "SELECT contact_id, first_name, last_name, email, user_id, status FROM contacts WHERE contact_id = @id",
            MapContact,
            new SqliteParameter("@id", contactId))).FirstOrDefault();
    }

    public async Task<ContactRecord?> GetContactByEmailAsync(string email)
    {
        return (await _db.QueryAsync(
            "SELECT contact_id, first_name, last_name, email, user_id, status FROM contacts WHERE email = @email COLLATE NOCASE",
            MapContact,
            new SqliteParameter("@email", email))).FirstOrDefault();
    }

    public async Task<List<ContactRecord>> GetAllContactsAsync()
    {
        // Results are sorted by first name, then by last name. No further order is set for rows
        // that tie on both.
        return await _db.QueryAsync(
            "SELECT contact_id, first_name, last_name, email, user_id, status FROM contacts ORDER BY first_name, last_name",
            MapContact);
    }

    public async Task UpdateStatusAsync(string contactId, string status)
    {
        // The status text is stored as given without any check. If no row has the id, nothing
        // changes and no error is raised.
        await _db.ExecuteAsync(
            "UPDATE contacts SET status = @status WHERE contact_id = @id",
            new SqliteParameter("@id", contactId),
            new SqliteParameter("@status", status));
    }

    public async Task RemoveContactAsync(string contactId)
    {
        await _db.ExecuteAsync(
            "DELETE FROM contacts WHERE contact_id = @id",
            new SqliteParameter("@id", contactId));
    }

    public async Task<int> GetContactCountAsync()
    {
        // SQLite returns COUNT(*) as a boxed integer, and Convert.ToInt32 narrows it to an int.
        return Convert.ToInt32(await _db.ExecuteScalarAsync("SELECT COUNT(*) FROM contacts"));
    }

    /// <summary>
    /// The column positions 0–5 must match the SELECT lists above. Only user_id is checked for
    /// NULL; the other columns are read as strings.
    /// </summary>
    private static ContactRecord MapContact(SqliteDataReader reader)
    {
        return new ContactRecord
        {
            ContactId = reader.GetString(0),
            FirstName = reader.GetString(1),
            LastName = reader.GetString(2),
            Email = reader.GetString(3),
            UserId = reader.IsDBNull(4) ? null : reader.GetString(4),
            Status = reader.GetString(5)
        };
    }
}
