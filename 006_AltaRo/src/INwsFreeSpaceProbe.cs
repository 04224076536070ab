/*
 * Declares a single query for the free bytes on the drive holding a destination path.
 */
namespace AltaRo;

/// <summary>書き込み先のドライブの空きを測る。</summary>
public interface INwsFreeSpaceProbe
{
    long GetAvailableBytes(string destinationPath);
}
