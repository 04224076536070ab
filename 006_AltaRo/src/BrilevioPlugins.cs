/*
 * Keeps the plugin list and the pricing settings, saved as indented JSON in the app's shared file.
 * Load returns an empty set when the file is absent, and plugins are looked up by Id through Find.
 */
using System.Text.Json;

namespace AltaRo;

/// <summary>AIの追加機能（プラグイン）の一覧と、使う・使わない、料金の設定（プラグイン.json）。</summary>
public sealed class BrilevioPlugins
{
    public const string FileName = "プラグイン.json";

    public List<Plugin> Items { get; set; } = new();

    /// <summary>1000トークンあたりの円。0 は決まっていない。</summary>
    public decimal YenPer1000Tokens { get; set; }

    /// <summary>利用者にも料金を見せるか。</summary>
    public bool ShowCostToUsers { get; set; }

    /// <summary>
    /// Returns the first entry whose Id matches ordinally, or null when none does. Later entries
    /// with the same Id are ignored.
    /// </summary>
    public Plugin? Find(string id) => Items.FirstOrDefault(p => p.Id == id);

    public static BrilevioPlugins Load(string appName)
    {
        var path = NwsPaths.SharedFile(appName, FileName);
        if (!File.Exists(path)) return new BrilevioPlugins();
        var p = JsonSerializer.Deserialize<BrilevioPlugins>(File.ReadAllText(path)) ?? new BrilevioPlugins();
        // A JSON null for Items would otherwise leave Find enumerating null.
        p.Items ??= new();
        return p;
    }

    public void Save(string appName)
        => File.WriteAllText(NwsPaths.SharedFile(appName, FileName), JsonSerializer.Serialize(this, new JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }));

    /// <summary>プラグイン1つ。</summary>
    public sealed class Plugin
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public int TokensPerUse { get; set; }
        /// <summary>月に使える回数。0 は決めない。</summary>
        public int MonthlyLimit { get; set; }
        /// <summary>外部へ通信するか。</summary>
        public bool SendsOutside { get; set; }
        public bool IsEnabled { get; set; }
    }
}
