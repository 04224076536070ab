/*
 * Holds one account's identity, role, stored password hash and salt, and enabled state. Accounts
 * start enabled, and Create hashes the plain password through PasswordHasher before calling the
 * constructor. ChangePassword replaces the hash and salt together, so they always come from the
 * same call. Disable and Enable flip IsEnabled and keep DisabledAt in step, so DisabledAt is set
 * only while the account is disabled.
 */
namespace LandeRia;

/// <summary>A BRILEVIO Pilot user account.</summary>
public sealed class BrilevioUser
{
    /// <summary>
    /// Takes an already hashed password. A blank or whitespace user name throws ArgumentException,
    /// a null hash or salt throws ArgumentNullException, and a null display name becomes an empty
    /// string.
    /// </summary>
    public BrilevioUser(
        int id,
        string userName,
        string displayName,
        UserRole role,
        string passwordHash,
        string passwordSalt,
        DateTime createdAt)
    {
        if (string.IsNullOrWhiteSpace(userName))
        {
            throw new ArgumentException("UserName is required.", nameof(userName));
        }
        ArgumentNullException.ThrowIfNull(passwordHash, nameof(passwordHash));
        ArgumentNullException.ThrowIfNull(passwordSalt, nameof(passwordSalt));

        Id = id;
        UserName = userName;
        DisplayName = displayName ?? string.Empty;
        Role = role;
        PasswordHash = passwordHash;
        PasswordSalt = passwordSalt;
        IsEnabled = true;
        CreatedAt = createdAt;
    }

    public int Id { get; }

    public string UserName { get; }

    /// <summary>Name shown to people instead of the user name.</summary>
    public string DisplayName { get; set; }

    /// <summary>Admin or General user.</summary>
    public UserRole Role { get; set; }

    public string PasswordHash { get; private set; }

    public string PasswordSalt { get; private set; }

    /// <summary>false means the account cannot sign in.</summary>
    public bool IsEnabled { get; private set; }

    public DateTime? DisabledAt { get; private set; }

    public DateTime CreatedAt { get; }

    /// <summary>Makes a brand new account and hashes its password.</summary>
    public static BrilevioUser Create(
        int id, string userName, string displayName, UserRole role, string password, DateTime createdAt)
    {
        var (hash, salt) = PasswordHasher.HashPassword(password);
        return new BrilevioUser(id, userName, displayName, role, hash, salt, createdAt);
    }

    /// <summary>
    /// Each call draws a new salt, so setting the same password twice stores different hash and
    /// salt pairs.
    /// </summary>
    public void ChangePassword(string password)
    {
        var (hash, salt) = PasswordHasher.HashPassword(password);
        PasswordHash = hash;
        PasswordSalt = salt;
    }

    /// <summary>
    /// Calling this again on a disabled account overwrites DisabledAt with the newer time.
    /// </summary>
    public void Disable(DateTime at)
    {
        IsEnabled = false;
        DisabledAt = at;
    }

    public void Enable()
    {
        IsEnabled = true;
        DisabledAt = null;
    }
}
