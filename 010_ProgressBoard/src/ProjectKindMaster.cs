/*
 * JSON-backed master of project attributes, stored as 属性マスタ.json in a folder under Japanese
 * property names, with a built-in default set. LoadWithStatus reads the file. When the file is
 * missing it writes the defaults; when the file cannot be read or the defaults cannot be written,
 * it marks the result as temporary and adds a message for the user. Save serializes the master and
 * writes it through NonDestructiveFile with a check that reads the written file back. Find,
 * InUseItems, Fallback and Blank look items up by exact name or by order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProgressBoard
{
    /// <summary>
    /// 属性マスタの1行（プロジェクト属性ひとつ分）。
    /// </summary>
    public sealed class ProjectKindItem
    {
        [JsonPropertyName("名前")] public string Name { get; set; } = "";
        [JsonPropertyName("並び")] public int Order { get; set; }
        [JsonPropertyName("説明")] public string Note { get; set; } = "";
        [JsonPropertyName("背景色")] public string Back { get; set; } = "#F1EFE8";
        [JsonPropertyName("文字色")] public string Ink { get; set; } = "#2C2C2A";
        [JsonPropertyName("顧客が要る")] public bool NeedsCustomer { get; set; }
        /// <summary>
        /// Defaults to true, so entries without 使う count as in use.
        /// </summary>
        [JsonPropertyName("使う")] public bool InUse { get; set; } = true;
        /// <summary>
        /// Keeps unknown JSON keys so that they are written back on Save.
        /// </summary>
        [JsonExtensionData] public Dictionary<string, JsonElement> AdditionalData { get; set; } = null!;
    }

    public sealed class ProjectKindMaster
    {
        public const string FileName = "属性マスタ.json";
        private static readonly JsonSerializerOptions Json = new()
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        /// <summary>
        /// Builds a new list on each call, so changing one copy never affects another.
        /// </summary>
        public static ProjectKindMaster Default() => new()
        {
            Items = new List<ProjectKindItem>
            {
                new() { Name="クレーム", Order=1, Back="#FCEBEB", Ink="#501313", NeedsCustomer=true,
                    Note="★いちばん上に出します" },
                new() { Name="受注", Order=2, Back="#E1F5EE", Ink="#04342C", NeedsCustomer=true,
                    Note="注文をいただいた（お金が動く）" },
                new() { Name="受注予定", Order=3, Back="#FAEEDA", Ink="#412402", NeedsCustomer=true,
                    Note="まだ注文をいただいていない" },
                new() { Name="社内案件", Order=4, Back="#E6F1FB", Ink="#0C447C",
                    Note="社内の仕事" },
                new() { Name="開発", Order=5, Back="#E6F1FB", Ink="#0C447C",
                    Note="自社のもの（お金が動かない）" },
                new() { Name="その他", Order=6, Back="#F1EFE8", Ink="#2C2C2A",
                    Note="上のどれにも当てはまらないもの" },
            },
        };
        public sealed record LoadResult(ProjectKindMaster Value, bool IsTemporary, string UserMessage);
        public static LoadResult LoadWithStatus(string folder, Func<string, string>? readText = null)
        {
            var path = Path.Combine(folder, FileName);
            // readText can be replaced for reading, but File.Exists still checks the real disk.
            readText ??= File.ReadAllText;
            try
            {
                if (File.Exists(path))
                {
                    var loaded = JsonSerializer.Deserialize<ProjectKindMaster>(readText(path));
                    // Null or an empty 属性 list throws, and the catch returns temporary defaults,
                    // so such a file is never overwritten.
                    if (loaded is { Items: { Count: > 0 } }) return new LoadResult(loaded, false, "");
                    throw new InvalidDataException("属性マスタの内容を確認できませんでした。");
                }
            }
            catch (Exception) { return new LoadResult(Default(), true, "★属性マスタを読み込めないため、既定値を仮表示しています。保存はできません。原本を管理者が確認してから［再度開く］をお試しください。"); }
            // Reached only when the file does not exist; the defaults are then saved as the new
            // file.
            var defaults = Default();
            try { defaults.Save(folder); return new LoadResult(defaults, false, ""); }
            catch (Exception) { return new LoadResult(defaults, true, "★属性マスタを準備できないため、既定値を仮表示しています。保存はできません。保存先を管理者が確認してから［再度開く］をお試しください。"); }
        }

        public static ProjectKindMaster Load(string folder)
            => LoadWithStatus(folder).Value;

        public void Save(string folder)
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, FileName);
            var text = JsonSerializer.Serialize(this, Json);
            const string scope = "区分マスタ更新前";
            Action<string> confirm = p =>
            {
                // Reads the written path back and throws if it deserializes to null; this check is
                // handed to NonDestructiveFile.WriteText.
                _ = JsonSerializer.Deserialize<ProjectKindMaster>(File.ReadAllText(p), Json)
                    ?? throw new InvalidDataException("区分マスタを確認できませんでした。");
            };
            NonDestructiveFile.WriteText(path, text, scope, confirm);
        }
        [JsonPropertyName("属性")] public List<ProjectKindItem> Items { get; set; } = new();
        [JsonExtensionData] public Dictionary<string, JsonElement> AdditionalData { get; set; } = null!;
        public IReadOnlyList<ProjectKindItem> InUseItems
            => Items.Where(x => x.InUse).OrderBy(x => x.Order).ToList();
        public ProjectKindItem? Find(string? name)
        {
            var value = (name ?? "").Trim();
            // The input is trimmed but item names are not, so a stored name with spaces never
            // matches.
            return Items.FirstOrDefault(x => string.Equals(x.Name, value, StringComparison.Ordinal));
        }
        public ProjectKindItem Fallback
        {
            get
            {
                // その他 is returned even when it is marked not in use.
                var fallback = Find("その他");
                if (fallback is not null) return fallback;
                // Otherwise the in-use item with the highest Order is returned.
                var oldest = InUseItems.LastOrDefault();
                if (oldest is not null) return oldest;
                var defaults = Default().Items;
                // With no items in use, the last default item (その他) from a fresh default list is
                // returned; it is not part of Items.
                return defaults[defaults.Count - 1];
            }
        }
        public ProjectKindItem Blank
            => Find("開発") is { } developmentItem ? developmentItem : Fallback;
    }
}
