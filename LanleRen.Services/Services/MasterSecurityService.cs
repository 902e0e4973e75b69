/*
 * Checks and replaces the master password, stored as a hash in the AppSecuritySettings row with Id
 * 1. Verify passes the candidate and the stored hash to AppUserService.Hash and compares the
 * result with the stored hash in fixed time. ChangeMasterPassword requires Verify to pass before
 * it validates the new password and writes its hash.
 */
using Dapper;
using LanleRen.Core.Database;
using System.Security.Cryptography;
using System.Text;

namespace LanleRen.Services.Services;

public sealed class MasterSecurityService
{
    public bool Verify(string password)
    {
        using var conn = DatabaseContext.GetConnection();
        var hash = conn.QueryFirstOrDefault<string>("SELECT MasterPasswordHash FROM AppSecuritySettings WHERE Id=1");
        // A missing or blank stored hash makes verification fail, so no password matches.
        return !string.IsNullOrWhiteSpace(hash) && FixedTimeEquals(hash, AppUserService.Hash(password, hash));
    }

    public void ChangeMasterPassword(string currentPassword, string newPassword, string confirmPassword)
    {
        if (!Verify(currentPassword))
            throw new InvalidOperationException("Current master password is incorrect.");

        if (string.IsNullOrWhiteSpace(newPassword) || newPassword.Length < 6)
            throw new InvalidOperationException("New password must contain at least 6 characters.");

        // Ordinal comparison, so the confirmation must match exactly, including case.
        if (!StringComparer.Ordinal.Equals(newPassword, confirmPassword))
            throw new InvalidOperationException("New password and confirmation do not match.");

        var newHash = AppUserService.Hash(newPassword);
        using var conn = DatabaseContext.GetConnection();
        using var tx = conn.BeginTransaction();
        conn.Execute("UPDATE AppSecuritySettings SET MasterPasswordHash=@hash WHERE Id=1", new { hash = newHash }, tx);
        tx.Commit();
    }

    private static bool FixedTimeEquals(string left, string right)
        => left.Length == right.Length && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(left), Encoding.UTF8.GetBytes(right));
}
