/*
 * Stores images attached to progress notes as files under <data>/進捗画像/<project>/<step> and returns
 * Markdown-ready relative paths. SaveFromClipboard encodes a bitmap as PNG, and SaveFromFile
 * copies a file with an allowed extension. Both name the file with a second-precision timestamp
 * made unique by a number suffix. FullPath turns a stored relative path back into a file location,
 * and Find extracts caption and path pairs from note text.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;

namespace ProgressBoard;

/// <summary>
/// 進捗メモに貼る画像を、ファイルとして保存して記法（![説明](パス)）に変える。
/// 画像はメモに埋め込まず、データフォルダの下に置いて記法で参照する
/// </summary>
public static class NoteImages
{
    /// <summary>画像の置き場のフォルダ名</summary>
    public const string FolderName = "進捗画像";

    public static readonly string[] AllowedExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif"];

    /// <summary>プロジェクトとステップごとにフォルダを切る</summary>
    public static string FolderFor(string dataFolder, string projectName, string stepId)
    {
        // Safe is applied to both names here and in RelativePath, so the folder on disk and the
        // Markdown path agree.
        var folder = Path.Combine(dataFolder, FolderName, Safe(projectName), Safe(stepId));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// ファイルは置かない。Markdown に書く相対パス（区切りは /）を作る
    /// </summary>
    public static string RelativePath(string projectName, string stepId, string fileName)
        => $"{FolderName}/{Safe(projectName)}/{Safe(stepId)}/{fileName}";

    /// <summary>相対パスから実際のファイルの場所を作る</summary>
    public static string FullPath(string dataFolder, string relative)
        => Path.Combine(dataFolder, relative.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// クリップボードの画像を png で保存し、相対パスを返す
    /// </summary>
    public static string SaveFromClipboard(BitmapSource image, string dataFolder, string projectName, string stepId)
    {
        var folder = FolderFor(dataFolder, projectName, stepId);
        // Names have a precision of one second; a numbered suffix keeps two saves to the same step
        // in the same second apart.
        var name = UniqueName(folder, ".png");
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using (var stream = File.Create(Path.Combine(folder, name)))
            encoder.Save(stream);
        return RelativePath(projectName, stepId, name);
    }

    /// <summary>ファイルから取り込む</summary>
    public static string SaveFromFile(string sourceFile, string dataFolder, string projectName, string stepId)
    {
        // Lowercasing the extension lets ".PNG" pass the check as ".png".
        var extension = Path.GetExtension(sourceFile).ToLowerInvariant();
        if (!AllowedExtensions.Contains(extension))
            throw new InvalidOperationException("この形式は貼れません（" + extension + "）。png / jpg / bmp / gif を使ってください。");

        var folder = FolderFor(dataFolder, projectName, stepId);
        var name = UniqueName(folder, extension);
        // File.Copy does not overwrite here; UniqueName has just picked a name that is not
        // present.
        File.Copy(sourceFile, Path.Combine(folder, name));
        return RelativePath(projectName, stepId, name);
    }

    /// <summary>
    /// Uses the same lowercased extension check as SaveFromFile.
    /// </summary>
    public static bool IsImageFile(string path) => AllowedExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    private static string NewName(string extension) => DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + extension;

    // 同じ秒に作った名前が既にあれば、番号を付けて重ならない名前にする
    private static string UniqueName(string folder, string extension)
    {
        var stem = NewName("");
        var name = stem + extension;
        // For example, if <stamp>.png exists it tries <stamp>_2.png, then <stamp>_3.png, and so
        // on.
        for (var i = 2; File.Exists(Path.Combine(folder, name)); i++)
            name = $"{stem}_{i}{extension}";
        return name;
    }

    // ファイル名に使えない字を除く。何も残らなければ「その他」
    private static string Safe(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Invalid characters are removed, not replaced. A name made only of such characters or
        // blanks becomes その他.
        var cleaned = new string(name.Where(c => !invalid.Contains(c)).ToArray()).Trim();
        return cleaned.Length == 0 ? "その他" : cleaned;
    }

    /// <summary>
    /// Markdown の ![説明](パス) を探す
    /// </summary>
    public static List<(string Caption, string Path)> Find(string text)
    {
        var result = new List<(string, string)>();
        // A caption may be empty, but a path needs at least one character and ends at the first
        // ')'.
        foreach (Match m in Regex.Matches(text ?? "", @"!\[([^\]]*)\]\(([^)]+)\)"))
            result.Add((m.Groups[1].Value, m.Groups[2].Value));
        return result;
    }

    /// <summary>
    /// Builds the form Find matches: ("画面", "進捗画像/p/ui/x.png") gives ![画面](進捗画像/p/ui/x.png).
    /// </summary>
    public static string MarkdownLine(string caption, string relativePath) => $"![{caption}]({relativePath})";
}
