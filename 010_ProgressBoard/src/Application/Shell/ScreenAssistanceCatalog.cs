/*
 * Builds one assistance entry per registered screen and checks a set of entries against fixed
 * rules. Create derives each entry's help text from the registration through Help and copies the
 * route, roles and capability into its consultation part. Validate runs every check independently
 * and collects one error string per rule broken.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProgressBoard.Application.Shell;

public static class ScreenAssistanceCatalog
{
    public static IReadOnlyList<ScreenAssistanceEntry> Create(IEnumerable<ScreenRegistration> registry, string buildId)
    {
        if (registry is null) { throw new ArgumentNullException(nameof(registry)); }
        if (string.IsNullOrWhiteSpace(buildId)) { throw new ArgumentException("BuildId is required.", nameof(buildId)); }
        // Both control counts are set to 1, the only value Validate accepts.
        return registry.Select(screen => new ScreenAssistanceEntry(screen.ScreenId, buildId, Help(screen), new(screen.Route, screen.Roles, screen.Capability), 1, 1)).ToArray();
    }
    public static ScreenAssistanceValidation Validate(IEnumerable<ScreenAssistanceEntry>? entries)
    {
        // Null is treated as no rows, which then fails the exact-set check.
        var rows = entries?.ToArray() ?? Array.Empty<ScreenAssistanceEntry>();
        var errors = new List<string>();
        // SCR-001 through SCR-055 plus one extra id, 56 in all; both sides are sorted the same
        // way, so only membership and counts matter.
        var expected = Enumerable.Range(1, 55).Select(i => $"SCR-{i:000}").Append("PROP-SCR-CAL-ENTRY").Order().ToArray();
        if (!rows.Select(row => row.ScreenId).Order().SequenceEqual(expected)) { errors.Add("screen exact-set mismatch"); }
        if (rows.GroupBy(row => row.ScreenId).Any(group => group.Count() != 1)) { errors.Add("screen duplicate"); }
        if (rows.Any(row => string.IsNullOrWhiteSpace(row.BuildId))) { errors.Add("build id missing"); }
        if (rows.Any(row => row.AiControlCount != 1 || row.HelpControlCount != 1)) { errors.Add("control count mismatch"); }
        // An empty role set is accepted only when the capability is exactly Legacy.Denied.
        if (rows.Any(row => string.IsNullOrWhiteSpace(row.Consultation.Route) || (row.Consultation.AllowedRoles == ShellRole.None && !string.Equals(row.Consultation.RequiredCapability, "Legacy.Denied", StringComparison.Ordinal)) || string.IsNullOrWhiteSpace(row.Consultation.RequiredCapability))) { errors.Add("consultation contract missing"); }
        if (rows.Any(row => row.Help.Steps.Count < 3 || row.Help.Steps.Count > 5 || string.IsNullOrWhiteSpace(row.Help.Purpose) || string.IsNullOrWhiteSpace(row.Help.PermissionLimit))) { errors.Add("help contract missing"); }
        return new(errors.Count != 0, errors);
    }
    private static ScreenHelpContract Help(ScreenRegistration screen)
    {
        // Every ViewModel substring is removed, so ProjectListViewModel yields ProjectList; Help
        // always yields four steps, within Validate's three-to-five range.
        var purpose = screen.ViewModel.Replace("ViewModel", "", StringComparison.Ordinal);
        var route = screen.Route;
        return new(purpose + "で" + route + "の業務を進めます。", "最初に、この画面の対象と現在の状態を確認します。", new[] { "対象を確認する", purpose + "で必要な入力を行う", "保存または確定結果を確認する", "次の画面へ戻る" }, screen.Capability + "が許可された範囲だけ入力できます。", "保存が完了した場合だけ、現在の対象へ反映されます。", "閉じるまたは戻るで、呼び出し元の画面へ戻ります。", "必要権限: " + screen.Capability + "。権限外の対象は表示・相談に渡しません。", "権限エラーや通信エラーでは内容を変えず、再試行または呼び出し元へ戻ります。", screen.LegacyReplacement);
    }
}
