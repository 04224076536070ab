namespace LandeRia;

/// <summary>
/// PasswordRule chooses the minimum password length by this role.
/// </summary>
public enum UserRole
{
    /// <summary>An administrator.</summary>
    Admin,

    /// <summary>A general user.</summary>
    User,
}
