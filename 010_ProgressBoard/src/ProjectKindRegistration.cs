/*
 * Validates a proposed project-kind name, appends it to the kind master kept under the given
 * folder, and then adds the same name to the business master catalog as an Attribute entry. The
 * steps run in a fixed order: the name is trimmed and checked, the master is loaded, duplicates
 * are rejected, the master is saved, the in-memory kinds are reloaded, and the catalog is updated.
 * A failed master save returns Added = false. A failure in the catalog step still reports success,
 * with a note appended to the message.
 */
#nullable enable
using System;
using System.IO;
using System.Linq;

namespace ProgressBoard;

public static class ProjectKindRegistration
{
    public const int NameLimit = 20;

    public static Result TryAdd(string folder, string name, string by)
    {
        // A null name becomes empty and is trimmed first, so the emptiness and length checks apply
        // to the trimmed text.
        name = (name ?? "").Trim();
        if (name.Length == 0) return new Result(false, "属性の名前を入れてください。", name);
        if (name.Length > NameLimit) return new Result(false, $"属性の名前は{NameLimit}文字までです。", name);
        // Ordinal comparison, so only exact matches of these two reserved names are refused.
        if (string.Equals(name, "未設定", StringComparison.Ordinal) || string.Equals(name, "選択してください", StringComparison.Ordinal))
            return new Result(false, "「" + name + "」は属性の名前に使えません。", name);
        var loaded = ProjectKindMaster.LoadWithStatus(folder, null);
        // When the load is flagged temporary, nothing is written and the loader's own message is
        // passed back to the caller.
        if (loaded.IsTemporary)
            return new Result(false, loaded.UserMessage, name);
        var master = loaded.Value;
        var existing = master.Find(name);
        // Any existing entry with this name blocks the add, whether it is in use or disabled; only
        // the message differs.
        if (existing is not null) return new Result(false, existing.InUse ? "「" + name + "」はもう登録されています。一覧から選んでください。" : "「" + name + "」は使わない設定になっています。使うには管理者に戻してもらってください。", name);
        by = string.IsNullOrWhiteSpace(by) ? "利用者" : by.Trim();
        // Order is one past the current maximum, e.g. orders 1, 2, 5 give 6; an empty master gives
        // 1.
        master.Items.Add(new ProjectKindItem
        {
            Name = name,
            Order = master.Items.Select(static x => x.Order).DefaultIfEmpty(0).Max() + 1,
            Note = $"{by}が {DateTime.Now:yyyy-MM-dd} に新規登録から足した",
        });
        try { master.Save(folder); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException)
        {
            return new Result(false, "属性マスターに保存できませんでした。時間をおいて、もう一度お試しください。", name);
        }
        // Reload runs only after a successful save, so the in-memory kinds never show an unsaved
        // name.
        ProjectKind.Reload(folder);
        string dirTarget = "";
        try
        {
            var catalog = BusinessMasterCatalog.Load(folder);
            if (!catalog.Items.Any(x => x.Kind == BusinessMasterKind.Attribute && string.Equals(x.Name.Trim(), name, StringComparison.Ordinal)))
            {
                long version = catalog.Version;
                // The new entry sorts 10 past the highest existing Attribute SortOrder, e.g. 30
                // gives 40; with no attributes it gets 10.
                int dirTargetOrder = catalog.Items.Where(x => x.Kind == BusinessMasterKind.Attribute).Select(x => x.SortOrder).DefaultIfEmpty(0).Max() + 10;
                catalog.Items.Add(new BusinessMasterItem { Kind = BusinessMasterKind.Attribute, Name = name, SortOrder = dirTargetOrder });
                catalog.Save(folder, version);
            }
        }
        catch (Exception)
        {
            // Any exception in the catalog step is swallowed, because the kind master is already
            // saved; the result stays a success but carries this note.
            dirTarget = "（マスターの画面の一覧には、まだ出ていません）";
        }
        return new Result(true, "属性「" + name + "」を登録しました。" + dirTarget, name);
    }

    public sealed record Result(bool Added, string Message, string Name);
}
