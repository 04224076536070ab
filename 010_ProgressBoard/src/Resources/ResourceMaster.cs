/*
 * Keeps the master list of vehicles and equipment with their categories, read from and written to
 * one JSON file in a given folder. Load reads or creates the catalog, validates it and adds any
 * BossCategories names that are missing. Edits go through TryUpsert, TryDelete and TryRestore,
 * which check the acting user and raise each item's Revision, and deletion only marks an item
 * inactive. Save then writes the whole catalog under a named mutex, and it succeeds only if the
 * file's Version still equals the version the caller loaded.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProgressBoard.Resources;
/// <summary>
/// A UserId of zero or less means the user is unknown, and each edit method refuses it, as it
/// refuses a user whose Enabled is false.
/// </summary>
public sealed record ResourceActor(int UserId, bool IsAdmin, bool Enabled);
/// <summary>
/// Kind decides which group of fields Check validates and DisplayName shows; fields of the other
/// group are still stored and copied on update.
/// </summary>
public sealed class ResourceItem
{
    public Guid ResourceId { get; set; } = Guid.NewGuid();
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ResourceKind Kind { get; set; }
    public string VehicleType { get; set; } = "";
    public string Maker { get; set; } = "";
    public string Number { get; set; } = "";
    public string UseStartDate { get; set; } = "";
    public string InspectionDate { get; set; } = "";
    public Guid? CategoryId { get; set; }
    public string Name { get; set; } = "";
    public string PurchaseDate { get; set; } = "";
    public string LastMaintenanceDate { get; set; } = "";
    public string Note { get; set; } = "";
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Set to 1 when added and raised by one on each update, delete and restore.
    /// </summary>
    public int Revision { get; set; }
    /// <summary>
    /// A zero CreatedBy marks an item whose creator is unknown, which only an admin may delete.
    /// </summary>
    public int CreatedBy { get; set; }
    public string CreatedAt { get; set; } = "";
    public int UpdatedBy { get; set; }
    public string UpdatedAt { get; set; } = "";
    /// <summary>
    /// Set by TryDelete and cleared back to 0 and empty text by TryRestore.
    /// </summary>
    public int DeletedBy { get; set; }
    public string DeletedAt { get; set; } = "";
    /// <summary>
    /// For example VehicleType " Truck ", Maker "X" and empty Number give "Truck X", and Number
    /// "12" gives "Truck X（12）"; equipment shows only its trimmed Name.
    /// </summary>
    [JsonIgnore] public string DisplayName => Kind == ResourceKind.Vehicle ? $"{VehicleType.Trim()} {Maker.Trim()}{(Number.Trim().Length > 0 ? $"（{Number.Trim()}）" : "")}".Trim() : Name.Trim();
    /// <summary>
    /// Shallow copy, but every field is a value type or an immutable string, so changing the copy
    /// leaves the original unchanged.
    /// </summary>
    public ResourceItem CloneForEdit() => (ResourceItem)MemberwiseClone();
}

public sealed class ResourceCatalog
{
    public const string FileName = "車両機材マスター_v1.json";
    public const string SchemaName = "brilevio/pm-resource-master/v1";
    public const string VehicleTypeRequired = "車種を入れてください。";
    public const string MakerRequired = "メーカーを入れてください。";
    public const string CategoryRequired = "機材設備の種類を選んでください。";
    public const string NameRequired = "名称を入れてください。";
    public const string DateInvalid = "日付を確認してください（例 2026-10-15）。";
    public const string NoUserText = "共通ログインの利用者を確かめられないため、保存できません。共通ログインから開き直してください。";
    public const string StoppedText = "共通ログインで止められている利用者なので、保存できません。";
    public const string AdminOnlyDeleteText = "削除できるのは管理者だけです。";
    public const string DeletedText = "削除された物は直せません。";
    public const string ConflictText = "ほかの人がマスターを更新しました。入力は残しています。最新の台帳を確認してから保存してください。";
    /// <summary>
    /// Category names that every loaded catalog must contain; AddMissingCategories appends any that
    /// are absent.
    /// </summary>
    public static readonly string[] BossCategories = ["パソコン"];
    public string Schema { get; set; } = SchemaName;
    /// <summary>
    /// Raised by one on each successful Save and compared with the caller's expected version to
    /// catch concurrent writers.
    /// </summary>
    public long Version { get; set; }
    public List<EquipmentCategory> Categories { get; set; } = [];
    public List<ResourceItem> Items { get; set; } = [];
    /// <summary>
    /// Holds JSON properties this class does not know, so a load and save round trip keeps them.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
    public static string PathOf(string folder) => Path.Combine(folder, FileName);
    public static ResourceCatalog Load(string folder)
    {
        var p = PathOf(folder);
        // A missing file gives an empty catalog at version 0, but a file that deserializes to null
        // is an error rather than an empty catalog.
        var x = File.Exists(p) ? JsonSerializer.Deserialize<ResourceCatalog>(File.ReadAllText(p)) ?? throw new InvalidDataException("車両・機材設備マスターを読み取れません。") : new ResourceCatalog();
        x.Validate();
        // Added categories exist only in memory until the next Save.
        x.AddMissingCategories();
        return x;
    }
    /// <summary>
    /// Deep copy by a JSON round trip, so edits on the copy, list changes included, do not touch
    /// this instance.
    /// </summary>
    public ResourceCatalog CloneForEdit() => JsonSerializer.Deserialize<ResourceCatalog>(JsonSerializer.Serialize(this)) ?? throw new InvalidDataException("車両・機材設備マスターの編集用の写しを作れません。");
    public int AddMissingCategories()
    {
        var changed = 0;
        var have = Categories.Select(x => x.Name.Trim()).ToHashSet(StringComparer.Ordinal);
        // Example: sort orders 10 and 30 give a maximum of 30, so a missing category gets 40; with
        // no categories the start is 0 and the first one added gets 10.
        var order = Categories.Select(x => x.SortOrder).DefaultIfEmpty(0).Max();
        foreach (var name in BossCategories)
        {
            if (have.Contains(name)) continue;
            order += 10; Categories.Add(new EquipmentCategory { Name = name, SortOrder = order }); have.Add(name); changed++;
        }
        return changed;
    }
    public void Save(string folder, long expectedVersion)
    {
        // Cheap check before taking the mutex; the check is repeated below against the file
        // itself, because another writer may have saved since this copy was loaded.
        if (Version != expectedVersion) throw new InvalidOperationException(ConflictText);
        var path = PathOf(folder);
        // The mutex name comes from MutexNameFor on the file path, so saves using the same name
        // wait for each other; waiting over five seconds gives up with an IOException.
        using var mutex = new System.Threading.Mutex(false, NonDestructiveFile.MutexNameFor(path));
        if (!mutex.WaitOne(TimeSpan.FromSeconds(5))) throw new IOException("ほかのマスター更新が終わってから再試行してください。");
        // Any failure inside, a conflict included, resets Version to expectedVersion so this
        // catalog can be saved again with the same expectation, and the mutex is released on every
        // exit.
        try
        {
            // Reloads under the mutex to get the version actually on disk; a missing file counts
            // as 0, matching a freshly created catalog.
            var latestVersion = File.Exists(path) ? Load(folder).Version : 0;
            if (latestVersion != expectedVersion) throw new InvalidOperationException(ConflictText);
            Validate();
            Version++;
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            // The callback deserializes and validates the written candidate file, throwing if it
            // cannot be read back as a valid catalog.
            NonDestructiveFile.WriteText(path, json, "車両機材マスター更新前", candidate => (JsonSerializer.Deserialize<ResourceCatalog>(File.ReadAllText(candidate)) ?? throw new InvalidDataException()).Validate());
        }
        catch { Version = expectedVersion; throw; }
        finally { mutex.ReleaseMutex(); }
    }
    /// <summary>
    /// Checks structure only: schema name, non-negative version, non-empty unique item ids, and
    /// categories with non-empty unique ids and non-blank names; it does not check that an item's
    /// CategoryId exists.
    /// </summary>
    public void Validate()
    {
        if (Schema != SchemaName || Version < 0) throw new InvalidDataException("車両・機材設備マスターの schema/version が不正です。");
        if (Items.Any(x => x.ResourceId == Guid.Empty)) throw new InvalidDataException("車両・機材設備の番号がありません。");
        if (Items.GroupBy(x => x.ResourceId).Any(x => x.Count() > 1)) throw new InvalidDataException("車両・機材設備の番号が重複しています。");
        if (Categories.Any(x => x.Id == Guid.Empty || string.IsNullOrWhiteSpace(x.Name))) throw new InvalidDataException("機材設備の種類の必須値がありません。");
        if (Categories.GroupBy(x => x.Id).Any(x => x.Count() > 1)) throw new InvalidDataException("機材設備の種類の番号が重複しています。");
    }
    /// <summary>
    /// Blank text counts as valid; otherwise the trimmed text must match yyyy-MM-dd exactly, so
    /// "2026-1-5" fails while " 2026-01-05 " passes.
    /// </summary>
    public static bool IsDateOrEmpty(string text) => string.IsNullOrWhiteSpace(text) || DateOnly.TryParseExact(text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
    /// <summary>
    /// Maps each failing field's property name to its message and is empty for a valid draft;
    /// LastMaintenanceDate is checked for both kinds.
    /// </summary>
    public IReadOnlyDictionary<string, string> Check(ResourceItem draft)
    {
        var e = new Dictionary<string, string>(StringComparer.Ordinal);
        if (draft.Kind == ResourceKind.Vehicle)
        {
            if (string.IsNullOrWhiteSpace(draft.VehicleType)) e[nameof(draft.VehicleType)] = VehicleTypeRequired;
            if (string.IsNullOrWhiteSpace(draft.Maker)) e[nameof(draft.Maker)] = MakerRequired;
            if (!IsDateOrEmpty(draft.UseStartDate)) e[nameof(draft.UseStartDate)] = DateInvalid;
            if (!IsDateOrEmpty(draft.InspectionDate)) e[nameof(draft.InspectionDate)] = DateInvalid;
        }
        else
        {
            // A category that exists but is inactive fails the same way as a missing one.
            if (!draft.CategoryId.HasValue || !Categories.Any(c => c.Id == draft.CategoryId && c.IsActive)) e[nameof(draft.CategoryId)] = CategoryRequired;
            if (string.IsNullOrWhiteSpace(draft.Name)) e[nameof(draft.Name)] = NameRequired;
            if (!IsDateOrEmpty(draft.PurchaseDate)) e[nameof(draft.PurchaseDate)] = DateInvalid;
        }
        if (!IsDateOrEmpty(draft.LastMaintenanceDate)) e[nameof(draft.LastMaintenanceDate)] = DateInvalid;
        return e;
    }
    public bool TryUpsert(ResourceItem draft, ResourceActor actor, string now, out IReadOnlyDictionary<string, string> errors, out string message)
    {
        // Errors are computed first so they reach the caller even when an actor check fails; the
        // actor checks come before the field errors and set a message instead.
        errors = Check(draft); message = ""; if (actor.UserId <= 0) { message = NoUserText; return false; } if (!actor.Enabled) { message = StoppedText; return false; } if (errors.Count > 0) return false;
        var existing = Items.FirstOrDefault(x => x.ResourceId == draft.ResourceId);
        if (existing is null)
        {
            // Stores a copy so later changes to the caller's draft do not reach the catalog; state
            // and audit fields are reset whatever the draft held.
            var added = draft.CloneForEdit();
            if (added.ResourceId == Guid.Empty) added.ResourceId = Guid.NewGuid();
            added.IsActive = true; added.Revision = 1; added.CreatedBy = actor.UserId; added.CreatedAt = now; added.UpdatedBy = actor.UserId; added.UpdatedAt = now; added.DeletedBy = 0; added.DeletedAt = "";
            Trim(added); Items.Add(added); return true;
        }
        if (!existing.IsActive) { message = DeletedText; return false; }
        // Kind is never changed by an update, so a draft of the other kind is refused.
        if (existing.Kind != draft.Kind) { message = "車両と機材設備は別の物です。"; return false; }
        // Only editable fields are copied; id, Kind, IsActive and the creation fields keep their
        // stored values.
        existing.VehicleType = draft.VehicleType; existing.Maker = draft.Maker; existing.Number = draft.Number; existing.UseStartDate = draft.UseStartDate; existing.InspectionDate = draft.InspectionDate;
        existing.CategoryId = draft.CategoryId; existing.Name = draft.Name; existing.PurchaseDate = draft.PurchaseDate; existing.LastMaintenanceDate = draft.LastMaintenanceDate; existing.Note = draft.Note;
        existing.Revision++; existing.UpdatedBy = actor.UserId; existing.UpdatedAt = now; Trim(existing); return true;
    }
    /// <summary>
    /// Trims each text field except the audit ones, after copying, so values saved through
    /// TryUpsert carry no surrounding spaces.
    /// </summary>
    private static void Trim(ResourceItem x) { x.VehicleType = x.VehicleType.Trim(); x.Maker = x.Maker.Trim(); x.Number = x.Number.Trim(); x.UseStartDate = x.UseStartDate.Trim(); x.InspectionDate = x.InspectionDate.Trim(); x.Name = x.Name.Trim(); x.PurchaseDate = x.PurchaseDate.Trim(); x.LastMaintenanceDate = x.LastMaintenanceDate.Trim(); x.Note = x.Note.Trim(); }
    /// <summary>
    /// Admins may delete anything and others only items they created; an item with CreatedBy 0
    /// matches no non-admin, since UserId must be positive.
    /// </summary>
    public static bool CanDelete(ResourceItem item, ResourceActor actor) => actor.Enabled && actor.UserId > 0 && (actor.IsAdmin || (item.CreatedBy > 0 && item.CreatedBy == actor.UserId));
    public bool TryDelete(Guid resourceId, ResourceActor actor, string now, out string message)
    {
        message = ""; if (actor.UserId <= 0) { message = NoUserText; return false; } if (!actor.Enabled) { message = StoppedText; return false; }
        var x = Items.FirstOrDefault(z => z.ResourceId == resourceId); if (x is null) { message = "その車両・機材設備は見つかりません。"; return false; }
        // Permission is checked before the deleted state, so a user without rights gets the
        // permission message even for an item already deleted.
        if (!CanDelete(x, actor)) { message = "削除できるのは登録した本人か管理者だけです。登録者が分からない古い物は管理者に相談してください。"; return false; }
        if (!x.IsActive) { message = DeletedText; return false; }
        // The item stays in Items with IsActive false, which hides it from Active and
        // IsSelectable; UpdatedBy and UpdatedAt are left unchanged.
        x.IsActive = false; x.DeletedBy = actor.UserId; x.DeletedAt = now; x.Revision++; return true;
    }
    public bool TryRestore(Guid resourceId, ResourceActor actor, string now, out string message)
    {
        message = ""; if (actor.UserId <= 0) { message = NoUserText; return false; } if (!actor.Enabled) { message = StoppedText; return false; } if (!actor.IsAdmin) { message = "戻せるのは管理者だけです。"; return false; }
        var existing = Items.FirstOrDefault(x => x.ResourceId == resourceId); if (existing is null) { message = "その車両・機材設備は見つかりません。読み直してください。"; return false; }
        if (existing.IsActive) { message = "この車両・機材設備はすでに利用中です。読み直してください。"; return false; }
        // An equipment item whose category is missing or inactive stays deleted until that
        // category is active again.
        if (existing.Kind == ResourceKind.Equipment && !Categories.Any(c => c.Id == existing.CategoryId && c.IsActive)) { message = "機材設備の種類が停止されています。先に種類を確認してから戻してください。"; return false; }
        existing.IsActive = true; existing.DeletedBy = 0; existing.DeletedAt = ""; existing.UpdatedBy = actor.UserId; existing.UpdatedAt = now; existing.Revision++; return true;
    }
    public ResourceItem? Find(Guid resourceId) => Items.FirstOrDefault(x => x.ResourceId == resourceId);
    /// <summary>
    /// Sorted by DisplayName with ordinal comparison, that is by code point rather than by culture
    /// order.
    /// </summary>
    public IReadOnlyList<ResourceItem> Active(ResourceKind kind) => Items.Where(x => x.IsActive && x.Kind == kind).OrderBy(x => x.DisplayName, StringComparer.Ordinal).ToList();
    public bool IsSelectable(Guid resourceId) => Find(resourceId)?.IsActive == true;
    /// <summary>
    /// Returns empty text for a null or unknown id; a category's active state is ignored, so
    /// stopped categories still show their names.
    /// </summary>
    public string CategoryName(Guid? id) => Categories.FirstOrDefault(c => c.Id == id)?.Name ?? "";
    /// <summary>
    /// Ordered by SortOrder, where AddMissingCategories places new categories after the highest
    /// existing value.
    /// </summary>
    public IReadOnlyList<EquipmentCategory> ActiveCategories() => Categories.Where(c => c.IsActive).OrderBy(c => c.SortOrder).ToList();
}
