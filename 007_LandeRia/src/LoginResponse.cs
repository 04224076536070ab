namespace LandeRia;

/// <summary>
/// LoginService sets Session only when Result is Success.
/// </summary>
public sealed record LoginResponse(LoginResult Result, LoginSession? Session)
{
    /// <summary>
    /// The browser must not be able to test whether a user name exists.
    /// </summary>
    public LoginResult PublicResult =>
        Result is LoginResult.NotFound ? LoginResult.WrongPassword : Result;
}
