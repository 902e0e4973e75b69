/*
 * Holds one user's name, role, password hash and active flag; a new user defaults to the Reception
 * role and starts active.
 */
namespace LanleRen.Core.Models;

public sealed class AppUser
{
    public int Id { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string Role { get; set; } = "Reception";
    public string PasswordHash { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
}
