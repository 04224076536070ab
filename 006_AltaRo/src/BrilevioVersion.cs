/*
 * Reports the installed version string. It uses the trimmed text of a version file in the given
 * folder when that text is not empty, otherwise Major.Minor.Build of the entry assembly.
 */
namespace AltaRo;

/// <summary>入っている版。入れるときに置く バージョン.txt を読み、無ければ実行ファイルの版。</summary>
public static class BrilevioVersion
{
    public const string FileName = "バージョン.txt";

    /// <summary>この実行ファイルの版。</summary>
    public static string Current => Read(AppContext.BaseDirectory);

    /// <summary>画面に出す版の文。</summary>
    public static string DisplayText => "Ver " + Current;

    /// <summary>そのフォルダに入っている版。</summary>
    public static string Read(string folder)
    {
        try
        {
            var path = Path.Combine(folder, FileName);
            if (File.Exists(path))
            {
                // Strips surrounding whitespace, then any byte order mark character left at either
                // end.
                var text = File.ReadAllText(path).Trim().Trim('\uFEFF');
                if (text.Length > 0) return text;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        // Read errors and bad folder paths fall through to this fallback instead of failing.
        var v = (System.Reflection.Assembly.GetEntryAssembly() ?? typeof(BrilevioVersion).Assembly).GetName().Version;
        // Build is -1 when the version has only two parts, so 1.2 becomes 1.2.0.
        return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
    }
}
