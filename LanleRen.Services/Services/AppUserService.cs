/*
 * Provides local sign-in and user upkeep for the POS, backed by the AppUsers table. Verify finds a
 * user by a trimmed, case-insensitive name and hashes the typed password with the stored hash, so
 * the same salt or the same legacy scheme is used. It then compares the two strings in fixed time.
 * SaveUser creates or updates a user by name, and it uses Hash to build a fresh salted value for
 * any new password.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using LanleRen.Core.Database;
using LanleRen.Core.Models;

namespace LanleRen.Services.Services;

/// <summary>
/// Local multi-user authentication and role management for the POS.
/// Roles: Owner, Reception, Accounts, Exchange.
/// </summary>
public sealed class AppUserService
{
    public const string Owner = "Owner";
    public const string Reception = "Reception";
    public const string Accounts = "Accounts";
    public const string Exchange = "Exchange";

    /// <summary>
    /// Lists only active users, with Owner accounts first and then the rest by name.
    /// </summary>
    public List<AppUser> GetActiveUsers()
    {
        using var conn = DatabaseContext.GetConnection();
        return conn.Query<AppUser>("SELECT Id, UserName, Role, PasswordHash, IsActive FROM AppUsers WHERE IsActive=1 ORDER BY CASE Role WHEN 'Owner' THEN 0 ELSE 1 END, UserName").ToList();
    }

    public bool Verify(string userName, string password, out AppUser? user)
    {
        user = null;
        using var conn = DatabaseContext.GetConnection();
        var u = conn.QueryFirstOrDefault<AppUser>(
            "SELECT Id, UserName, Role, PasswordHash, IsActive FROM AppUsers WHERE UserName=@name COLLATE NOCASE LIMIT 1",
            new { name = userName?.Trim() ?? string.Empty });
        // A missing user, an inactive user and a wrong password all give the same false result,
        // and the out user stays null.
        if (u is null || !u.IsActive || !FixedTimeEquals(u.PasswordHash, Hash(password, u.PasswordHash)))
        {
            return false;
        }
        user = u;
        return true;
    }

    public void SaveUser(string userName, string role, string? password)
    {
        // The name is trimmed here, and the lookup below ignores case, so " Ravi" and "ravi"
        // resolve to the same row.
        userName = (userName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(userName))
        {
            throw new InvalidOperationException("Enter a user name.");
        }
        if (role != Owner && role != Reception && role != Accounts && role != Exchange)
        {
            throw new InvalidOperationException("Choose a valid role.");
        }

        using var conn = DatabaseContext.GetConnection();
        var existing = conn.QueryFirstOrDefault<AppUser>(
            "SELECT Id, UserName, Role, PasswordHash, IsActive FROM AppUsers WHERE UserName=@name COLLATE NOCASE LIMIT 1",
            new { name = userName });
        if (existing is null)
        {
            if (string.IsNullOrWhiteSpace(password))
            {
                throw new InvalidOperationException("Enter a password for the new user.");
            }
            conn.Execute("INSERT INTO AppUsers (UserName, Role, PasswordHash, IsActive) VALUES (@name,@role,@hash,1)",
                new { name = userName, role, hash = Hash(password) });
            return;
        }

        // An Owner cannot be moved to another role, but any other user may be saved as Owner.
        if (existing.Role == Owner && role != Owner)
        {
            throw new InvalidOperationException("Owner role cannot be changed.");
        }

        // An empty password keeps the stored hash. Either update also sets IsActive back to 1, so
        // saving a deactivated user restores it.
        if (string.IsNullOrWhiteSpace(password))
        {
            conn.Execute("UPDATE AppUsers SET Role=@role, IsActive=1 WHERE Id=@id", new { role, id = existing.Id });
        }
        else
        {
            var hash = Hash(password);
            conn.Execute("UPDATE AppUsers SET Role=@role, PasswordHash=@hash, IsActive=1 WHERE Id=@id", new { role, hash, id = existing.Id });
        }
    }

    /// <summary>
    /// Without a stored hash, a new random salt gives "pbkdf2$salt$key" (PBKDF2-SHA256, hex), so
    /// equal passwords never share a hash. With one, the password is hashed the same way for the
    /// comparison: with its salt, or as plain SHA-256 hex for a hash saved before salting.
    /// </summary>
    public static string Hash(string raw, string? stored = null)
    {
        var parts = (stored ?? string.Empty).Split('$');
        // A stored value such as "pbkdf2$<salt>$<key>" splits into three parts and reuses its
        // salt. A new hash is 104 characters: 7 for "pbkdf2$", 32 hex for the 16-byte salt, 1 for
        // "$" and 64 hex for the 32-byte key.
        if (stored is null || (parts.Length == 3 && parts[0] == "pbkdf2"))
        {
            var salt = stored is null ? RandomNumberGenerator.GetBytes(16) : Convert.FromHexString(parts[1]);
            return "pbkdf2$" + Convert.ToHexString(salt) + "$" + Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(raw ?? string.Empty, salt, 600_000, HashAlgorithmName.SHA256, 32));
        }
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw ?? string.Empty))).ToLowerInvariant();
    }

    private static bool FixedTimeEquals(string a, string b)
    {
        // A salted hash (104 characters) never matches a legacy 64-character one, so this length
        // check returns early. The fixed-time compare then runs only on strings of equal length.
        if (a.Length != b.Length)
        {
            return false;
        }
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
    }
}
