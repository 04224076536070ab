using AltaRo;

namespace EvbeVia;

public static partial class AppInstallPlaces
{
    /// <summary>アプリがこの PC に入っているか。一覧を読めない時は null（分からない）。</summary>
    public static bool? IsInstalled(string appId, string baseDirectory)
    {
        try
        {
            var relative = AppLaunchManifest.Load(baseDirectory).Apps.FirstOrDefault(a => a.AppId == appId)?.ExecutableRelativePath;
            return relative is null ? false : ExePath(relative, baseDirectory) is not null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException) { return null; }
    }
}
