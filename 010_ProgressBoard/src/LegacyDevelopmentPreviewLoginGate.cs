/*
 * Allows a gated preview mode only when every check passes: the exact argument, the exact title, a
 * flag of "1", an existing root folder, and an existing data.json inside it. A path error or any
 * failed check returns false.
 */
namespace ProgressBoard;

internal static class LegacyDevelopmentPreviewLoginGate
{
    public const string Argument = "--test-only-preview";
    private const string TestOnlyTitle = "Boss Preview (TEST-ONLY)";

    public static bool IsEnabled(
        IEnumerable<string> args,
        string title,
        string explicitFlag,
        string isolatedRoot,
        string dataPath)
    {
        // A null args disables the mode, and matching is exact and case-sensitive.
        if (args is null || !args.Any(x => string.Equals(x, Argument, StringComparison.Ordinal)))
            return false;
        if (!string.Equals(title, TestOnlyTitle, StringComparison.Ordinal))
            return false;
        if (!string.Equals(explicitFlag, "1", StringComparison.Ordinal))
            return false;
        if (string.IsNullOrWhiteSpace(isolatedRoot) || string.IsNullOrWhiteSpace(dataPath))
            return false;

        try
        {
            // Trailing separators are trimmed so that the prefix below ends in exactly one
            // separator.
            var root = Path.GetFullPath(isolatedRoot)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var data = Path.GetFullPath(dataPath);
            // The appended separator stops a sibling path such as C:\x2\data.json from matching
            // root C:\x.
            var prefix = root + Path.DirectorySeparatorChar;
            return Directory.Exists(root)
                && File.Exists(data)
                && data.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Path.GetFileName(data), "data.json", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (
            ex is ArgumentException
            or NotSupportedException
            or PathTooLongException
            or IOException)
        {
            // Malformed or unreadable paths disable the mode instead of throwing.
            return false;
        }
    }
}
