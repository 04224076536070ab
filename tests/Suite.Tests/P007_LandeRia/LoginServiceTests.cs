using LandeRia;

namespace Suite.Tests.P007_LandeRia;

public class LoginServiceTests
{
    private static BrilevioUser Alice(string password)
    {
        var (hash, salt) = PasswordHasher.HashPassword(password);
        return new BrilevioUser(1, "alice@example.test", "Alice", UserRole.User, hash, salt, DateTime.UtcNow);
    }

    [Fact]
    public void RightPasswordSignsIn_WrongIsRefused_AndTheAccountLocksAtThePolicyLimit()
    {
        var now = new DateTime(2026, 12, 1, 9, 0, 0, DateTimeKind.Utc);
        var service = new LoginService(new[] { Alice("Correct-Horse-9") }, new LoginPolicy { MaxFailedAttempts = 3 }, () => now);

        var ok = service.Login("ALICE@example.test", "Correct-Horse-9");
        Assert.Equal(LoginResult.Success, ok.Result);
        Assert.True(service.IsSessionValid(ok.Session!.Token));

        Assert.Equal(LoginResult.WrongPassword, service.Login("alice@example.test", "nope").Result);
        Assert.Equal(LoginResult.WrongPassword, service.Login("alice@example.test", "nope").Result);
        Assert.Equal(LoginResult.Locked, service.Login("alice@example.test", "nope").Result);
        Assert.Equal(LoginResult.Locked, service.Login("alice@example.test", "Correct-Horse-9").Result);

        now = now.AddMinutes(31);
        Assert.Equal(LoginResult.Success, service.Login("alice@example.test", "Correct-Horse-9").Result);
    }

    [Fact]
    public void DisabledAndUnknownAccountsAreRefused()
    {
        var user = Alice("Correct-Horse-9");
        user.Disable(DateTime.UtcNow);
        var service = new LoginService(new[] { user });
        Assert.Equal(LoginResult.Disabled, service.Login("alice@example.test", "Correct-Horse-9").Result);
        Assert.Equal(LoginResult.NotFound, service.Login("bob@example.test", "x").Result);
    }
}
