/*
 * Defines how each registered screen is exited and keeps one contract per screen, built once from
 * the screen registry. Create picks Close for dialog, auth and shared routes and Back otherwise,
 * and ReturnRoute chooses where to go. For looks up a single contract, and Validate checks the
 * whole set.
 */
namespace ProgressBoard.Application.Shell;

public sealed record ScreenExitContract(string ScreenId, string ControlId, string Label, ScreenExitKind Kind, string ReturnRoute, bool ConfirmOnlyWhenDirty, bool EscapeUsesSameContract, bool WindowCloseUsesSameContract);

public static class ScreenExitContractCatalog
{
    /// <summary>
    /// Throws KeyNotFoundException when no contract has that exact id.
    /// </summary>
    public static ScreenExitContract For(string screenId) => All.SingleOrDefault(x => string.Equals(x.ScreenId, screenId, StringComparison.Ordinal)) ?? throw new KeyNotFoundException("終了契約が登録されていない画面です。");
    /// <summary>
    /// True only when the ids match the registry, there are 56 contracts with 56 distinct control
    /// ids, and every contract has a return route and all three flags set.
    /// </summary>
    public static bool Validate() => ScreenRegistry.All.Select(x => x.ScreenId).OrderBy(x => x).SequenceEqual(All.Select(x => x.ScreenId).OrderBy(x => x), StringComparer.Ordinal) && All.Count == 56 && All.Select(x => x.ControlId).Distinct(StringComparer.Ordinal).Count() == 56 && All.All(x => !string.IsNullOrWhiteSpace(x.ReturnRoute) && x.ConfirmOnlyWhenDirty && x.EscapeUsesSameContract && x.WindowCloseUsesSameContract);
    private static ScreenExitContract Create(ScreenRegistration screen)
    {
        var kind = screen.Route.StartsWith("dialog/", StringComparison.Ordinal) || screen.Route.StartsWith("auth/", StringComparison.Ordinal) || screen.Route.StartsWith("shared/", StringComparison.Ordinal) ? ScreenExitKind.Close : ScreenExitKind.Back;
        // Control ids follow the screen id, so SCR-001 gets CTRL-SCR-001-EXIT.
        return new(screen.ScreenId, "CTRL-" + screen.ScreenId + "-EXIT", kind == ScreenExitKind.Close ? "閉じる" : "戻る", kind, ReturnRoute(screen), true, true, true);
    }
    private static string ReturnRoute(ScreenRegistration screen)
    {
        // A legacy replacement that differs from the route, ignoring case, wins. Otherwise the
        // first matching prefix decides, so projects/{projectId}/x returns projects/{projectId}
        // before the plain projects/ rule is reached.
        if (!string.Equals(screen.LegacyReplacement, screen.Route, StringComparison.OrdinalIgnoreCase)) { return screen.LegacyReplacement; }
        if (screen.Route.StartsWith("projects/{projectId}/", StringComparison.Ordinal)) { return "projects/{projectId}"; }
        if (screen.Route.StartsWith("projects/", StringComparison.Ordinal)) { return "projects"; }
        if (screen.Route.StartsWith("reports/", StringComparison.Ordinal)) { return "reports/mine"; }
        if (screen.Route.StartsWith("calendar/", StringComparison.Ordinal)) { return "calendar"; }
        return "shell/home";
    }
    public static IReadOnlyList<ScreenExitContract> All { get; } = ScreenRegistry.All.Select(Create).ToArray();
}
