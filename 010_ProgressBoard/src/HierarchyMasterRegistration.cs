/*
 * Adds names to the L and M task masters and supplies candidate names for input fields. An
 * addition trims the name and checks its length. It then loads the catalog, refuses a top-level
 * entry of the same kind that has the same name ignoring case, active or not, and saves the name
 * with the next sort order. Candidate lists come from active items in SortOrder, optionally
 * reordered by HierarchyMasterUsage, which keeps per-user counts of chosen names in a JSON file
 * and rereads that file before each increment. Caught read and write failures end as a refusal
 * message, an empty result or false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;

namespace ProgressBoard;

/// <summary>
/// Lタスク／Mタスクのマスターに名前を足す処理と、候補の名前一覧の取得。
///
/// 同じ種類に同じ名前（前後の空白を除き、大文字小文字を問わず）があれば足さず、その旨を返す。
/// 足すときは同じ種類の並び順の最大値の次（+10）に置く。
/// </summary>
public static class HierarchyMasterRegistration
{
    /// <summary>マスター名の最大字数。</summary>
    public const int NameLimit = 20;

    /// <summary>L（親）のマスターに名前を足す。</summary>
    public static Result TryAddMajor(string folder, string name) => TryAdd(folder, BusinessMasterKind.Major, name);

    /// <summary>M（子）のマスターに名前を足す。</summary>
    public static Result TryAddMiddle(string folder, string name) => TryAdd(folder, BusinessMasterKind.Middle, name);
    /// <summary>
    /// Added tells whether a save happened; Name is the trimmed input, or the stored spelling when
    /// an existing entry was found.
    /// </summary>
    public sealed record Result(bool Added, string Message, string Name);

    /// <summary>有効（IsActive）な候補の名前一覧。元の順は SortOrder で、利用回数があれば多い順にし
    /// 同じ回数は元の順のままにする。Mは親の無いものと、指定したLに属するものだけ。</summary>
    public static IReadOnlyList<string> ActiveNames(string folder, BusinessMasterKind kind, string? parentMajorName = null, HierarchyMasterUsage? usage = null)
    {
        try
        {
            var catalog = BusinessMasterCatalog.Load(folder);
            // For M, the parent is the first active L whose trimmed name equals parentMajorName
            // ignoring case; with no name or no match parentId is null, and only parentless Ms are
            // offered.
            Guid? parentId = kind == BusinessMasterKind.Middle
                ? catalog.Items.FirstOrDefault(x => x.Kind == BusinessMasterKind.Major && x.IsActive &&
                    string.Equals(x.Name.Trim(), (parentMajorName ?? "").Trim(), StringComparison.OrdinalIgnoreCase))?.Id
                : null;
            // Names are trimmed before Distinct, so "Design" and " design " collapse to whichever
            // comes first in SortOrder.
            var sorted = catalog.Items
                .Where(x => x.Kind == kind && x.IsActive && (kind != BusinessMasterKind.Middle || x.ParentId == null || (parentId != null && x.ParentId == parentId)))
                .OrderBy(x => x.SortOrder)
                .Select(x => x.Name.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Usage only reorders the names; the set of names stays the same.
            return usage != null ? usage.Order(kind, sorted) : sorted;
        }
        catch { return Array.Empty<string>(); }   // 読めなければ候補なし
    }

    /// <summary>入力欄の文字で候補を絞る（空なら全部）。大文字小文字は区別しない。</summary>
    public static IReadOnlyList<string> Filter(IEnumerable<string> names, string? text)
    { var key = (text ?? "").Trim(); return key.Length == 0 ? names.ToArray() : names.Where(x => x.Contains(key, StringComparison.OrdinalIgnoreCase)).ToArray(); }

    /// <summary>有効なM（子）マスターのうち名前が一致するものの SpecialKind（無ければ空）。</summary>
    public static string SpecialKindOf(string folder, string name)
    { var key = (name ?? "").Trim(); if (key.Length == 0) return ""; try { var item = BusinessMasterCatalog.Load(folder).Items.FirstOrDefault(x => x.Kind == BusinessMasterKind.Middle && x.IsActive && string.Equals(x.Name.Trim(), key, StringComparison.OrdinalIgnoreCase)); return item?.SpecialKind ?? ""; } catch (Exception) { return ""; } }

    /// <summary>候補の中から入力欄の名前（前後の空白を除いて・大文字小文字を問わず）に一致するものを探す。</summary>
    public static string? Match(IEnumerable<string> names, string? text)
    {
        var key = (text ?? "").Trim();
        if (key.Length == 0) return null;
        // Returns the candidate as it is spelled in the list, so the input " abc" yields the
        // stored "ABC".
        return names.FirstOrDefault(x => string.Equals(x.Trim(), key, StringComparison.OrdinalIgnoreCase));
    }

    private static Result TryAdd(string folder, BusinessMasterKind kind, string rawName)
    {
        // Null input is treated as empty and gets the message asking for a name.
        var name = (rawName ?? "").Trim();
        var label = kind == BusinessMasterKind.Major ? "Lタスク" : "Mタスク";
        if (name.Length == 0) return new Result(false, $"{label}の名前を入れてください。", name);
        // The limit counts characters of the trimmed name: 20 passes and 21 is refused.
        if (name.Length > NameLimit) return new Result(false, $"{label}の名前は{NameLimit}文字までです。", name);

        BusinessMasterCatalog catalog;
        try { catalog = BusinessMasterCatalog.Load(folder); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException)
        { return new Result(false, $"{label}のマスターを読み込めませんでした。時間をおいて、もう一度お試しください。", name); }

        // Only top-level entries of the same kind are checked, inactive ones included; for those
        // the message asks for an administrator to restore them.
        var existing = catalog.Items.FirstOrDefault(x => x.Kind == kind && x.ParentId == null
                                                      && string.Equals(x.Name.Trim(), name, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
            return new Result(false, existing.IsActive ? "「" + existing.Name.Trim() + "」はもう登録されています。一覧から選んでください。"
                                                      : "「" + existing.Name.Trim() + "」は使わない設定になっています。使うには管理者に戻してもらってください。", existing.Name.Trim());

        // The version read at load is handed to Save along with the changed catalog.
        var version = catalog.Version;
        // The next order is the highest SortOrder of this kind, in any state and under any parent,
        // plus 10: orders 10, 20 and 50 give 60, and no items give 0 + 10 = 10.
        var nextOrder = catalog.Items.Where(x => x.Kind == kind).Select(x => x.SortOrder).DefaultIfEmpty(0).Max() + 10;
        catalog.Items.Add(new BusinessMasterItem { Kind = kind, ParentId = null, Name = name, SortOrder = nextOrder });

        try { catalog.Save(folder, version); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
        { return new Result(false, $"{label}のマスターに保存できませんでした。時間をおいて、もう一度お試しください。", name); }

        return new Result(true, $"{label}のマスター「{name}」を登録しました。", name);
    }
}

/// <summary>
/// マスター名を「その人が使った回数」で並び替えるもの。回数は利用者（社員ID）ごとのファイルに持つ。
/// 既定の保存先は <see cref="DefaultRoot"/> の下の社員IDのフォルダ。
/// </summary>
public sealed class HierarchyMasterUsage
{
    /// <summary>中身はマスター名ごとの回数（L:名前／M:名前で区別する）。</summary>
    public const string FileName = "LMマスター利用回数.json";

    private readonly string path;
    /// <summary>
    /// Keys are "L:name" or "M:name", ignoring case; Record replaces this map with a fresh read.
    /// </summary>
    private Dictionary<string, int> counts;

    private HierarchyMasterUsage(string path)
    {
        this.path = path;
        // The file is read once here for CountOf and Order; changes made by others show up only
        // after the next Record.
        counts = Read(path);
    }

    public static string DefaultRoot => System.IO.Path.Combine(
        A03LocalUserData.Root(), "IXVOFEN", "A03_プロジェクト管理", "利用者別");

    /// <summary>使った人ごとのファイル。社員IDが0以下なら使わない（null）。</summary>
    public static HierarchyMasterUsage? ForUser(int userId, string? root = null)
    {
        // A non-positive id gives no usage object; with null usage ActiveNames keeps plain
        // SortOrder.
        if (userId <= 0) return null;
        // The path is root, then the id, then FileName, with the id formatted in the invariant
        // culture so the folder name does not depend on the current culture.
        return new HierarchyMasterUsage(Path.Combine(root ?? DefaultRoot, userId.ToString(System.Globalization.CultureInfo.InvariantCulture), FileName));
    }
    public string FilePath => path;
    /// <summary>
    /// Unknown names count 0, so in Order counts A=0, B=3, C=3 give B, C, A, with ties keeping
    /// their SortOrder position.
    /// </summary>
    public int CountOf(BusinessMasterKind kind, string name) => counts.TryGetValue(Key(kind, name), out var n) ? n : 0;

    /// <summary>利用回数が多い順（同率なら渡した順のまま）に並べ直した名前一覧。</summary>
    public IReadOnlyList<string> Order(BusinessMasterKind kind, IEnumerable<string> namesInSortOrder)
        => namesInSortOrder.Select((name, index) => (name, index))
                           .OrderByDescending(x => CountOf(kind, x.name))
                           .ThenBy(x => x.index)
                           .Select(x => x.name)
                           .ToArray();

    /// <summary>その名前の回数を一つ増やして保存する。保存先のフォルダがなければ作る。
    /// 保存に失敗しても例外は出さず、false を返す。</summary>
    public bool Record(BusinessMasterKind kind, string name)
    {
        // Blank names are not recorded and return false.
        if (string.IsNullOrWhiteSpace(name)) return false;
        var key = Key(kind, name);
        // Rereading first makes the increment build on the file's latest counts, not on those read
        // at construction.
        counts = Read(path);            // もう一台が足した分も取り込む
        counts[key] = (counts.TryGetValue(key, out var n) ? n : 0) + 1;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a .tmp file and then moving it over the target means a failed write
            // leaves the previous file in place.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(counts, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Trimming lets " X " and "X" share a count; the prefix keeps an L and an M of the same name
    /// apart.
    /// </summary>
    private static string Key(BusinessMasterKind kind, string name)
        => (kind == BusinessMasterKind.Major ? "L:" : "M:") + name.Trim();

    private static Dictionary<string, int> Read(string path)
    {
        try
        {
            // A missing, unreadable or malformed file gives empty counts, so every name starts at
            // 0.
            if (!File.Exists(path)) return new(StringComparer.OrdinalIgnoreCase);
            var data = JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(path));
            // The loaded map is copied into a case-insensitive dictionary so lookups ignore case
            // as Key-based lookups elsewhere expect.
            return data == null ? new(StringComparer.OrdinalIgnoreCase) : new(data, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(StringComparer.OrdinalIgnoreCase); }
    }
}
