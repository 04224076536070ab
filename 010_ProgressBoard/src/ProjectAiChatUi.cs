/*
 * Runs the project AI chat: a WPF window collects a question and hands it to an
 * IProjectAiChatSender, which is either passed in or taken from the static composition root. The
 * composition root returns a refusing sender when the PM.Ai.Use permission is missing, and wraps
 * the configured sender with the current screen note when one exists. The broker-backed sender
 * resolves the caller's identity for the project and builds a session, screen context and
 * consultation context. It then delegates to AuthorizedProjectAiChatSender with workspace commands
 * whose authorizer asks the broker again on every Authorize call. By default those commands use a
 * runner that always fails with AI-PROVIDER-NOT-CONFIGURED, so the default path produces no
 * provider call.
 */
using JalvoVo;
using ProgressBoard.Application.Ai;
using ProgressBoard.Application.Common;
using ProgressBoard.Application.Options;
using ProgressBoard.Application.Release;
using ProgressBoard.Application.Shell;
using ProgressBoard.Application.Tasks;
using ProgressBoard.Core.Identity;
using ResourceKey = ProgressBoard.Core.Identity.ResourceKey;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace ProgressBoard;

/// <summary>
/// Broker-issued login adapter. It re-checks the broker session, Project membership,
/// the AI access policy and the Release gate before exposing the AI workspace.
/// </summary>
public sealed class BrokerProjectAiChatSender : IProjectAiChatSender
{
    /// <summary>
    /// When this is null, every SendAsync call is refused at the first guard.
    /// </summary>
    private readonly LandeRia.Wpf.ResolvedLogin? login;
    private readonly IProjectTaskIdentityResolver identities;
    private readonly LandeRia.Storage.SqliteAiAccessPolicyStore? aiPolicies;
    /// <summary>
    /// Supplies the current time for session stamps and for every expiry comparison in the nested
    /// authorizer and role resolver.
    /// </summary>
    private readonly Func<DateTimeOffset> now;
    private readonly Func<AiWorkspaceSeed, ICapabilityAuthorizer, IAiWorkspaceCommands> commandFactory;
    /// <summary>
    /// Optional re-read of the project by id, so membership checks use the reader's copy instead of
    /// the one the caller passed.
    /// </summary>
    private readonly Func<Guid, ProjectData?>? latestProjectReader;
    private readonly Func<ReleaseGateDecision> releaseGateReader;

    public BrokerProjectAiChatSender(
        LandeRia.Wpf.ResolvedLogin? brokerLogin,
        IProjectTaskIdentityResolver identities,
        Func<DateTimeOffset>? clock = null,
        Func<AiWorkspaceSeed, ICapabilityAuthorizer, IAiWorkspaceCommands>? commandFactory = null,
        Func<Guid, ProjectData?>? latestProjectReader = null,
        LandeRia.Storage.SqliteAiAccessPolicyStore? aiPolicies = null,
        Func<ReleaseGateDecision>? releaseGateReader = null)
    {
        // Without a clock, DateTimeOffset.UtcNow is used.
        login = brokerLogin; this.identities = identities; this.aiPolicies = aiPolicies; now = clock ?? (() => DateTimeOffset.UtcNow);
        // Without a factory, CreateSafeCommands is used, which wires the runner that never reaches
        // a provider.
        this.commandFactory = commandFactory ?? CreateSafeCommands; this.latestProjectReader = latestProjectReader;
        // Without a reader, the gate is an allowed decision coded TEST_GATE; the authorizer counts
        // that code as fresh when the gate carries no expiry.
        this.releaseGateReader = releaseGateReader ?? (() => new ReleaseGateDecision(true, "TEST_GATE", null, "NORMAL"));
    }

    /// <summary>
    /// Every refusal in this method returns Sent false with the same generic message, so the caller
    /// cannot tell which check failed.
    /// </summary>
    public async Task<ProjectAiChatSendResult> SendAsync(
        ProjectData project, string question, CancellationToken cancellationToken,
        IReadOnlyList<ProjectAiImage>? images = null)
    {
        if (project is null || login is null || project.ProjectId == Guid.Empty)
        {
            return new(false, "AI利用の権限またはProject範囲を確認できません。送信していません。");
        }
        var projectId = project.ProjectId;
        // A null from the reader is turned into an exception so that it falls into the same
        // refusal path as a throwing reader.
        if (latestProjectReader is not null) try
        {
            project = latestProjectReader(projectId) ?? throw new InvalidOperationException();
        }
        catch { return new(false, "AI利用の権限またはProject範囲を確認できません。送信していません。"); }
        ProjectTaskIdentityResolution resolution;
        // A throwing resolver is treated like a failed resolution, and no session is built.
        try { resolution = identities.ResolveIdentity(login.Session.UserId, project); }
        catch { return new(false, "AI利用の権限またはProject範囲を確認できません。送信していません。"); }
        if (!resolution.IsSuccess) return new(false, "AI利用の権限またはProject範囲を確認できません。送信していません。");

        var session = new ActiveSession(resolution.Tenant!, resolution.User!,
            ExternalUserRef.FromCommonUser(login.Session.UserId, now()), now(), SessionState.Active);
        var resourceId = new ResourceId(projectId);
        // The project id fills both resource positions; the authorizer later requires
        // resource.Project to equal the project's id.
        var resource = new ResourceKey(resolution.Tenant!, resourceId, resourceId);
        var authorizer = new ProjectAiCapabilityAuthorizer(
            login, resolution, project, aiPolicies, releaseGateReader, now);
        // Single throws if SCR-007 is missing or listed twice; that happens outside any try here,
        // so it reaches the caller, and the window shows its generic failure text.
        var consultationScreen = ScreenRegistry.All.Single(x => x.ScreenId == "SCR-007");
        var screen = new TypedScreenContext("SCR-007", resource, null, null, null, null, null,
            new Dictionary<string, string>());
        // Building the consultation already calls the role resolver and the authorizer, so the
        // broker is queried at this point.
        var consultation = ScreenConsultationContextFactory.Create(
            consultationScreen, session, screen,
            new BrokerProjectAiRoleResolver(login, now), authorizer,
            new EntityVersion(1));
        if (!consultation.Allowed || consultation.Query is null)
        {
            return new(false, "AI利用の権限またはProject範囲を確認できません。送信していません。");
        }
        // The capability comes from the consultation query, and each send gets a fresh operation
        // id in 32-digit "N" form.
        var context = new CommandContext(session, screen, consultation.Query.RequiredCapabilityCode,
            new EntityVersion(1), new OperationId(Guid.NewGuid().ToString("N")));
        var provider = new AiProviderId("provider-unconfigured");
        // The seed offers exactly one provider option, the fixed unconfigured id above.
        var seed = new AiWorkspaceSeed(resolution.Tenant!, resourceId, new EntityVersion(1),
            "Project scope",
            [new AiProviderOption(provider, "AI provider (未設定)", true, "外部送信は行いません")], false);
        // Both lookups answer only for this project's id and return null for any other, so the
        // inner sender cannot act on another project.
        var sender = new AuthorizedProjectAiChatSender(
            commandFactory(seed, authorizer),
            id => id == projectId ? context : null,
            id => id == projectId ? provider : null);
        return await sender.SendAsync(project, question, cancellationToken, images)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Seeds an in-memory authority with the single seed; the runner always returns a validation
    /// failure and the publisher always returns authority-unavailable.
    /// </summary>
    private static IAiWorkspaceCommands CreateSafeCommands(
        AiWorkspaceSeed seed, ICapabilityAuthorizer authorizer)
        => new AiWorkspaceAuthorityService(
            new AiWorkspaceInMemoryAuthority([seed]), authorizer,
            new UnconfiguredProjectAiRunner(), new NoopProjectAiDraftPublisher());

    /// <summary>
    /// The checks run in a fixed order: session and scope, capability name, broker reauthorization,
    /// membership, identity match, then the release gate and AI policy for Ai.Use only.
    /// </summary>
    private sealed class ProjectAiCapabilityAuthorizer(
        LandeRia.Wpf.ResolvedLogin login, ProjectTaskIdentityResolution identity, ProjectData project,
        LandeRia.Storage.SqliteAiAccessPolicyStore? aiPolicies, Func<ReleaseGateDecision> releaseGateReader,
        Func<DateTimeOffset> now) : ICapabilityAuthorizer
    {
        public AuthorizationDecision Authorize(ActiveSession session, ResourceKey resource, string capabilityCode)
        {
            // An unusable session, another tenant, or a resource for a different project all deny
            // as TenantMismatch.
            if (!session.IsUsable || session.Tenant != resource.Tenant || resource.Project.Value != project.ProjectId)
            {
                return AuthorizationDecision.Deny(DenyReason.TenantMismatch);
            }
            // Only Ai.Use and Project.Read are known; any other code is denied.
            if (capabilityCode is not ("Ai.Use" or "Project.Read"))
            {
                return AuthorizationDecision.Deny(DenyReason.UnknownCapability);
            }
            LandeRia.Storage.ReauthorizeResult current;
            try
            {
                // The broker is asked again on each call, using the stored handle, user id and
                // generation.
                current = login.Authority.Reauthorize(new(
                    login.Session.Handle, login.Session.UserId,
                    login.Session.Generation, "brilevio.progressboard"));
            }
            catch { return AuthorizationDecision.Deny(DenyReason.SessionNotActive); }
            // The server expiry is read as UTC; an expiry of 10:00 UTC with now at 10:00 UTC
            // denies, because equality counts as expired.
            if (!current.Allowed || current.User is not { IsEnabled: true } ||
                current.User.Id != login.Session.UserId ||
                current.ExpiresAtUtc is not { } serverExpiry ||
                new DateTimeOffset(DateTime.SpecifyKind(serverExpiry, DateTimeKind.Utc)) <= now())
            {
                return AuthorizationDecision.Deny(DenyReason.SessionNotActive);
            }
            // Admins skip the membership check; for others a member entry must match the user id
            // and be positive, so an id of 0 never matches.
            if (current.User.Role != LandeRia.UserRole.Admin &&
                !project.Members.Any(x => x.CommonUserId == current.User.Id && x.CommonUserId > 0))
            {
                return AuthorizationDecision.Deny(DenyReason.NoGrant);
            }
            // The resolved identity must be the same tenant and user the session was built from.
            if (!identity.IsSuccess || identity.Tenant != session.Tenant || identity.User != session.User)
            {
                return AuthorizationDecision.Deny(DenyReason.NoGrant);
            }
            // Project.Read is granted without consulting the release gate or the AI policy.
            if (capabilityCode == "Project.Read") return AuthorizationDecision.Allow;
            bool releaseAllowed;
            LandeRia.Storage.AiAccessDecision? aiDecision = null;
            try
            {
                var gate = releaseGateReader();
                var decision = ReleaseCapabilityPolicy.Evaluate(gate, new ReleaseOperationRequest(
                    ReleaseCapability.AiUse, project.ProjectId.ToString("D"), false));
                // When no policy store is configured, aiDecision stays null and Ai.Use is denied.
                aiDecision = aiPolicies?.GetEffective(identity.Tenant!.Value.ToString("N"),
                    current.User.Id, "brilevio.progressboard", "Ai.Use");
                var refreshedNow = now();
                // A gate with no expiry counts as fresh only for the two listed codes; otherwise
                // its expiry must lie after the freshly read clock.
                var gateFresh =
                    gate.EffectiveExpiresAtUtc is null
                        ? gate.Code is "RELEASE_GATE_NOT_REQUIRED" or "TEST_GATE"
                        : gate.EffectiveExpiresAtUtc.Value > refreshedNow;
                // With a gate expiry, the AI grant must carry its own expiry no later than the
                // gate's: gate 12:00 and grant 11:00 allows; grant 13:00, or no grant expiry,
                // denies.
                releaseAllowed = decision.Allowed && gateFresh && aiDecision?.Allowed == true &&
                    (gate.EffectiveExpiresAtUtc is null ||
                     (aiDecision.ExpiresAtUtc is { } aiExpiry &&
                      aiExpiry <= gate.EffectiveExpiresAtUtc.Value.UtcDateTime));
            }
            catch
            {
                // Any exception from the gate reader, policy evaluation or store denies rather
                // than propagating.
                releaseAllowed = false;
            }
            return releaseAllowed
                ? AuthorizationDecision.Allow
                : AuthorizationDecision.Deny(DenyReason.NoGrant);
        }
    }

    /// <summary>
    /// Maps the broker's current answer to a shell role for the consultation context.
    /// </summary>
    private sealed class BrokerProjectAiRoleResolver(
        LandeRia.Wpf.ResolvedLogin login, Func<DateTimeOffset> now) : IActiveSessionShellRoleResolver
    {
        public ShellRole Resolve(ActiveSession session)
        {
            // Re-evaluate the broker for the role component too;
            // a session the broker no longer allows receives ShellRole.None (fail-closed UI).
            try
            {
                var result = login.Authority.Reauthorize(new(login.Session.Handle,
                    login.Session.UserId, login.Session.Generation, "brilevio.progressboard"));
                // An allowed, unexpired result gives Administrator for Admin users and General for
                // everyone else; anything else gives None.
                return result.Allowed && result.User is not null &&
                       result.ExpiresAtUtc is { } expires &&
                       new DateTimeOffset(DateTime.SpecifyKind(expires, DateTimeKind.Utc)) > now()
                    ? (result.User.Role == LandeRia.UserRole.Admin ? ShellRole.Administrator : ShellRole.General)
                    : ShellRole.None;
            }
            catch { return ShellRole.None; }
        }
    }

    private sealed class UnconfiguredProjectAiRunner : IAiPreviewRunner
    {
        public Task<ServiceResult<AiPreviewResult>> RunAsync(CommandContext context, AiProviderId provider, string prompt, CancellationToken cancellationToken)
            => Task.FromResult<ServiceResult<AiPreviewResult>>(new ServiceValidationFailed<AiPreviewResult>(new("AI-PROVIDER-NOT-CONFIGURED", "AI providerは未設定です。")));
        /// <summary>
        /// Cancellation always reports success as cancelled.
        /// </summary>
        public Task<ServiceResult<Application.Common.UnitValue>> CancelAsync(CommandContext context, AiRequestId requestId, CancellationToken cancellationToken)
            => Task.FromResult<ServiceResult<Application.Common.UnitValue>>(new ServiceCancelled<Application.Common.UnitValue>(new("AI-CANCELLED", "AI送信を取り消しました。")));
    }

    /// <summary>
    /// Publisher that stores nothing and always reports the authority as unavailable.
    /// </summary>
    private sealed class NoopProjectAiDraftPublisher : IAiGeneratedDraftPublisher
    {
        public Task<ServiceResult<Application.Common.UnitValue>> PublishAsync(CommandContext context, GeneratedDraftId draftId, ResourceId saveScopeId, ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken)
            => Task.FromResult<ServiceResult<Application.Common.UnitValue>>(new ServiceAuthorityUnavailable<Application.Common.UnitValue>(new("AI-PROVIDER-NOT-CONFIGURED", "AI providerは未設定です。")));
    }
}

/// <summary>
/// Fail-closed sender used when the AI permission is missing.
/// It never obtains a provider key or sends context.
/// </summary>
public sealed class DeniedProjectAiChatSender : IProjectAiChatSender
{
    /// <summary>
    /// Always returns Sent false with the permission-denied text, adding that the typed input is
    /// kept.
    /// </summary>
    public Task<ProjectAiChatSendResult> SendAsync(ProjectData project, string question, CancellationToken cancellationToken, IReadOnlyList<ProjectAiImage>? images = null)
        => Task.FromResult(new ProjectAiChatSendResult(false, Permission.DeniedMessage("PM.Ai.Use") + "入力は残しています。"));
}
/// <summary>
/// Process-wide holder of the configured sender, decorated per read by permission and screen note.
/// </summary>
public static class ProjectAiChatComposition
{
    /// <summary>
    /// Until Configure runs, readers receive the unavailable sender.
    /// </summary>
    private static IProjectAiChatSender sender = new UnavailableProjectAiChatSender();
    public static IProjectAiChatSender Current
    {
        get
        {
            // Volatile read pairs with the volatile write in Configure, so a sender configured on
            // another thread is seen here.
            var inner = System.Threading.Volatile.Read(in sender);
            // Permission is checked on every read, so losing PM.Ai.Use takes effect on the next
            // read without replacing the configured sender.
            if (!Permission.Has("PM.Ai.Use"))
            {
                return new DeniedProjectAiChatSender();
            }
            // A non-blank note for the current screen wraps the configured sender in a new
            // decorator on each read.
            var note = AiChatNotes.CurrentScreen;
            if (!string.IsNullOrWhiteSpace(note))
            {
                return new ScreenNotesProjectAiChatSender(inner, note);
            }
            return inner;
        }
    }

    /// <summary>
    /// Null is rejected, so readers never see a null sender.
    /// </summary>
    public static void Configure(IProjectAiChatSender value)
        => System.Threading.Volatile.Write(
            ref sender, value ?? throw new ArgumentNullException(nameof(value)));
}

/// <summary>
/// Sender-agnostic dialog. No provider API key is accepted, stored, or logged here.
/// </summary>
public sealed class ProjectAiChatWindow : Window
{
    private readonly ProjectData project;
    private readonly IProjectAiChatSender sender;
    private readonly TextBox prompt = new() { MinHeight = 80, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock result = new() { TextWrapping = System.Windows.TextWrapping.Wrap };

    /// <summary>true when the company Options gate refuses the AI workspace.</summary>
    public bool Refused { get; }

    /// <param name="prefill">the text put in the prompt box when the window opens.</param>
    /// <param name="allowWorkspace">opens the AI workspace (behind the company option) instead of the chat.</param>
    public ProjectAiChatWindow(ProjectData project, IProjectAiChatSender? sender = null,
        string? prefill = null, bool allowWorkspace = false)
    {
        // These locals keep the constructor arguments for the rest of the body.
        string? initialPrompt = prefill; bool workspaceMode = allowWorkspace;
        this.project = project ?? throw new ArgumentNullException(nameof(project));
        // The fallback is read once here, so permission or note changes after the window opens do
        // not switch its sender.
        this.sender = sender ?? ProjectAiChatComposition.Current;
        // On the refused path only a notice and a close button are shown; the early return means
        // the prompt and send button are never created.
        if (workspaceMode && !CompanyOptions.AiWorkspaceAllowed)
        {
            Refused = true;
            Title = "AIワークスペース｜" + project.Name;
            Width = 520; Height = 220;
            // IsCancel lets Esc close the refusal window.
            var close = new Button { Content = "閉じる", Width = 100, Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, IsCancel = true };
            close.Click += (_, _) => Close();
            Content = new StackPanel { Margin = new Thickness(24), Children =
            {
                new TextBlock { Text = "AI ワークスペースは、この会社では使わない設定になっています（共通ログインの［オプション］で管理者が変えられます）。今までの資料は消えていません。", TextWrapping = System.Windows.TextWrapping.Wrap },
                close,
            }};
            return;
        }
        Title = (workspaceMode ? "AIワークスペース｜" : "AIチャット｜") + project.Name;
        Width = 820; Height = 560; MinWidth = 560; MinHeight = 420;
        var root = new StackPanel { Margin = new Thickness(24) };
        root.Children.Add(new TextBlock { Text = workspaceMode ? "AIワークスペース" : "AIチャット", FontSize = 16, FontWeight = System.Windows.FontWeights.SemiBold });
        root.Children.Add(new TextBlock { Text = "対象のプロジェクト：" + project.Name, Margin = new Thickness(0, 8, 0, 4), TextWrapping = System.Windows.TextWrapping.Wrap });
        root.Children.Add(new TextBlock { Text = "このプロジェクトの、見てよい資料だけを使って答えます。" +
            "AI につながっていない時は送りません（ほかの作業はそのまま続けられます）。",
            TextWrapping = System.Windows.TextWrapping.Wrap });
        // A null prefill leaves the prompt empty.
        prompt.Text = initialPrompt ?? "";
        root.Children.Add(prompt);
        var send = new Button { Content = "送信", Width = 100, Margin = new Thickness(0, 10, 0, 10) };
        send.Click += Send_Click;
        root.Children.Add(send);
        root.Children.Add(result);
        Content = root;
        // Improvement buttons are attached only on the normal chat path.
        ImproveButtons.AttachTo(this, "プロジェクト管理", "AIチャット", () => MainWindow.CurrentPerson);
    }

    /// <summary>
    /// Exceptions raised while sending are caught below, so none escape this async void handler.
    /// </summary>
    private async void Send_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Whitespace-only input is treated as empty and is not sent.
        var text = prompt.Text.Trim();
        if (text.Length == 0) { result.Text = "相談内容を入力してください。"; return; }
        try
        {
            // No images are passed, and CancellationToken.None means cancellation only arrives if
            // the sender raises it itself.
            var answer = await this.sender.SendAsync(project, text, CancellationToken.None);
            // A sent result shows the answer; otherwise the sender's safe message is shown.
            result.Text = answer.Sent ? answer.Answer : answer.SafeMessage;
        }
        catch (OperationCanceledException)
        {
            result.Text = "AI送信を取り消しました。通常業務は継続できます。";
        }
        catch (TimeoutException)
        {
            result.Text = "AI応答が時間切れです。入力内容とプロジェクトのデータは保存・変更していません。";
        }
        catch
        {
            // Any other failure shows a fixed message and leaves the prompt text in place.
            result.Text = "AIを利用できません。通常業務は継続できます。";
        }
    }
}
