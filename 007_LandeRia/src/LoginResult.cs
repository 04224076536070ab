namespace LandeRia;

public enum LoginResult
{
    Success,

    /// <summary>Existing user, wrong password.</summary>
    WrongPassword,

    /// <summary>Temporarily locked after too many failures.</summary>
    Locked,

    /// <summary>
    /// Refused before the password is checked; no failure is counted.
    /// </summary>
    Disabled,

    /// <summary>No such user. Shown to callers as WrongPassword.</summary>
    NotFound,
}
