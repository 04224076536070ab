/*
 * Builds one placement record per screen in ScreenRegistry and exports them as CSV. Validate runs
 * before every write and checks that the catalog covers each registered screen once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ProgressBoard.Application.Shell;
namespace ProgressBoard.Application.Kaishitsu;
public sealed record KaishitsuPlacement(string ScreenId,string Route,string Surface,string Permission,string ImplementationState,string PlacementMethod,string TestId,string BuildId,string Evidence);
public static class KaishitsuPlacementCatalog {
    public const string Label="改質";public const string PlacementMethod="Application.WindowChrome.CommonSeam";
    /// <summary>
    /// Surface types are joined with " | ", and each test ID is "KAISHITSU-" plus the screen ID.
    /// </summary>
    public static IReadOnlyList<KaishitsuPlacement> Create(string buildId,string evidence)=>ScreenRegistry.All.Select(x=>new KaishitsuPlacement(x.ScreenId,x.Route,string.Join(" | ",x.SurfaceTypes),x.Capability,x.ImplementationState.ToString(),PlacementMethod,"KAISHITSU-"+x.ScreenId,buildId,evidence)).ToArray();
    /// <summary>
    /// Expected and actual IDs are sorted with ordinal comparison, so only the sets must match. The
    /// registry must hold exactly 56 screens, or this throws.
    /// </summary>
    public static void Validate(){var all=Create("VALIDATION","machine-check");var expected=ScreenRegistry.All.Select(x=>x.ScreenId).Order().ToArray();var actual=all.Select(x=>x.ScreenId).Order().ToArray();if(expected.Length!=56||!expected.SequenceEqual(actual,StringComparer.Ordinal))throw new InvalidOperationException("改質配置一覧がScreenRegistryと一致しません。");if(all.GroupBy(x=>x.ScreenId,StringComparer.Ordinal).Any(x=>x.Count()!=1))throw new InvalidOperationException("改質入口が重複しています。");}
    /// <summary>
    /// Creates the target directory if needed and writes UTF-8 without a byte-order mark; evidence
    /// may be empty.
    /// </summary>
    public static void WriteCsv(string path,string buildId,string evidence){if(string.IsNullOrWhiteSpace(path)||string.IsNullOrWhiteSpace(buildId))throw new ArgumentException("path/buildId is required");Validate();var lines=new List<string>{"ScreenId,route,surface,permission,implementation,placement,test,BuildId,evidence"};lines.AddRange(Create(buildId,evidence).Select(x=>string.Join(',',new[]{x.ScreenId,x.Route,x.Surface,x.Permission,x.ImplementationState,x.PlacementMethod,x.TestId,x.BuildId,x.Evidence}.Select(Csv))));Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);System.IO.File.WriteAllLines(path,lines,new UTF8Encoding(false));}
    /// <summary>
    /// Every field is quoted and inner quotes doubled, so ab"c becomes "ab""c"; null becomes "".
    /// </summary>
    internal static string Csv(string value)=>"\""+(value??"").Replace("\"","\"\"")+"\"";
}
