/*
 * Maps a fixed set of screen ids to Markdown files under ai-context/screens in the content root
 * and returns their text. Unknown ids, missing files and blank files each throw a different
 * exception.
 */
namespace PrineRel;

public sealed class ScreenContextProvider
{
    /// <summary>
    /// Ordinal keys make lookups case-sensitive, so "scr-a10-001" is not found. Only the eight ids
    /// listed here resolve.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Files =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["SCR-A10-001"] = "SCR-A10-001_対応ボード.md",
            ["SCR-A10-002"] = "SCR-A10-002_登録一覧.md",
            ["SCR-A10-003"] = "SCR-A10-003_相手先.md",
            ["SCR-A10-005"] = "SCR-A10-005_設定.md",
            ["SCR-A10-006"] = "SCR-A10-006_プロジェクト管理へ登録.md",
            ["SCR-A10-007"] = "SCR-A10-007_AIについて.md",
            ["SCR-A10-008"] = "SCR-A10-008_月間カレンダー.md",
            ["SCR-A10-009"] = "SCR-A10-009_AIチャット.md"
        };

    private readonly Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment;

    public ScreenContextProvider(Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment)
    {
        this.environment = environment;
    }

    /// <summary>
    /// Copies the keys into an array each time it is read.
    /// </summary>
    public IReadOnlyCollection<string> ScreenIds => Files.Keys.ToArray();

    public string Read(string screenId)
    {
        if (!Files.TryGetValue(screenId, out string? file))
            throw new KeyNotFoundException("未登録の画面IDです: " + screenId);
        string path = Path.Combine(this.environment.ContentRootPath,
            "ai-context", "screens", file);
        if (!File.Exists(path))
            throw new FileNotFoundException("画面AI用Markdownがありません: " + screenId, path);
        // The file is read on every call with no caching, so edits to the Markdown appear on the
        // next read.
        string text = File.ReadAllText(path);
        if (string.IsNullOrWhiteSpace(text))
            throw new InvalidDataException("画面AI用Markdownが空です: " + screenId);
        return text;
    }
}
