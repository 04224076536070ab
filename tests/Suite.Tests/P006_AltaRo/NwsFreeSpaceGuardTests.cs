/*
 * Checks NwsFreeSpaceGuard using a stub probe that either returns a fixed free size or throws.
 */
using AltaRo;

namespace Suite.Tests.P006_AltaRo;

public class NwsFreeSpaceGuardTests
{
    private const long Gb = 1024L * 1024 * 1024;

    private sealed class Probe(Func<long> free) : INwsFreeSpaceProbe
    {
        public long GetAvailableBytes(string destinationPath) => free();
    }

    [Fact]
    public void AWriteThatWouldLeaveLessThanTheLimit_IsRefused()
    {
        var guard = new NwsFreeSpaceGuard(new Probe(() => 10 * Gb));
        var limit = new NwsFolders { FreeSpaceWarningGb = 10 };

        // With 10 GB free, a 1 GB write would leave 9, below the 10 GB floor, so it is refused. A
        // zero-size write leaves exactly 10 and passes.
        Assert.False(guard.CanWrite("/data/a.json", 1 * Gb, limit).CanWrite);
        Assert.True(guard.CanWrite("/data/a.json", 0, limit).CanWrite);
        Assert.True(guard.CanWrite("/data/a.json", 5 * Gb, new NwsFolders { FreeSpaceWarningGb = 0 }).CanWrite);
    }

    [Fact]
    public void AnUnmeasurableDrive_DoesNotStopTheWrite_ButANegativeSizeIsAnError()
    {
        // A probe that throws still allows the write and reports FreeGb as null. Only a negative
        // size raises an exception.
        var guard = new NwsFreeSpaceGuard(new Probe(() => throw new IOException("gone")));
        var r = guard.CanWrite("/data/a.json", Gb, new NwsFolders { FreeSpaceWarningGb = 10 });
        Assert.True(r.CanWrite);
        Assert.Null(r.FreeGb);
        Assert.Throws<ArgumentOutOfRangeException>(() => guard.CanWrite("/data/a.json", -1, new NwsFolders()));
    }
}
