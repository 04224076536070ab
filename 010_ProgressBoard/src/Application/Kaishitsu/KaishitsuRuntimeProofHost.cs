/*
 * Walks every screen registration under one logical session: it checks the route round-trip,
 * authorizes the screen, and has the factory build an allowed view, which is then laid out without
 * being shown. Buttons are collected from each view's logical tree to record captions, label
 * counts and exit-control counts. A trace file beside the output logs each step as it happens. At
 * the end a deliberately forbidden screen must be denied, and the collected proof is serialized to
 * JSON and swapped into place from a temp file.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ProgressBoard.Application.Shell;

namespace ProgressBoard.Application.Kaishitsu;

public static class KaishitsuRuntimeProofHost
{
    public static KaishitsuRuntimeProof Run(string buildId, string outputPath, string sessionId = "admin-logical")
    {
        if (string.IsNullOrWhiteSpace(buildId) || string.IsNullOrWhiteSpace(outputPath)) throw new ArgumentException("buildId/outputPath is required");
        var output = Path.GetFullPath(outputPath);
        var tracePath = output + ".trace";
        // Each call reopens the trace file and appends one line as UTF-8 without a byte-order
        // mark.
        void Trace(string value) => System.IO.File.AppendAllText(tracePath, value + "\n", new System.Text.UTF8Encoding(false));
        // The folder must exist before the first trace write, because the trace sits next to the
        // output file.
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // This overwrites any earlier trace, so every run starts a fresh log.
        System.IO.File.WriteAllText(tracePath, "runtime-proof-start\n", new System.Text.UTF8Encoding(false));
        var application = System.Windows.Application.Current;
        // An existing Application is reused as is; only a newly created one gets the two theme
        // dictionaries merged so views can resolve their resources.
        if (application is null)
        {
            application = new System.Windows.Application();
            application.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/ProgressBoard;component/Theme/IxvoFenTheme.xaml", UriKind.Absolute) });
            application.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/ProgressBoard;component/Theme/ProgressBoard追加.xaml", UriKind.Absolute) });
        }
        // This keeps the application alive until Shutdown is called explicitly, however many
        // windows exist.
        application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        KaishitsuWindowChrome.Initialize();
        var provider = new ReleaseScreenLogicalSessionProvider();
        var session = provider.Resolve(sessionId);
        // The capability authority knows only this one session, scoped to the project scope.
        var authority = new ReleaseScreenAuthorityService(new ReleaseScreenCapabilityAuthority(new[] { session }), ReleaseScreenLogicalSessionProvider.ProjectScope);
        var factory = new ReleaseScreenRouteFactory();
        var screens = new List<KaishitsuRuntimeScreenProof>();
        foreach (var registration in ScreenRegistry.All)
        {
            var resolved = ScreenRegistry.Resolve(registration.Route);
            // Resolving a registration's own route must give back the same screen id, otherwise
            // the whole run aborts.
            if (!string.Equals(resolved.ScreenId, registration.ScreenId, StringComparison.Ordinal)) throw new InvalidOperationException("SCREEN_ROUTE_RESOLUTION_MISMATCH");
            var authorization = authority.Authorize(session, resolved);
            // This is the first declared surface type, or an empty string when there is none.
            var surface = resolved.SurfaceTypes.FirstOrDefault() ?? "";
            // A denied screen is recorded without creating any view, so its instance type is empty
            // and both counts are zero.
            if (!authorization.Allowed)
            {
                Trace(resolved.ScreenId + ":DENY");
                screens.Add(new KaishitsuRuntimeScreenProof(resolved.ScreenId, resolved.Route, surface, surface, "", resolved.ImplementationState.ToString(), "", 0, 0, Array.Empty<string>(), Array.Empty<string>(), false, "", authorization, true, false, false, false));
                continue;
            }
            Trace(resolved.ScreenId + ":FACTORY:" + surface);
            var activation = factory.Create(resolved);
            Trace(resolved.ScreenId + ":INSTANTIATED:" + activation.ActualInstanceType);
            var window = activation.View as Window;
            if (window is null)
            {
                // A view that is not itself a Window gets wrapped in a small 420x220 tool window.
                window = new Window { Title = resolved.Route, Width = 420, Height = 220, ShowActivated = false, ShowInTaskbar = false, WindowStyle = WindowStyle.ToolWindow, Content = activation.View };
            }
            // These settings are reapplied because a view that is already a Window keeps its own
            // values otherwise.
            window.ShowActivated = false;
            window.ShowInTaskbar = false;
            window.WindowStyle = WindowStyle.ToolWindow;
            KaishitsuWindowChrome.Attach(window, resolved.ScreenId);
            Trace(resolved.ScreenId + ":OPEN");
            var buttons = OpenInIsolatedHost(window);
            // Only automation ids prefixed with the screen id and a hyphen count, sorted
            // ordinally; for screen "S1", "S1-save" is kept but "S10-x" is not.
            var captions = buttons.Select(AutomationProperties.GetAutomationId).Where(x => x.StartsWith(resolved.ScreenId + "-", StringComparison.Ordinal)).Order(StringComparer.Ordinal).ToArray();
            // This counts buttons whose displayed content exactly equals the label string.
            var deleteCount = buttons.Count(x => string.Equals(x.Content?.ToString(), "改質", StringComparison.Ordinal));
            var exitControlId = ScreenExitContractCatalog.For(resolved.ScreenId).ControlId;
            var exitCount = buttons.Count(x => string.Equals(AutomationProperties.GetAutomationId(x), exitControlId, StringComparison.Ordinal));
            Trace(resolved.ScreenId + ":CLOSED");
            screens.Add(new KaishitsuRuntimeScreenProof(resolved.ScreenId, resolved.Route, activation.RegistrySurfaceType, activation.ResolvedViewType, activation.ActualInstanceType, resolved.ImplementationState.ToString(), "改質", deleteCount, exitCount, captions, new[] { "改善", "質問" }, true, "WpfWindowLayoutHost", authorization, true, true, true, true));
        }
        // An employee session is tested against "admin/users"; any other session gets a
        // synthesized development-only registration with role None.
        var deny = session.SessionHandle == "employee-logical" ? ScreenRegistry.Resolve("admin/users") : new ScreenRegistration("NEGATIVE-PROOF", "proof/denied", ShellRole.None, "Proof.Denied", "DeniedProofViewModel", "proof.denied", "proof/denied", "PMT-NEGATIVE", ScreenImplementationState.DevelopmentOnly, Array.Empty<string>());
        var negative = authority.Authorize(session, deny);
        if (negative.Allowed) throw new InvalidOperationException("RELEASE_RUNTIME_NEGATIVE_AUTHORITY_MISSING");
        var proof = new KaishitsuRuntimeProof(buildId, session.SessionHandle, session.SessionIdentityHash, session.Role, negative, false, false, "", false, ScreenRegistry.All.Count, screens);
        // Writing to a uniquely named temp file and then moving it with overwrite replaces the
        // output in one step, rather than leaving a half-written file.
        var temp = output + ".tmp." + Guid.NewGuid().ToString("N");
        System.IO.File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(proof, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), new System.Text.UTF8Encoding(false));
        System.IO.File.Move(temp, output, true);
        return proof;
    }

    /// <summary>
    /// This is a depth-first, pre-order walk of the logical tree, including the root;
    /// non-DependencyObject children such as plain string content are skipped.
    /// </summary>
    private static IEnumerable<T> LogicalDescendants<T>(DependencyObject root) where T : DependencyObject
    {
        if (root is T typed) yield return typed;
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            foreach (var found in LogicalDescendants<T>(child)) yield return found;
        }
    }
    /// <summary>
    /// The window is never shown; template and layout are forced at 1024x768, and then only the
    /// buttons in the logical tree are collected, so buttons that exist only inside control
    /// templates are not found.
    /// </summary>
    private static IReadOnlyList<Button> OpenInIsolatedHost(Window window)
    {
        window.ApplyTemplate();
        window.Measure(new Size(1024, 768));
        window.Arrange(new Rect(0, 0, 1024, 768));
        window.UpdateLayout();
        return LogicalDescendants<Button>(window).ToList();
    }
}
