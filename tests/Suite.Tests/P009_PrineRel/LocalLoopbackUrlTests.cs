using PrineRel;

namespace Suite.Tests.P009_PrineRel;

/// <summary>The listen address of a real run stays on this machine's loopback.</summary>
public class LocalLoopbackUrlTests
{
    [Fact]
    public void OnlyAPlainLoopbackAddressIsKept_AnythingElseGivesTheDefault()
    {
        Assert.Equal("http://127.0.0.1:5100", LocalLoopbackUrl.Resolve("http://127.0.0.1:5100"));
        // The trailing slash is kept exactly as given rather than normalised.
        Assert.Equal("http://localhost:5100/", LocalLoopbackUrl.Resolve("http://localhost:5100/"));
        foreach (var other in new[] { null, "", "http://0.0.0.0:5100", "http://192.168.1.10:5100", "https://127.0.0.1:5100",
                     "http://127.0.0.1", "http://127.0.0.1:5100/x", "http://user@127.0.0.1:5100", "http://*:5100" })
            Assert.Equal(LocalLoopbackUrl.Default, LocalLoopbackUrl.Resolve(other));
    }
}
