namespace LandeRia.Storage;

/// <summary>
/// A lock between processes for one data file (held on "file.lock" while the handle lives), and
/// the swap of a finished temp file into place.
/// </summary>
public static class LocalFileGate
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    public static IDisposable Acquire(string path)
    {
        var lockPath = path + ".lock";
        var until = DateTime.UtcNow + Wait;
        while (true)
        {
            try
            {
                return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (DateTime.UtcNow < until)
            {
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>Moves temp over target in one step, retrying briefly while another reader holds it.</summary>
    public static void Replace(string temp, string target)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                File.Move(temp, target, overwrite: true);
                return;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException && attempt < 20)
            {
                Thread.Sleep(50);
            }
        }
    }
}
