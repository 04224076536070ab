/*
 * Holds a receipt and store ports, and awaits a release callback on disposal. Ports throws
 * ObjectDisposedException once the flag is set, so callers cannot reach the ports after release
 * starts.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ProgressBoard.Application.Migration;
public sealed class LegacyMigrationRuntimeReady:
    LegacyMigrationRuntimeCompositionResult,IAsyncDisposable
{
    private readonly LegacyMigrationRuntimeStorePorts ports;
    private readonly Func<ValueTask> release;
    /// <summary>
    /// 0 while usable, 1 once DisposeAsync has started.
    /// </summary>
    private int disposed;
    internal LegacyMigrationRuntimeReady(
        LegacyMigrationProtectionReceipt receipt,
        LegacyMigrationRuntimeStorePorts ports,
        Func<ValueTask> release)
    {
        Receipt=receipt;
        this.ports=ports;
        this.release=release;
    }
    public LegacyMigrationProtectionReceipt Receipt { get; }
    public LegacyMigrationRuntimeStorePorts Ports
    { get
        { if(Volatile.Read(in disposed)!=0)
            throw new ObjectDisposedException(nameof(LegacyMigrationRuntimeReady));
          return ports; }}
    /// <summary>
    /// Exchange returns the old value, so only the first caller sees 0 and runs release.
    /// </summary>
    public async ValueTask DisposeAsync()
    { if(Interlocked.Exchange(ref disposed,1)==0)
        { await release(); }}
}
