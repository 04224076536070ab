/*
 * Runs a local ASP.NET Core web app that imports customer mail into cases, drafts AI replies and
 * sends them only after checks. Main first works out the run mode from environment variables and
 * configuration: isolated test, local synthetic, Outlook or IMAP. It exits with code 1 before
 * building anything when the flags contradict each other or a login check fails. It then picks the
 * data, intake, partner and private folders, registers file-backed stores and services as
 * singletons, and maps minimal-API endpoints behind three middlewares. The mode flags and the
 * login are fixed at startup and captured by every endpoint closure and by the recipient-check
 * local functions at the end of Main.
 */
using AltaRo;
using System.Diagnostics;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.DataProtection;
using LandeRia;
using LandeRia.Wpf;
using PrineRel;
using PrineRel.Wpf;

/// <summary>
/// Holds the entry point. The static helpers at the bottom build the error results and response
/// records that several endpoints share.
/// </summary>
public class Program
{
    /// <summary>
    /// Every failed startup check writes a message to standard error, sets Environment.ExitCode to
    /// 1 and returns before app.Run, so no port is opened. On success app.Run blocks until the host
    /// shuts down, and the local functions declared after it exist only to serve the endpoint
    /// lambdas.
    /// </summary>
    private static void Main(string[] args)
    {
        // The builder comes first because the mode checks below read MailAdapter, DataRoot and
        // AuthRoot from builder.Configuration.
        var builder = WebApplication.CreateBuilder(args);
        // Isolated test mode is on only for the exact value "1" under ordinal comparison, so
        // "true", " 1" or an unset variable all leave it off.
        var testMode = string.Equals(
            Environment.GetEnvironmentVariable("BRILEVIO_CUSTOMER_MAIL_TEST_MODE"),
            "1",
            StringComparison.Ordinal);

        // Local synthetic mode is never on in isolated test mode. Otherwise it is on only when the
        // sandbox check accepts the IXVOFEN_TEST_LOCAL value together with the install folder. Every
        // later mode decision relies on this flag.
        bool localSynthetic = !testMode
                              && A09TestSandbox.AllowsLocalSynthetic(
                                  Environment.GetEnvironmentVariable("IXVOFEN_TEST_LOCAL"),
                                  AppContext.BaseDirectory);

        // syntheticOutlook means a synthetic adapter stands in for Outlook. It is on only in local
        // synthetic mode when the run is not a test launch. Because it also sets outlookMode, the
        // Outlook-only endpoints open and use the synthetic adapter.
        bool syntheticOutlook = localSynthetic
                                && !A09TestSandbox.IsTestLaunch(
                                    testMode,
                                    Environment.GetEnvironmentVariable("BRILEVIO_A09_E2E_NO_BROWSER"));

        // In local synthetic mode the MailAdapter setting is ignored, and outlookMode comes only
        // from syntheticOutlook. Otherwise the setting is compared case-insensitively, so
        // "Outlook" and "OUTLOOK" both select Outlook mode.
        bool outlookMode =
            syntheticOutlook || (!localSynthetic && string.Equals(builder.Configuration["MailAdapter"], "outlook", StringComparison.OrdinalIgnoreCase));
        // A0702 の read-only IMAP。通常の Outlook 既定は変えない（MailAdapter=imap の明示 opt-in）。
        bool imapMode = !localSynthetic && string.Equals(builder.Configuration["MailAdapter"], "imap", StringComparison.OrdinalIgnoreCase);

        // IXVOFEN_TEST_LOCAL is set but the sandbox check refused it. Stopping here prevents falling
        // through to the normal configuration, which could connect to the real Outlook.
        if (!testMode && !localSynthetic && !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("IXVOFEN_TEST_LOCAL")))
        {
            Console.Error.WriteLine("試験の置き場の外で開かれたため、本物のOutlookにはつながずに終わります。入れ先を試験の置き場の中にして開き直してください。");
            Environment.ExitCode = 1;
            return;
        }

        // In an ordinary run exactly one connection mode must be known. Isolated test mode passes
        // this check even without a MailAdapter setting and later receives the synthetic adapter.
        if (!testMode && !localSynthetic && !outlookMode && !imapMode)
        {
            Console.Error.WriteLine("メールの接続方式を確認できません。共通ログインから開き直してください。");
            Environment.ExitCode = 1;
            return;
        }

        // Because localSynthetic is always false in test mode, outlookMode here can only come from
        // a MailAdapter=outlook setting. That combination is refused so an isolated test never
        // connects to a real mailbox.
        if (testMode && outlookMode)
        {
            Console.Error.WriteLine("隔離試験では実Outlookに接続しません。");
            Environment.ExitCode = 1;
            return;
        }

        // login stays null in isolated test mode. Later code dereferences login! only on paths
        // that testMode has already excluded.
        var login = (ResolvedLogin?)null;
        // This uses the same inputs as the syntheticOutlook test above, so the two always agree on
        // what counts as a test launch.
        bool testLaunch = A09TestSandbox.IsTestLaunch(testMode,
            Environment.GetEnvironmentVariable("BRILEVIO_A09_E2E_NO_BROWSER"));

        // The environment variable overrides the AuthRoot setting. The result is used both by the
        // sandbox check and as the root for the handoff login.
        var authRoot = Environment.GetEnvironmentVariable("BRILEVIO_A09_AUTH_ROOT") ?? builder.Configuration["AuthRoot"];
        if (testLaunch)
        {
            // Only test launches are checked against the sandbox. A non-null result is the reason
            // text and aborts the start. The fourth argument is true only outside isolated test
            // mode, which is the local synthetic case.
            var sandbox = A09TestSandbox.Check(
                Environment.GetEnvironmentVariable("BRILEVIO_A09_TEST_SANDBOX"),
                builder.Configuration["DataRoot"],
                authRoot,
                !testMode,
                A09TestSandbox.CompanyRootOrNull());
            if (sandbox != null)
            {
                Console.Error.WriteLine($"試験の置き場が正しく指定されていないため、開きませんでした。 ({sandbox})");
                Environment.ExitCode = 1;
                return;
            }
        }

        // Test launches log to the console only and keep data-protection keys in a keys folder
        // under DataRoot. Path.Combine throws on a null path, so a test launch needs DataRoot
        // configured.
        if (testLaunch)
        {
            builder.Logging.ClearProviders();
            builder.Logging.AddConsole();

            builder.Services.AddDataProtection()
                .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(builder.Configuration["DataRoot"]!, "keys")));
        }

        CentralSessionContext? centralLogin = null;
        // Outside isolated test mode, a handoff login resolved from the command-line arguments for
        // this app id is required. The security root falls back to NwsPaths.AuthFolder when
        // neither the variable nor AuthRoot is set.
        if (!testMode)
        {
            var securityRoot = authRoot ?? NwsPaths.AuthFolder;
            login = HandoffLoginResolver.Resolve(args, "brilevio.customer-mail-ai", securityRoot);
            if (login == null)
            {
                Console.Error.WriteLine("このアプリは共通ログインから開きます。デスクトップの「IXVOFEN」から開き直してください。");
                Environment.ExitCode = 1;
                return;
            }
            var session = login.CentralSession;
            // The central session must exist and allow launching this app at the current UTC time.
            // The same CanLaunch call is repeated on every API request through
            // requestAuthorization.
            if (session == null || !session.CanLaunch("brilevio.customer-mail-ai", DateTimeOffset.UtcNow))
            {
                Console.Error.WriteLine("会社・社員の利用権を確認できません。共通ログインから再度開いてください。");
                Environment.ExitCode = 1;
                return;
            }
            // centralLogin is assigned only on this path, so it is non-null exactly when the run
            // is not in isolated test mode.
            centralLogin = session;
            // The listening URL is set only for logged-in runs, from whatever
            // LocalLoopbackUrl.Resolve returns for the listen-URL variable. Isolated test mode
            // keeps the host's default URLs.
            builder.WebHost.UseUrls(LocalLoopbackUrl.Resolve(Environment.GetEnvironmentVariable("BRILEVIO_A09_LISTEN_URL")));
        }

        // An empty string marks a root that has not been chosen yet. Outlook mode outside test
        // launches uses a per-user folder under local application data. Local synthetic runs
        // replace it below, and every other case falls through to the Length == 0 branch.
        var localDataRoot = outlookMode && !testLaunch
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXVOFEN", "A09_AIメール")
            : "";
        // A local synthetic run that is not a test launch stores its data inside the sandbox given
        // by IXVOFEN_TEST_LOCAL.
        if (localSynthetic && !testLaunch)
        {
            localDataRoot = A09TestSandbox.LocalSyntheticDataRoot(
                Environment.GetEnvironmentVariable("IXVOFEN_TEST_LOCAL"));
        }
        // The fallback takes DataRoot from configuration first. If it is absent, test mode uses a
        // data folder beside the executable, and any other run asks for the shared company root.
        // That lookup can throw InvalidOperationException, whose message is printed before exiting
        // with code 1.
        if (localDataRoot.Length == 0)
        {
            try
            {
                // testMode の既定は試験の置き場。
                localDataRoot = builder.Configuration["DataRoot"]
                    ?? (testMode ? Path.Combine(AppContext.BaseDirectory, "data") : A09CompanyStorage.ResolveSharedDataRoot());
            }
            catch (InvalidOperationException ex)
            {
                Console.Error.WriteLine(ex.Message);
                Environment.ExitCode = 1;
                return;
            }
        }
        // In Outlook mode outside isolated tests, data is split per tenant and user under the
        // local root. centralLogin! holds there because the !testMode branch either set it or
        // returned.
        var dataRoot = (outlookMode && !testMode)
            ? A09DataRoot.ForCompanyUser(localDataRoot, centralLogin!.TenantId, centralLogin.UserId)
            : localDataRoot;
        // The end-to-end shortcut is true only when the no-browser variable is exactly "1",
        // DataRoot is configured, and the listen-URL variable already equals the string
        // LocalLoopbackUrl.Resolve returns for it. A value that Resolve rewrites, or an unset one,
        // keeps the shortcut off.
        bool shortcutE2e = string.Equals(Environment.GetEnvironmentVariable("BRILEVIO_A09_E2E_NO_BROWSER"), "1", StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(builder.Configuration["DataRoot"])
            && string.Equals(LocalLoopbackUrl.Resolve(Environment.GetEnvironmentVariable("BRILEVIO_A09_LISTEN_URL")),
                Environment.GetEnvironmentVariable("BRILEVIO_A09_LISTEN_URL"), StringComparison.Ordinal);
        string? intakeRoot;
        try
        {
            // In any test, shortcut or local synthetic run, project intake records stay inside
            // dataRoot. Only a real run resolves the company root, and a failure there exits with
            // code 1.
            intakeRoot = testMode || shortcutE2e || testLaunch || localSynthetic
                ? dataRoot
                : A09CompanyStorage.ResolveCompanyRoot();
        }
        catch (InvalidOperationException ex)
        {
            Console.Error.WriteLine(ex.Message);
            Environment.ExitCode = 1;
            return;
        }
        // The storage notice is produced only for real company storage. It stays null otherwise
        // and is returned unchanged by /api/storage-notice.
        var storageNotice = testMode || shortcutE2e || testLaunch || localSynthetic
            ? null
            : A09CompanyStorage.FreeNoticeFor(intakeRoot);
        // Partner data normally shares the intake root. In local synthetic mode it is taken from
        // the sandbox, the current NWS root and dataRoot, so partner lookups never reach company
        // storage.
        var partnerRoot = localSynthetic
            ? A09TestSandbox.LocalSyntheticPartnerRoot(
                Environment.GetEnvironmentVariable("IXVOFEN_TEST_LOCAL"),
                NwsPaths.CurrentRoot(),
                dataRoot)
            : intakeRoot!;
        // scopedPrivateRoot holds the IMAP password and account files. Without a central login
        // (isolated test) it is dataRoot itself. Test launches and synthetic runs nest
        // admin-private/tenant/user folders under dataRoot, using the "N" GUID format of 32 hex
        // digits without hyphens. Real runs use the company admin-private root.
        var scopedPrivateRoot = centralLogin is null
            ? dataRoot
            : (testLaunch || localSynthetic)
                ? Path.Combine(dataRoot, "admin-private", centralLogin.TenantId.ToString("N"), centralLogin.UserId.ToString("N"))
                : A09CompanyStorage.AdminPrivateRoot(centralLogin.TenantId, centralLogin.UserId);
        // Each store is one singleton bound to a fixed JSON file under dataRoot, so all requests
        // share the same instance and file. Only the two IMAP stores below use the private root
        // instead.
        builder.Services.AddSingleton(new CaseStore(Path.Combine(dataRoot, "cases.json")));
        builder.Services.AddSingleton(new CustomerPromptStore(Path.Combine(dataRoot, "customer-prompts.json")));
        builder.Services.AddSingleton(new PeerTestRegistrationStore(Path.Combine(dataRoot, "test-peer-registrations.json")));
        builder.Services.AddSingleton(new NewMailStore(Path.Combine(dataRoot, "new-mail-drafts.json")));
        builder.Services.AddSingleton(new ProjectStore(Path.Combine(dataRoot, "projects.json"), null));
        builder.Services.AddSingleton(new AutoReplySettingsStore(Path.Combine(dataRoot, "auto-reply-settings.json")));
        builder.Services.AddSingleton(new CommunicationStore(Path.Combine(dataRoot, "communication-history.json")));
        builder.Services.AddSingleton(new AiChatStore(Path.Combine(dataRoot, "ai-chat.json")));
        builder.Services.AddSingleton(new ImapCredentialBoundary(Path.Combine(scopedPrivateRoot, "imap-app-password.protected")));
        builder.Services.AddSingleton(new ImapAccountStore(Path.Combine(scopedPrivateRoot, "imap-account.json")));
        // メール箱の接続の切り方を管理するのは会社の管理者だけ。
        bool mailBoxAdmin = testMode || login?.User.Role == UserRole.Admin;
        builder.Services.AddSingleton<ScreenContextProvider>();
        var loginCentral = login?.CentralSession;
        // These values are copied from the handoff session. They stay null when there is no
        // session, which is the case in isolated test mode.
        CentralLoginValues? central = loginCentral is null ? null : new CentralLoginValues(
            loginCentral.SessionHandle,
            loginCentral.TenantId,
            loginCentral.UserId,
            loginCentral.DeviceId,
            loginCentral.SessionGeneration,
            loginCentral.DeviceGeneration);
        // In isolated test mode, fake central values are built only when all three GUID variables
        // parse. The session handle defaults to an empty string and both generations are 1. If any
        // GUID fails to parse, central stays null.
        if (testMode && Guid.TryParse(Environment.GetEnvironmentVariable("BRILEVIO_TEST_TENANT_ID"), out var testTenantId)
            && Guid.TryParse(Environment.GetEnvironmentVariable("BRILEVIO_TEST_USER_ID"), out var testUserId)
            && Guid.TryParse(Environment.GetEnvironmentVariable("BRILEVIO_TEST_DEVICE_ID"), out var testDeviceId))
        {
            central = new CentralLoginValues(
                Environment.GetEnvironmentVariable("BRILEVIO_TEST_SESSION_HANDLE") ?? "",
                testTenantId,
                testUserId,
                testDeviceId,
                1,
                1);
        }
        builder.Services.AddSingleton(new CentralLoginAccessor(testMode, central));
        // The closure is evaluated on every call, not once. Test mode always passes. Otherwise the
        // handoff login must still be authorized and the central session must still allow launch
        // at the current time, so an expired session blocks later /api requests and sends.
        var requestAuthorization = new A09RequestAuthorization(() =>
        {
            if (testMode)
            {
                return true;
            }
            if (login?.IsStillAuthorized("brilevio.customer-mail-ai") != true)
            {
                return false;
            }
            return login.CentralSession?.CanLaunch("brilevio.customer-mail-ai", DateTimeOffset.UtcNow) == true;
        });
        builder.Services.AddSingleton(requestAuthorization);
        // The lifetime watcher runs only in real interactive runs. It receives the same
        // authorization check and the host's application lifetime.
        if (!testMode && !testLaunch)
        {
            builder.Services.AddHostedService(sp => new LifetimeWatch(requestAuthorization.IsAuthorized,
                sp.GetRequiredService<Microsoft.Extensions.Hosting.IHostApplicationLifetime>(),
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<LifetimeWatch>>()));
        }
        // The factory runs on first resolution and keeps this precedence: synthetic Outlook, then
        // Outlook with the login's user name (null in test mode), then read-only IMAP, then
        // synthetic. For example, an isolated test run with no MailAdapter setting gets
        // SyntheticMailAdapter.
        builder.Services.AddSingleton<IMailAdapter>(a => syntheticOutlook
            ? new SyntheticMailAdapter()
            : outlookMode
                ? new OutlookComMailAdapter(null, testMode ? null : login!.User.UserName)
                : imapMode
                    ? new ImapReadOnlyAdapter()
                    : new SyntheticMailAdapter());
        // The server URL comes from configuration first, then the environment variable, then a
        // loopback address on port 8910. new Uri throws at client creation if the chosen string is
        // not absolute.
        builder.Services.AddHttpClient("brilevio-server", client =>
            client.BaseAddress = new Uri(builder.Configuration["BrilevioServerUrl"]
                ?? Environment.GetEnvironmentVariable("BRILEVIO_SERVER_URL")
                ?? "http://127.0.0.1:8910"));
        builder.Services.AddSingleton(sp => new ActiveEmployeeDirectory(
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("brilevio-server"),
            sp.GetRequiredService<CentralLoginAccessor>()));
        builder.Services.AddSingleton(sp => new A08ImprovementClient(
            sp.GetRequiredService<IHttpClientFactory>(),
            sp.GetRequiredService<CentralLoginAccessor>(),
            dataRoot));
        // The morning mailer runs only in isolated test mode. The journal is always registered,
        // and its second argument is true unless this is a test launch.
        if (testMode)
            builder.Services.AddHostedService<MorningTestMailer>();
        builder.Services.AddSingleton(new MorningTestJournal(Path.Combine(dataRoot, "data", "morning-test-mail.json"), !testLaunch));
        builder.Services.AddSingleton<IxvoFenAsk>();
        builder.Services.AddSingleton<SevenDraftService>();
        builder.Services.AddSingleton<SevenChatService>();
        builder.Services.AddSingleton(new SevenRequestFactory(requestAuthorization.IsAuthorized));
        // Test mode uses a fixed company prompt from SyntheticSevenCompanyPrompt, or a built-in
        // default. Other runs resolve CentralCompanyPromptProvider from the container.
        if (testMode)
        {
            builder.Services.AddSingleton<ICompanyPromptProvider>(new SyntheticCompanyPromptProvider(
                builder.Configuration["SyntheticSevenCompanyPrompt"] ?? "TEST会社方針: 外部送信せず返信案だけを作る。"));
        }
        else
        {
            builder.Services.AddSingleton<ICompanyPromptProvider, CentralCompanyPromptProvider>();
        }
        builder.Services.AddSingleton<ReplyDeliveryService>();
        builder.Services.AddSingleton(new SendConfirmationService(
            requestAuthorization.IsAuthorized,
            Path.Combine(dataRoot, "send-operations.json")));
        // improvementUserId keys per-user data: peer registrations, AI chat history and the intake
        // submitter. In test mode it is a fixed marker; otherwise it is the login user's Id as a
        // string.
        string improvementUserId = testMode
            ? "TEST-ONLY-AI-MAIL-USER"
            : login!.User.Id.ToString();
        // The manual send service identifies the employee by the central session user id when one
        // exists, and falls back to improvementUserId otherwise.
        builder.Services.AddSingleton(sp => new ManualSendService(
            sp.GetRequiredService<CaseStore>(),
            sp.GetRequiredService<IMailAdapter>(),
            requestAuthorization.IsAuthorized,
            Path.Combine(dataRoot, "manual-send-operations.json"),
            sp.GetRequiredService<CustomerPromptStore>(),
            loginCentral?.UserId.ToString() ?? improvementUserId));
        builder.Services.AddSingleton(sp => new ManualNewSendService(
            sp.GetRequiredService<NewMailStore>(),
            sp.GetRequiredService<IMailAdapter>(),
            requestAuthorization.IsAuthorized,
            Path.Combine(dataRoot, "new-mail-send-operations.json")));
        builder.Services.AddSingleton<CommunicationService>();
        // Test runs get a gate built with false and a provider that returns null. Real runs build
        // the gate from process environment variables and the local application data folder.
        builder.Services.AddSingleton(testMode || testLaunch
            ? new MailAllowanceGate(false, () => null, null)
            : MailAllowanceGate.ForProcess(
                name => Environment.GetEnvironmentVariable(name),
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)));
        builder.Services.AddSingleton(sp => new TestQuickReply(
            sp.GetRequiredService<CaseStore>(),
            sp.GetRequiredService<ManualSendService>(),
            sp.GetRequiredService<MailAllowanceGate>()));
        // Background mail sync runs only when not in Outlook mode. In Outlook mode the manual sync
        // endpoint returns 410 for the same reason.
        if (!outlookMode)
        {
            builder.Services.AddHostedService<CommunicationSyncWorker>();
        }

        // Build fixes the service registrations. Everything after this point only adds middleware,
        // endpoints and the startup callback.
        var app = builder.Build();

        // Default and static files are served before the /api gate. This lets the page load even
        // when authorization fails; only API calls are refused.
        app.UseDefaultFiles();
        app.UseStaticFiles();
        // StartsWithSegments matches by whole segments, so /api and /api/cases are gated but /apix
        // is not. /health is also outside the gate. When authorization fails the request stops
        // with 403 and a JSON body, and later middleware never runs.
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/api")
                && !requestAuthorization.IsAuthorized())
            {
                context.Response.StatusCode = 403;
                await context.Response.WriteAsJsonAsync(new
                {
                    ok = false,
                    message = "ログインの状態またはAIメールを使う権利を確かめられません。デスクトップの「IXVOFEN」から開き直してください。"
                });
                return;
            }
            await next();
        });
        // The gate is resolved once and reused by every request. Only requests that IsStartRoute
        // recognises by method and path are checked; any decision other than Allowed stops them
        // with 503 and the text for that decision.
        var mailAllowance = app.Services.GetRequiredService<MailAllowanceGate>();
        app.Use(async (context, next) =>
        {
            if (MailAllowanceGate.IsStartRoute(context.Request.Method, context.Request.Path.Value ?? ""))
            {
                var allowance = mailAllowance.Decide();
                if (allowance != MailAllowanceGate.Decision.Allowed)
                {
                    context.Response.StatusCode = 503;
                    await context.Response.WriteAsJsonAsync(new { ok = false, message = MailAllowanceGate.TextFor(allowance) });
                    return;
                }
            }
            await next();
        });
        // Storage failures (IOException or UnauthorizedAccessException) thrown by endpoints are
        // turned into a 503 JSON reply. This works only while the response has not started; after
        // headers are sent they cannot change, so the exception is rethrown. Exceptions from the
        // two earlier middlewares are not caught here.
        app.Use(async (context, next) =>
        {
            try
            {
                await next();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (context.Response.HasStarted)
                {
                    throw;
                }
                // Clear drops any headers and buffered body the endpoint set before failing, so
                // the client gets only the storage message.
                context.Response.Clear();
                context.Response.StatusCode = 503;
                await context.Response.WriteAsJsonAsync(new
                {
                    ok = false,
                    message = "保存先に届きません。今の操作は反映されていません。保存先を確かめてから、もう一度お試しください。"
                });
            }
        });
        app.MapGet("/api/storage-notice", () => Results.Ok(new { notice = storageNotice }));
        // EnsureAvailable is the adapter's own probe. An InvalidOperationException becomes a 503
        // whose reason is the exception message, and success reports the adapter kind and the
        // number of screen contexts.
        app.MapGet("/health", (IMailAdapter adapter, ScreenContextProvider contexts) =>
        {
            try
            {
                adapter.EnsureAvailable();
                return Results.Ok(new
                {
                    state = "ok",
                    component = "PRINEREL",
                    contract = "A09.1007.A0001",
                    provider = adapter.Kind,
                    localDevelopment = testMode,
                    loginAvailable = login is not null || testMode,
                    aiAssistant = "AIアシスタント",
                    screenContexts = contexts.ScreenIds.Count
                });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { state = "unavailable", reason = ex.Message }, statusCode: 503);
            }
        });
        app.MapGet("/api/cases", (CaseStore store) => store.All());
        // Projects are not managed here: the list is always empty and every project POST below
        // returns 410.
        app.MapGet("/api/projects", () => Results.Ok(System.Array.Empty<object>()));

        // The folder is computed once, but the directory is read again on each request, so changes
        // to partner data show without a restart.
        var partnerFolder = A09PartnerDirectory.FolderFor(partnerRoot);
        // Seeing partner contact details uses the same rule as mail-box administration: test mode,
        // or a login whose role is Admin.
        bool canSeePartnerContacts = testMode || login?.User.Role == UserRole.Admin;
        // Read hides contacts when the caller lacks permission and reports that through
        // ContactsHidden. A positive WithoutIdCount adds a notice that those partners cannot be
        // chosen yet.
        app.MapGet("/api/partners", () =>
        {
            var res = A09PartnerDirectory.Read(partnerFolder, canSeePartnerContacts);
            if (!res.Available)
            {
                return Results.Json(new { message = res.Message }, statusCode: 503);
            }
            return Results.Ok(new
            {
                Partners = res.Partners,
                WithoutIdCount = res.WithoutIdCount,
                OpenNotice = res.WithoutIdCount > 0
                    ? $"まだ番号の無い取引先が {res.WithoutIdCount} 件あります。取引先管理かプロジェクト管理で一度開くと、ここで選べるようになります。"
                    : null,
                ContactsHidden = res.ContactsHidden,
                ContactsHiddenNotice = res.ContactsHidden
                    ? "担当者の連絡先を見る権限がないため、連絡先は出していません。"
                    : null,
            });
        });
        // The directory is read without contacts only to confirm the partner id exists. An unknown
        // id gives 404, and an unreadable prompt file gives 503 before Get is called.
        app.MapGet("/api/partners/{partnerId}/prompt", (string partnerId, CustomerPromptStore prompts) =>
        {
            var result = A09PartnerDirectory.Read(partnerFolder, false);
            if (!result.Available) return Results.Json(new { message = result.Message }, statusCode: 503);
            if (!A09PartnerDirectory.Contains(result, partnerId))
                return Results.NotFound(new { message = "取引先を確認できません。" });
            string employeeId = loginCentral?.UserId.ToString() ?? improvementUserId;
            if (prompts.Unreadable)
            {
                return Results.Json(new
                {
                    message = "取引先ごとの指示のファイルを読めません（ファイルは書き換えていません）。続く時は、会社の管理者にご連絡ください。",
                    unreadable = true
                }, statusCode: 503);
            }
            return Results.Ok(prompts.Get(employeeId, partnerId));
        });
        // A null Text is saved as an empty string. Validation failures from Save arrive as
        // InvalidDataException and become 400.
        app.MapPut("/api/partners/{partnerId}/prompt", (string partnerId, CustomerPromptRequest request, CustomerPromptStore prompts) =>
        {
            var result = A09PartnerDirectory.Read(partnerFolder, false);
            if (!result.Available) return Results.Json(new { message = result.Message }, statusCode: 503);
            if (!A09PartnerDirectory.Contains(result, partnerId))
                return Results.NotFound(new { message = "取引先を確認できません。" });
            try
            {
                string employeeId = loginCentral?.UserId.ToString() ?? improvementUserId;
                return Results.Ok(prompts.Save(employeeId, partnerId, request.Text ?? ""));
            }
            catch (InvalidDataException ex) { return Results.BadRequest(new { message = ex.Message }); }
        });
        // Registrations are stored under improvementUserId and listed together with the owner's
        // mail address. Active stays true until End is called for this user.
        app.MapGet("/api/test-peers", (PeerTestRegistrationStore peers) =>
        {
            string owner = testMode ? "test-user@example.invalid" : login!.User.UserName;
            return Results.Ok(new
            {
                Active = !peers.IsEnded(improvementUserId),
                Owner = owner,
                Peers = peers.ForEmployee(improvementUserId, owner)
            });
        });
        app.MapPost("/api/test-peers/end", (PeerTestRegistrationStore peers) =>
        {
            string owner = testMode ? "test-user@example.invalid" : login!.User.UserName;
            peers.End(improvementUserId);
            return Results.Ok(new { Active = false, Owner = owner, Peers = peers.ForEmployee(improvementUserId, owner) });
        });
        // Remove returns false when the address was not registered, which gives 404. An
        // IOException during the write gives 503 and tells the user to retry.
        app.MapPost("/api/test-peers/remove", (PeerRegistrationRequest request, PeerTestRegistrationStore peers) =>
        {
            string owner = testMode ? "test-user@example.invalid" : login!.User.UserName;
            try
            {
                if (!peers.Remove(improvementUserId, owner, request.PeerEmail))
                    return Results.NotFound(new { message = "このテストの相手は登録されていません。" });
                return Results.Ok(new
                {
                    Active = !peers.IsEnded(improvementUserId),
                    Owner = owner,
                    Peers = peers.ForEmployee(improvementUserId, owner),
                    Message = "テストの相手から外しました。もう一度登録すると戻ります。"
                });
            }
            catch (InvalidDataException ex) { return Results.BadRequest(new { message = ex.Message }); }
            catch (IOException)
            {
                return Results.Json(
                    new { message = "社員テストの登録を今は更新できません。少し待ってからもう一度押してください。" },
                    statusCode: 503);
            }
        });
        // In test mode only addresses ending in @example.invalid (case-insensitive) are accepted.
        // Otherwise the address must be in the current snapshot of active employees. A directory
        // outage raises EmployeeDirectoryUnavailableException and gives 503, and nothing is
        // registered.
        app.MapPost("/api/test-peers", (PeerRegistrationRequest request, PeerTestRegistrationStore store, ActiveEmployeeDirectory employees) =>
        {
            string owner = testMode ? "test-user@example.invalid" : login!.User.UserName;
            try
            {
                // 本運用では会社のNWS-SERVERに在籍する有効な同じテナント社員だけ。fixture例外は隔離試験の合成アドレス（*@example.invalid）に限る。
                bool inCompany = testMode
                    ? (request.PeerEmail ?? "").EndsWith("@example.invalid", StringComparison.OrdinalIgnoreCase)
                    : employees.Snapshot().Contains(request.PeerEmail ?? "");
                if (!inCompany) return Results.BadRequest(new
                {
                    message = "同じ会社の有効な社員メールアドレスを確認できません。登録しません。"
                });
                store.Register(improvementUserId, owner, request.PeerEmail);
            }
            catch (InvalidDataException ex) { return Results.BadRequest(new { message = ex.Message }); }
            catch (EmployeeDirectoryUnavailableException ex)
            {
                return Results.Json(new { message = ex.Message }, statusCode: 503);
            }
            return Results.Ok(new { Active = true, Owner = owner, Peers = store.ForEmployee(improvementUserId, owner) });
        });
        // Linking a case to a partner requires contact permission. The partner, branch and contact
        // are found in turn; a miss at any level, or a blank contact email, gives 400. The case's
        // sender must match the contact's address. SelectPartner checks ExpectedVersion, and a
        // mismatch gives 409.
        app.MapPost("/api/cases/{caseId}/partner", (
            string caseId, PartnerSelectionRequest request, CaseStore cases) =>
        {
            if (!canSeePartnerContacts)
            {
                return Results.Json(new { message = "担当者の連絡先を見る権限がないため、連絡先は出していません。" }, statusCode: 403);
            }
            var partners = A09PartnerDirectory.Read(partnerFolder, true);
            if (!partners.Available)
            {
                return Results.Json(new { message = partners.Message }, statusCode: 503);
            }
            var partner = partners.Partners.FirstOrDefault(p => p.PartnerId == request.PartnerId);
            var branch = partner?.Branches.FirstOrDefault(b => b.BranchId == request.BranchId);
            var contact = branch?.Contacts.FirstOrDefault(c => c.ContactId == request.ContactId);
            if (contact is null || string.IsNullOrWhiteSpace(contact.Email))
            {
                return Results.BadRequest(new { message = "取引先の現行連絡先を確認できません。" });
            }
            var item = cases.All().FirstOrDefault(x => x.CaseId == caseId);
            if (item is null)
            {
                return Results.NotFound(new { message = "案件が見つかりません。" });
            }
            if (!PartnerMailMatch.SameAddress(item.From, contact.Email))
            {
                return Results.BadRequest(new { message = "このメールの差出人と選んだ取引先の連絡先が一致しません。" });
            }
            try
            {
                return Results.Ok(cases.SelectPartner(
                    caseId, request.PartnerId, request.BranchId, request.ContactId, request.ExpectedVersion));
            }
            catch (DraftConflictException ex) { return Results.Conflict(new { message = ex.Message }); }
            catch (InvalidOperationException ex) { return Results.BadRequest(new { message = ex.Message }); }
        });
        // Lists the intake records created for this case under source "A09". An unreachable intake
        // store gives 503 instead of an empty list.
        app.MapGet("/api/cases/{caseId}/project-intake", (string caseId) =>
        {
            try
            {
                var records = NwsProjectIntake.ListBySourceCase(intakeRoot!, "A09", caseId)
                    .Select(Program.ProjectIntakeResponse)
                    .ToArray();
                return Results.Ok(records);
            }
            catch (ProjectIntakeUnavailableException ex)
            {
                return Results.Json(new { message = ex.Message }, statusCode: 503);
            }
        });
        // Auto-reply settings are fixed as shown, and any attempt to change them returns 410.
        app.MapGet("/api/settings/auto-reply", () => Results.Ok(new AutoReplySettings(false, 30, false, null)));
        app.MapPut("/api/settings/auto-reply", () => Results.StatusCode(StatusCodes.Status410Gone));
        // The IMAP endpoints all return 410 in Outlook mode. Reading the settings needs no admin
        // right, but every write, test or import below also requires mailBoxAdmin and otherwise
        // returns 403.
        app.MapGet("/api/settings/imap-app-password", (ImapCredentialBoundary credentials) =>
            outlookMode ? Results.StatusCode(StatusCodes.Status410Gone) : Results.Ok(credentials.Status()));
        app.MapPut("/api/settings/imap-app-password", (ImapAppPasswordRequest request, ImapCredentialBoundary credentials) =>
        {
            if (outlookMode) return Results.StatusCode(StatusCodes.Status410Gone);
            if (!mailBoxAdmin) return MailBoxAdminOnlyJson();
            try
            {
                credentials.SaveBossEnteredAppPassword(request.AppPassword);
                return Results.Ok(credentials.Status());
            }
            catch (InvalidDataException ex) { return Results.BadRequest(new { message = ex.Message }); }
        });
        app.MapGet("/api/settings/imap-account", (ImapAccountStore store) =>
            outlookMode ? Results.StatusCode(StatusCodes.Status410Gone) : Results.Ok(store.Get()));
        app.MapPut("/api/settings/imap-account", (ImapAccount value, ImapAccountStore store) =>
        {
            if (outlookMode) return Results.StatusCode(StatusCodes.Status410Gone);
            if (!mailBoxAdmin) return MailBoxAdminOnlyJson();
            try { return Results.Ok(store.Save(value)); }
            catch (InvalidDataException ex) { return Results.BadRequest(new { message = ex.Message }); }
        });
        // A missing password is reported as a normal 200 result that says it failed, not as an
        // error status. The finally block clears the local reference once the test ends.
        app.MapPost("/api/settings/imap-test", async (
            ImapAccountStore store, ImapCredentialBoundary credentials, CancellationToken cancel) =>
        {
            if (outlookMode) return Results.StatusCode(StatusCodes.Status410Gone);
            if (!mailBoxAdmin) return MailBoxAdminOnlyJson();
            var password = credentials.ReadForConnection();
            if (password is null) return Results.Ok(new ImapTestResult(false, null, "パスワードがまだ入っていません。先に保存してください。"));
            try
            {
                var result = await ImapConnectionTester.TestAsync(store.Get(), password, cancel);
                return Results.Ok(result);
            }
            finally { password = null; }
        });
        // Up to 20 recent inbox mails are fetched. A failed fetch is reported inside a 200 result.
        app.MapPost("/api/imap/import", async (
            ImapAccountStore store, ImapCredentialBoundary credentials, CaseStore cases, CancellationToken cancel) =>
        {
            if (outlookMode) return Results.StatusCode(StatusCodes.Status410Gone);
            if (!mailBoxAdmin) return MailBoxAdminOnlyJson();
            var password = credentials.ReadForConnection();
            if (password is null) return Results.Ok(new ImapImportResult(
                false, 0, 0, 0, "メール箱のパスワードがまだ入っていません。設定の画面で入れてください。"));
            try
            {
                var fetched = await ImapInboxReader.FetchRecentAsync(store.Get(), password, 20, cancel);
                if (!fetched.Ok) return Results.Ok(new ImapImportResult(false, 0, 0, 0, fetched.Message));
                // broken starts at the fetcher's omitted count. Each mail that fails to parse or
                // import adds one, except cancellation, which is rethrown so the request stops.
                int created = 0, existing = 0, broken = fetched.OmittedCount;
                foreach (var eml in fetched.Mails)
                {
                    try
                    {
                        var result = cases.Import(MimeMail.Parse(eml));
                        if (result.Created) created++; else existing++;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception) { broken++; }
                }
                // For example, with 3 fetched mails and 1 omitted, where 2 are new and 1 was
                // already imported, created=2, existing=1 and broken=1. The message then reports
                // both parts. Only when nothing was fetched or omitted is the empty-inbox text
                // used.
                string msg = fetched.Mails.Count + fetched.OmittedCount == 0
                    ? "受信箱にメールはありませんでした。"
                    : $"{created} 通を取り込みました。" +
                      (existing + broken > 0 ? $"取り込み済み {existing} 通、読めなかったメール {broken} 通は飛ばしました。" : "");
                return Results.Ok(new ImapImportResult(true, created, existing, broken, msg));
            }
            finally { password = null; }
        });

        app.MapGet("/api/communications", (CommunicationService service) => service.Summaries());
        // When the server cannot be reached, or the client raises InvalidOperationException, the
        // entries still waiting to be sent are returned with 200 instead of an error.
        app.MapGet("/api/improvements", async (A08ImprovementClient client, CancellationToken cancel) =>
        {
            try
            {
                var entries = await client.OwnAsync(cancel);
                return Results.Ok(entries);
            }
            catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
            {
                return Results.Ok(client.Pending());
            }
        });
        app.MapGet("/api/ai-chat", (AiChatStore store) => Results.Ok(store.ForUser(improvementUserId)));
        // Begin stores the question first. An entry that already has the answered status is
        // returned as it is, without calling the AI again.
        app.MapPost("/api/ai-chat", async (
            AskAiChatRequest request, AiChatStore store, SevenChatService seven, CancellationToken cancel) =>
        {
            AiChatEntry entry;
            try { entry = store.Begin(request, improvementUserId); }
            catch (InvalidDataException ex) { return Results.BadRequest(new { message = ex.Message }); }
            if (entry.Status == "回答済み") return Results.Ok(entry);
            ServerDraftReply reply;
            // Missing or unreadable screen information is turned into a failed reply, so Finish
            // still records the entry and the stored question stays.
            try { reply = await seven.AnswerAsync(entry.Question, cancel); }
            catch (Exception ex) when (ex is FileNotFoundException or InvalidDataException or KeyNotFoundException)
            {
                reply = new ServerDraftReply(false, "", "AI用の画面情報を確認できません。質問は保存されています。");
            }
            var finished = store.Finish(entry.ChatId, improvementUserId, reply);
            // The finished entry is returned either way: 200 when it reached the answered status,
            // 503 otherwise.
            return finished.Status == "回答済み" ? Results.Ok(finished) : Results.Json(finished, statusCode: 503);
        });
        // Validation errors give 400. Network failures, timeouts and InvalidOperationException
        // give 503, and the message says the input and the pending queue were kept.
        app.MapPost("/api/improvements", async (
            SubmitImprovementRequest request, A08ImprovementClient client, CancellationToken cancel) =>
        {
            try
            {
                var entry = await client.SubmitAsync(request, cancel);
                return Results.Ok(entry);
            }
            catch (InvalidDataException ex) { return Results.BadRequest(new { message = ex.Message }); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
            {
                return Results.Json(new { message = "NWSサーバーへ送信できません。入力と送信待ちを保持しました。" }, statusCode: 503);
            }
        });
        // Manual sync is refused with 410 in Outlook mode, matching the sync worker that is
        // registered only outside it.
        app.MapPost("/api/communications/sync", (CommunicationService service) =>
        {
            if (outlookMode)
            {
                return Results.StatusCode(StatusCodes.Status410Gone);
            }
            try
            {
                return Results.Ok(service.Sync());
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { ok = false, message = ex.Message }, statusCode: 503);
            }
        });
        // An unknown screen id surfaces as KeyNotFoundException and gives 404 with the exception
        // message.
        app.MapGet("/api/ai/context/{screenId}", (string screenId, ScreenContextProvider contexts) =>
        {
            try { return Results.Ok(new { screenId, context = contexts.Read(screenId) }); }
            catch (KeyNotFoundException ex) { return Results.NotFound(new { message = ex.Message }); }
        });
        app.MapPost("/api/projects", () => Results.StatusCode(StatusCodes.Status410Gone));
        app.MapPost("/api/projects/{projectId}/member-preview", () => Results.StatusCode(StatusCodes.Status410Gone));
        app.MapPost("/api/projects/{projectId}/members", () => Results.StatusCode(StatusCodes.Status410Gone));
        app.MapPost("/api/projects/{projectId}/complete", () => Results.StatusCode(StatusCodes.Status410Gone));
        app.MapPost("/api/projects/{projectId}/reopen-schedule", () => Results.StatusCode(StatusCodes.Status410Gone));
        app.MapPost("/api/projects/{projectId}/reopen-confirm", () => Results.StatusCode(StatusCodes.Status410Gone));
        // Builds one intake request from a case. The optional partner id is trimmed, or set to
        // null when blank, and must exist in the directory. The case's UpdatedAtUtc is sent as the
        // source version, so the same version cannot be requested twice.
        app.MapPost("/api/cases/{caseId}/project-intake", (string caseId, ProjectIntakeOptions? options, CaseStore store) =>
        {
            try
            {
                var source = store.All().SingleOrDefault(x => x.CaseId == caseId);
                if (source is null) return Results.NotFound(new
                {
                    message = "対象の案件が見つかりません。画面を開き直してください。"
                });
                string? partnerId = string.IsNullOrWhiteSpace(options?.PartnerId) ? null : options.PartnerId.Trim();
                if (partnerId != null)
                {
                    var partners = A09PartnerDirectory.Read(partnerFolder, false);
                    if (!partners.Available)
                        return Results.Json(new { message = partners.Message }, statusCode: 503);
                    if (!A09PartnerDirectory.Contains(partners, partnerId))
                        return Results.BadRequest(new
                        {
                            message = "選んだ取引先が見つかりません。取引先の一覧を開き直して、選び直してください。"
                        });
                }
                var submitter = improvementUserId;
                // The subject is cut to 200 characters by LimitText. The submitter is
                // improvementUserId, so test mode submits under the test marker.
                var request = new ProjectIntakeCreateRequest(
                    "A09",
                    source.CaseId,
                    source.UpdatedAtUtc,
                    LimitText(source.Subject, 200),
                    "AIメールで対応中のメール案件です。詳細はAIメールの元の案件を確認してください。",
                    partnerId,
                    submitter);
                var result = NwsProjectIntake.Create(intakeRoot!, request);
                // Created gives 201 with this route as its location. AlreadyExists gives 409 with
                // a message about the same version. Any other outcome gives a generic 409.
                return result.Outcome switch
                {
                    ProjectIntakeOutcome.Created => Results.Created(
                        $"/api/cases/{caseId}/project-intake",
                        ProjectIntakeResponse(result.Record)),
                    ProjectIntakeOutcome.AlreadyExists => Results.Conflict(new
                    {
                        message = "この案件の同じ版は、すでにプロジェクト管理への登録依頼を出しています。"
                    }),
                    _ => Results.Json(new
                    {
                        message = "登録依頼を作成できません。画面を開き直して確認してください。"
                    }, statusCode: 409)
                };
            }
            catch (ProjectIntakeUnavailableException ex)
            {
                return Results.Json(new
                {
                    message = ex.Message + " 保存先を確認してから、もう一度お試しください。"
                }, statusCode: 503);
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { message = ex.Message });
            }
        });
        // Importing by message id works only with the synthetic adapter. IMAP mode points users to
        // the admin mailbox import, and Outlook mode points them to the partner-based import; both
        // answer 410.
        app.MapPost("/api/import/{messageId}", (string messageId, CaseStore store, IMailAdapter adapter) =>
        {
            // synthetic モードはメールID指定。Outlook/IMAP モードは受信箱の読み取り専用取り込みだけで、送信しない。
            if (imapMode)
            {
                return Program.CompanyImportOnlyJson();
            }
            if (outlookMode)
            {
                return Program.PartnerOutlookRequiredJson();
            }

            try
            {
                var imported = store.Import(adapter.Receive(outlookMode ? "latest" : messageId));
                return Results.Ok(imported);
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { ok = false, message = ex.Message }, statusCode: 503);
            }
        });
        // Allowed in Outlook mode, or in test and local synthetic runs when the adapter kind is
        // "synthetic"; otherwise 409. The address comes from the partner directory, never from the
        // request, and the caller needs contact permission.
        app.MapPost("/api/outlook/import-partner", (
            PartnerInboxImportRequest request, CaseStore cases, IMailAdapter adapter) =>
        {
            if (!outlookMode && !((testMode || localSynthetic) && adapter.Kind == "synthetic"))
                return Results.Json(new { message = "Classic Outlookの接続ではありません。" }, statusCode: 409);
            if (!canSeePartnerContacts)
            {
                return Results.Json(new { message = "担当者の連絡先を見る権限がないため、連絡先は出していません。" }, statusCode: 403);
            }
            var partners = A09PartnerDirectory.Read(partnerFolder, true);
            if (!partners.Available)
            {
                return Results.Json(new { message = partners.Message }, statusCode: 503);
            }
            var partner = partners.Partners.FirstOrDefault(p => p.PartnerId == request.PartnerId);
            var branch = partner?.Branches.FirstOrDefault(b => b.BranchId == request.BranchId);
            var contact = branch?.Contacts.FirstOrDefault(c => c.ContactId == request.ContactId);
            if (contact is null || string.IsNullOrWhiteSpace(contact.Email))
            {
                return Results.BadRequest(new { message = "取引先の現行連絡先を確認できません。" });
            }
            var address = contact.Email;
            try
            {
                // Paging follows the adapter: NextOffset is Offset plus the mails scanned, and
                // HasMore is true when the page came back full. For example, offset 40 and page
                // size 20 with 20 mails gives 60 and true; with 7 mails it gives 47 and false.
                var page = adapter.ReceiveFrom(address, request.Offset, request.PageSize);
                int created = 0, existing = 0;
                foreach (var mail in page)
                {
                    // 差出人が選んだ連絡先と完全に一致するメールだけを取り込む。
                    if (PartnerMailMatch.SameAddress(mail.From, address))
                    {
                        var result = cases.Import(mail, false, request.PartnerId, request.BranchId, request.ContactId);
                        if (result.Created) created++; else existing++;
                    }
                }
                return Results.Ok(new { Imported = created, AlreadyExists = existing, Scanned = page.Count, PartnerId = request.PartnerId,
                    NextOffset = request.Offset + page.Count, HasMore = page.Count == request.PageSize });
            }
            catch (InvalidDataException ex) { return Results.BadRequest(new { message = ex.Message }); }
            catch (InvalidOperationException ex) { return Results.Json(new { message = ex.Message }, statusCode: 503); }
        });
        // The typed address must match exactly one contact across all partners and branches. None,
        // or the same address under two contacts, gives 409, so mail is never filed under a
        // guessed partner. Contact permission is not required here.
        app.MapPost("/api/outlook/import-known-address", (
            KnownAddressImportRequest request, CaseStore cases, IMailAdapter adapter) =>
        {
            if (!outlookMode && !((testMode || localSynthetic) && adapter.Kind == "synthetic"))
                return Results.Json(new { message = "Classic Outlookの接続ではありません。" }, statusCode: 409);
            if (string.IsNullOrWhiteSpace(request.Email))
                return Results.BadRequest(new { message = "取引先のメールアドレスを入力してください。" });
            var partners = A09PartnerDirectory.Read(partnerFolder, true);
            if (!partners.Available) return Results.Json(new { message = partners.Message }, statusCode: 503);
            var matches = partners.Partners
                .SelectMany(p => p.Branches.SelectMany(
                    b => b.Contacts.Where(c => PartnerMailMatch.SameAddress(c.Email, request.Email))
                        .Select(c => (p.PartnerId, b.BranchId, c.ContactId, c.Email))))
                .ToArray();
            if (matches.Length != 1)
                return Results.Json(new { message = "取引先の現行連絡先を一意に確認できません。管理者に確認してください。" }, statusCode: 409);
            var direct = matches[0];
            try
            {
                var page = adapter.ReceiveFrom(direct.Email, request.Offset, request.PageSize);
                int created = 0, existing = 0;
                foreach (var mail in page)
                {
                    if (PartnerMailMatch.SameAddress(mail.From, direct.Email))
                    {
                        var result = cases.Import(mail, false, direct.PartnerId, direct.BranchId, direct.ContactId);
                        if (result.Created) created++; else existing++;
                    }
                }
                return Results.Ok(new { Imported = created, AlreadyExists = existing, Scanned = page.Count, PartnerId = direct.PartnerId,
                    NextOffset = request.Offset + page.Count, HasMore = page.Count == request.PageSize });
            }
            catch (InvalidDataException ex) { return Results.BadRequest(new { message = ex.Message }); }
            catch (InvalidOperationException ex) { return Results.Json(new { message = ex.Message }, statusCode: 503); }
        });
        // Imports mail from one registered test colleague. The peer must be registered by this
        // user and must be an active employee; in test mode the suffix check stands in for the
        // employee check. The snapshot is taken once per request.
        app.MapPost("/api/outlook/import-test-peer", async (
            TestPeerImportRequest request,
            CaseStore cases,
            IMailAdapter adapter,
            PeerTestRegistrationStore peers,
            ActiveEmployeeDirectory employees,
            TestQuickReply quick,
            SevenDraftService seven,
            CancellationToken cancel) =>
        {
            if (!outlookMode && !((testMode || localSynthetic) && adapter.Kind == "synthetic"))
                return Results.Json(new { message = "Classic Outlookの接続ではありません。" }, statusCode: 409);
            string owner = testMode ? "test-user@example.invalid" : login!.User.UserName;
            try
            {
                var activeSnapshot = testMode ? null : employees.Snapshot();
                if (!peers.AllowsAll(improvementUserId, owner, new[] { request.PeerEmail }, email =>
                    testMode
                        ? email.EndsWith("@example.invalid", StringComparison.OrdinalIgnoreCase)
                        : activeSnapshot!.Contains(email)))
                {
                    return Results.BadRequest(new
                    {
                        message = "自分で登録した同じ会社の有効な社員アドレスだけをテストできます。"
                    });
                }
                var page = adapter.ReceiveFrom(request.PeerEmail, request.Offset, request.PageSize);
                int created = 0, existing = 0;
                var imported = new List<MailCase>();
                foreach (var mail in page)
                {
                    if (PartnerMailMatch.SameAddress(mail.From, request.PeerEmail))
                    {
                        // Cases imported here carry the peer-test flag. Only newly created ones
                        // are collected, so the automatic reply can only pick mail that arrived in
                        // this call.
                        var result = cases.Import(mail, true);
                        if (result.Created) { created++; imported.Add(result.Value!); } else existing++;
                    }
                }
                TestQuickReply.Outcome? quickReplyResult = null;
                // The automatic reply is tried only on the first page (Offset 0) and only while
                // peer testing is still active for this user. Later pages import without replying.
                if (request.Offset == 0 && !peers.IsEnded(improvementUserId))
                {
                    var candidate = TestQuickReply.PickAutomatic(imported);
                    if (candidate != null)
                    {
                        var result = await RunTestQuickReply(candidate, true, quick, seven, peers, employees, cancel);
                        quickReplyResult = result;
                    }
                }
                return Results.Ok(new
                {
                    Ok = true,
                    Imported = created,
                    AlreadyExists = existing,
                    Scanned = page.Count,
                    NextOffset = request.Offset + page.Count,
                    HasMore = page.Count == request.PageSize,
                    AutomaticAnswer = quickReplyResult is null ? null : new
                    {
                        Sent = quickReplyResult.Sent,
                        Reply = quickReplyResult.Text,
                        quickReplyResult.CaseId,
                        DraftSeconds = quickReplyResult.DraftSeconds,
                        SendSeconds = quickReplyResult.SendSeconds
                    }
                });
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
            {
                return Results.BadRequest(new { message = ex.Message });
            }
            catch (EmployeeDirectoryUnavailableException ex)
            {
                return Results.Json(new { message = ex.Message }, statusCode: 503);
            }
        });
        // Reads mail history for one address. Peer tests use the registered-peer check. Partner
        // history must resolve to exactly one directory contact with a non-blank email before the
        // adapter is called.
        app.MapPost("/api/outlook/history", (
            MailHistoryRequest request, IMailAdapter adapter, PeerTestRegistrationStore peers, ActiveEmployeeDirectory employees) =>
        {
            if (!outlookMode && !((testMode || localSynthetic) && adapter.Kind == "synthetic"))
                return Results.Json(new { message = "Classic Outlookの接続ではありません。" }, statusCode: 409);
            try
            {
                string address;
                if (request.IsPeerTest)
                {
                    string owner = testMode ? "test-user@example.invalid" : login!.User.UserName;
                    var activeSnapshot = testMode ? null : employees.Snapshot();
                    if (!peers.AllowsAll(improvementUserId, owner, new[] { request.Email ?? "" }, email =>
                        testMode
                            ? email.EndsWith("@example.invalid", StringComparison.OrdinalIgnoreCase)
                            : activeSnapshot!.Contains(email)))
                    {
                        return Results.BadRequest(new
                        {
                            message = "自分で登録した有効な社員だけを表示できます。"
                        });
                    }
                    address = request.Email!;
                }
                else
                {
                    var partners = A09PartnerDirectory.Read(partnerFolder, true);
                    if (!partners.Available) return Results.Json(new { message = partners.Message }, statusCode: 503);
                    // Because && binds tighter than ||, a contact matches either by the selected
                    // ids (only with contact permission) or by a non-blank request email. Each
                    // contact is counted once even if it matches both ways, but two different
                    // contacts give 409.
                    var matched = partners.Partners.SelectMany(p => p.Branches.SelectMany(
                        b => b.Contacts.Where(c => !string.IsNullOrWhiteSpace(c.Email)
                            && (canSeePartnerContacts && request.PartnerId == p.PartnerId
                                && request.BranchId == b.BranchId && request.ContactId == c.ContactId
                                || !string.IsNullOrWhiteSpace(request.Email) && PartnerMailMatch.SameAddress(c.Email, request.Email))).Select(c => c.Email))).ToArray();
                    if (matched.Length != 1) return Results.Json(new { message = "取引先の相手を一意に確認できません。" }, statusCode: 409);
                    address = matched[0];
                }
                var history = adapter.ReadHistory(address, request.Offset, request.PageSize);
                return Results.Ok(new { Items = history, Scanned = history.Count, NextOffset = request.Offset + history.Count, HasMore = history.Count == request.PageSize });
            }
            catch (InvalidDataException ex) { return Results.BadRequest(new { message = ex.Message }); }
            catch (InvalidOperationException ex) { return Results.Json(new { message = ex.Message }, statusCode: 503); }
            catch (EmployeeDirectoryUnavailableException ex) { return Results.Json(new { message = ex.Message }, statusCode: 503); }
        });
        // Accepts the raw message either from the form field messageSource or as the whole request
        // body. A missing form field becomes an empty string.
        app.MapPost("/api/import-eml", async (HttpRequest request, CaseStore store) =>
        {
            try
            {
                string content;
                if (request.HasFormContentType)
                {
                    var form = await request.ReadFormAsync();
                    content = form.TryGetValue("messageSource", out var src) ? src.ToString() : "";
                }
                else
                {
                    using var reader = new StreamReader(request.Body);
                    content = await reader.ReadToEndAsync();
                }
                // All leading U+FEFF byte-order marks are stripped before the text is encoded
                // again as UTF-8 for MimeMail.Parse.
                var incoming = MimeMail.Parse(Encoding.UTF8.GetBytes(content.TrimStart('\uFEFF')));
                var result = store.Import(incoming);
                return Results.Ok(new { Ok = true, Reply = result.Created ? $"受け取ったメールを取り込みましたよ（{incoming.MessageId}）。" : "このメールは取り込み済みですよ。", Case = result.Value! });
            }
            catch (Exception ex) when (ex is InvalidDataException or FormatException or ArgumentOutOfRangeException)
            {
                return Results.BadRequest(new { message = ex.Message });
            }
        });
        // Saves a hand-edited draft only when ExpectedVersion still matches; a stale version gives
        // 409. The storage catch answers here before the IO middleware sees the exception.
        app.MapPost("/api/cases/{caseId}/draft", (string caseId, DraftRequest request, CaseStore store) =>
        {
            try
            {
                return Results.Ok(store.Draft(caseId, request.Body, request.ExpectedVersion));
            }
            catch (DraftConflictException ex) { return Results.Conflict(new { message = ex.Message }); }
            catch (KeyNotFoundException) { return Results.NotFound(new { message = "対象の案件が見つかりません。画面を開き直してください。" }); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Results.Json(new { message = "保存先に届きません。返信案は保存できていません。保存先を確かめてから、もう一度お試しください。" }, statusCode: 503);
            }
        });
        app.MapPost("/api/cases/{caseId}/test-auto-reply", () => Results.StatusCode(StatusCodes.Status410Gone));
        // Delete is paired with Trash and Restore below. It needs the current ExpectedVersion, and
        // the message tells the user the mailbox copy is untouched.
        app.MapPost("/api/cases/{caseId}/delete", (string caseId, DeleteRequest request, CaseStore cases) =>
        {
            try
            {
                cases.Delete(caseId, request.ExpectedVersion);
                return Results.Ok(new
                {
                    ok = true,
                    message = "AIメールの一覧から削除しました。［削除したメール］から元に戻せます（Outlook のメールはそのままです）。"
                });
            }
            catch (KeyNotFoundException) { return Results.NotFound(new { message = "対象のメールが見つかりません。画面を開き直してください。" }); }
            catch (DraftConflictException ex) { return Results.Conflict(new { message = ex.Message }); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Results.Json(new { message = "保存先に届きません。返信案は保存できていません。保存先を確かめてから、もう一度お試しください。" }, statusCode: 503);
            }
        });
        app.MapPost("/api/new-mail/drafts/{draftId}/delete", (string draftId, DeleteRequest request, NewMailStore drafts) =>
        {
            try
            {
                drafts.Delete(draftId, request.ExpectedVersion);
                return Results.Ok(new { ok = true, message = "下書きを削除しました。［削除したメール］から元に戻せます。" });
            }
            catch (KeyNotFoundException) { return Results.NotFound(new { message = "下書きが見つかりません。" }); }
            catch (DraftConflictException ex) { return Results.Conflict(new { message = ex.Message }); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Results.Json(new { message = "保存先に届きません。返信案は保存できていません。保存先を確かめてから、もう一度お試しください。" }, statusCode: 503);
            }
        });
        // The trash listing returns only identifying fields and deletion times for cases and
        // drafts, not bodies or drafts.
        app.MapGet("/api/trash", (CaseStore cases, NewMailStore drafts) =>
        {
            try
            {
                return Results.Ok(new
                {
                    Cases = cases.Trash().Select(t => new
                    {
                        CaseId = t.Case.CaseId, From = t.Case.From, Subject = t.Case.Subject,
                        IsPeerTest = t.Case.IsPeerTest, DeletedAtUtc = t.DeletedAtUtc
                    }),
                    Drafts = drafts.Trash().Select(t => new
                    {
                        DraftId = t.Draft.DraftId, To = t.Draft.To, Subject = t.Draft.Subject,
                        IsPeerTest = t.Draft.IsPeerTest, DeletedAtUtc = t.DeletedAtUtc
                    })
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Results.Json(new { message = "保存先に届きません。返信案は保存できていません。保存先を確かめてから、もう一度お試しください。" }, statusCode: 503);
            }
        });
        app.MapPost("/api/trash/cases/{caseId}/restore", (string caseId, CaseStore cases) =>
        {
            try
            {
                cases.Restore(caseId);
                return Results.Ok(new { ok = true, message = "メールを元に戻しました。" });
            }
            catch (KeyNotFoundException) { return Results.NotFound(new { message = "削除したメールが見つかりません。" }); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Results.Json(new { message = "保存先に届きません。返信案は保存できていません。保存先を確かめてから、もう一度お試しください。" }, statusCode: 503);
            }
        });
        app.MapPost("/api/trash/drafts/{draftId}/restore", (string draftId, NewMailStore drafts) =>
        {
            try
            {
                drafts.Restore(draftId);
                return Results.Ok(new { ok = true, message = "下書きを元に戻しました。" });
            }
            catch (KeyNotFoundException) { return Results.NotFound(new { message = "削除した下書きが見つかりません。" }); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Results.Json(new { message = "保存先に届きません。返信案は保存できていません。保存先を確かめてから、もう一度お試しください。" }, statusCode: 503);
            }
        });
        // Runs the quick reply by hand (automatic false), using the same path as the automatic
        // one. The same body is returned with 200 when sent and with 400 when not.
        app.MapPost("/api/cases/{caseId}/test-quick-reply", async (string caseId, TestQuickReply quick, SevenDraftService seven, PeerTestRegistrationStore peers, ActiveEmployeeDirectory employees, CancellationToken cancel) =>
        {
            if (!outlookMode && !testMode && !localSynthetic)
            {
                return Results.StatusCode(StatusCodes.Status410Gone);
            }
            var outcome = await RunTestQuickReply(caseId, false, quick, seven, peers, employees, cancel);
            var body = new
            {
                outcome.Sent,
                Reply = outcome.Text,
                Message = outcome.Text,
                outcome.CaseId,
                outcome.DraftSeconds,
                outcome.SendSeconds
            };
            return outcome.Sent ? Results.Ok(body) : Results.BadRequest(body);
        });
        // screenId has no route segment, so it binds from the query string. An empty or whitespace
        // value falls back to SCR-A10-001.
        app.MapPost("/api/cases/{caseId}/ai-draft", async (
            string caseId, string screenId, CaseStore store, SevenDraftService seven, CancellationToken cancel) =>
        {
            var item = store.All().SingleOrDefault(x => x.CaseId == caseId);
            if (item is null)
            {
                return Results.NotFound(new { ok = false, current = "", message = "対象の案件が見つかりません。画面を開き直してください。" });
            }
            string answeredScreen = string.IsNullOrWhiteSpace(screenId) ? "SCR-A10-001" : screenId;
            ServerDraftReply reply;
            CustomerPrompt customerPrompt;
            // CreateWithPromptAsync returns both the reply and the customer prompt it used, so the
            // prompt can be recorded with the draft.
            try
            {
                (reply, customerPrompt) = await seven.CreateWithPromptAsync(item, answeredScreen, cancel);
            }
            catch (Exception ex) when (ex is KeyNotFoundException or FileNotFoundException or InvalidDataException)
            {
                return Results.Json(new
                {
                    ok = false,
                    current = item.Draft ?? "",
                    message = "AIに渡す画面の説明を読めません。下書きはそのまま残しています。"
                }, statusCode: 503);
            }
            if (!reply.Ok)
            {
                return Results.Json(new { ok = false, current = item.Draft ?? "", message = reply.Reason }, statusCode: 503);
            }
            MailCase updated;
            try
            {
                // The case's UpdatedAtUtc from before the AI call is the expected version. If the
                // case changed while the AI was working, DraftFromAi raises a conflict, and the
                // current draft is returned unchanged in every failure body.
                updated = store.DraftFromAi(caseId, reply.Text, item.UpdatedAtUtc, customerPrompt);
            }
            catch (DraftConflictException ex)
            {
                return Results.Conflict(new { ok = false, current = item.Draft ?? "", message = ex.Message });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Results.Json(new
                {
                    ok = false,
                    current = item.Draft ?? "",
                    message = "保存先に届きません。返信案は保存できていません。保存先を確かめてから、もう一度お試しください。"
                }, statusCode: 503);
            }
            return Results.Ok(new { ok = true, reply = updated.Draft, message = reply.Reason });
        });
        app.MapGet("/api/new-mail/drafts", (NewMailStore drafts) => drafts.All());
        // New-mail drafts can be created or edited only in Outlook, test or local synthetic runs;
        // other runs get 410.
        app.MapPost("/api/new-mail/drafts", (NewMailInput input, NewMailStore drafts) =>
        {
            if (!outlookMode && !testMode && !localSynthetic)
            {
                return Results.StatusCode(StatusCodes.Status410Gone);
            }
            try { return Results.Ok(drafts.Create(input)); }
            catch (InvalidDataException ex) { return Results.BadRequest(new { message = ex.Message }); }
            catch (InvalidOperationException ex) { return Results.BadRequest(new { message = ex.Message }); }
        });
        app.MapPut("/api/new-mail/drafts/{draftId}", (string draftId, UpdateNewMailInput request, NewMailStore drafts) =>
        {
            if (!outlookMode && !testMode && !localSynthetic)
            {
                return Results.StatusCode(StatusCodes.Status410Gone);
            }
            try { return Results.Ok(drafts.Update(draftId, request.ExpectedVersion, request.Mail)); }
            catch (KeyNotFoundException) { return Results.NotFound(new { message = "下書きが見つかりません。" }); }
            catch (DraftConflictException ex) { return Results.Conflict(new { message = ex.Message }); }
            catch (InvalidDataException ex) { return Results.BadRequest(new { message = ex.Message }); }
        });
        app.MapPost("/api/new-mail/drafts/{draftId}/send-confirmation", (
            string draftId, SendConfirmationRequest request, ManualNewSendService sending,
            PeerTestRegistrationStore peers, ActiveEmployeeDirectory employees) =>
        {
            if (!outlookMode && !testMode && !localSynthetic)
            {
                return Results.StatusCode(StatusCodes.Status410Gone);
            }
            try
            {
                // The trust check is passed into Preview so the service checks the recipients
                // itself before issuing a token.
                Func<NewMailDraft, OutboundMailPreview, bool> destinationTrusted = (item, preview) =>
                    TrustedManualSendAllowed(item, preview, peers, employees);
                var grant = sending.Preview(draftId, request.ExpectedVersion, destinationTrusted);
                var partners = A09PartnerDirectory.Read(partnerFolder, true);
                // Single throws InvalidOperationException when the partner id matches zero or
                // several directory entries. The catch below turns that into 400, so no token is
                // returned without a named partner.
                string partnerName = grant.IsPeerTest
                    ? "テスト社員"
                    : partners.Partners.Single(p => p.PartnerId == grant.PartnerId).Name;
                return Results.Ok(new
                {
                    confirmationToken = grant.ConfirmationToken,
                    draftId = grant.DraftId,
                    expectedVersion = grant.ExpectedVersion,
                    expiresAtUtc = grant.ExpiresAtUtc,
                    preview = grant.Preview,
                    grant.IsPeerTest,
                    senderAccount = testMode ? "test-user@example.invalid" : login!.User.UserName,
                    partnerName
                });
            }
            catch (KeyNotFoundException) { return Results.NotFound(new { message = "下書きが見つかりません。" }); }
            catch (DraftConflictException ex) { return Results.Conflict(new { message = ex.Message }); }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
            {
                return Results.BadRequest(new { message = ex.Message });
            }
            catch (EmployeeDirectoryUnavailableException ex)
            {
                return Results.Json(new { message = ex.Message }, statusCode: 503);
            }
        });
        app.MapPost("/api/new-mail/drafts/{draftId}/send", (
            string draftId, ConfirmedNewSendRequest request, ManualNewSendService sending,
            PeerTestRegistrationStore peers, ActiveEmployeeDirectory employees) =>
        {
            if (!outlookMode && !testMode && !localSynthetic)
            {
                return Results.StatusCode(StatusCodes.Status410Gone);
            }
            try
            {
                Func<NewMailDraft, OutboundMailPreview, bool> destinationTrusted = (item, preview) =>
                    TrustedManualSendAllowed(item, preview, peers, employees);
                // Execute receives the same trust check as Preview, so recipients are checked
                // again at send time.
                return Results.Ok(sending.Execute(draftId, request, destinationTrusted));
            }
            catch (KeyNotFoundException) { return Results.NotFound(new { message = "下書きが見つかりません。" }); }
            catch (DraftConflictException ex) { return Results.Conflict(new { message = ex.Message }); }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
            {
                return Results.BadRequest(new { message = ex.Message });
            }
            catch (EmployeeDirectoryUnavailableException ex)
            {
                return Results.Json(new { message = ex.Message }, statusCode: 503);
            }
        });
        app.MapPost("/api/cases/{caseId}/send-confirmation", (
            string caseId, SendConfirmationRequest request, CaseStore cases, ManualSendService sending,
            PeerTestRegistrationStore peers, ActiveEmployeeDirectory employees) =>
        {
            if (!outlookMode && !testMode && !localSynthetic)
            {
                return Results.StatusCode(StatusCodes.Status410Gone);
            }
            try
            {
                // Preview validates the version first. The recipient check runs afterwards on the
                // previewed addresses, and a refusal gives 400 with no confirmation token.
                var confirmation = sending.Preview(caseId, request.ExpectedVersion);
                var item = cases.All().Single(x => x.CaseId == caseId);
                if (!ManualSendAllowed(item, confirmation.Preview, peers, employees))
                {
                    return Results.BadRequest(new
                    {
                        message = "宛先全員を取引先または登録済みテスト社員として確認できません。送信を止めました。"
                    });
                }
                var partners = A09PartnerDirectory.Read(partnerFolder, true);
                // Peer-test cases show the colleague's address as the partner name. Other cases
                // need exactly one matching partner, or Single throws and the catch gives 400.
                string partnerName = item.IsPeerTest
                    ? "テスト社員 " + item.From
                    : partners.Partners.Single(p => p.PartnerId == item.PartnerId).Name;
                return Results.Ok(new
                {
                    confirmationToken = confirmation.ConfirmationToken,
                    caseId = confirmation.CaseId,
                    expectedVersion = confirmation.ExpectedVersion,
                    expiresAtUtc = confirmation.ExpiresAtUtc,
                    preview = confirmation.Preview,
                    incomingCc = confirmation.IncomingCc,
                    senderAccount = testMode ? "test-user@example.invalid" : login!.User.UserName,
                    partnerName
                });
            }
            catch (KeyNotFoundException) { return Results.NotFound(new { message = "案件が見つかりません。" }); }
            catch (DraftConflictException ex) { return Results.Conflict(new { message = ex.Message }); }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
            {
                return Results.BadRequest(new { message = ex.Message });
            }
            catch (EmployeeDirectoryUnavailableException ex)
            {
                return Results.Json(new { message = ex.Message }, statusCode: 503);
            }
        });
        app.MapPost("/api/cases/{caseId}/send", (
            string caseId, ConfirmedSendRequest request, ManualSendService sending,
            PeerTestRegistrationStore peers, ActiveEmployeeDirectory employees) =>
        {
            if (!outlookMode && !testMode && !localSynthetic)
            {
                return Results.StatusCode(StatusCodes.Status410Gone);
            }
            try
            {
                // Recipients are checked again at send time with ManualSendAllowed, so a directory
                // or registration change after the preview still stops the send.
                var sent = sending.Execute(caseId, request, (item, p) =>
                    ManualSendAllowed(item, p, peers, employees));
                return Results.Ok(sent);
            }
            catch (KeyNotFoundException) { return Results.NotFound(new { message = "案件が見つかりません。" }); }
            catch (DraftConflictException ex) { return Results.Conflict(new { message = ex.Message }); }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
            {
                return Results.BadRequest(new { message = ex.Message });
            }
            catch (EmployeeDirectoryUnavailableException ex)
            {
                return Results.Json(new { message = ex.Message }, statusCode: 503);
            }
        });
        // Any path that no endpoint or static file matched returns index.html, so browser-side
        // routes survive a reload.
        app.MapFallbackToFile("index.html");

        bool runningInBackground = string.Equals(
            Environment.GetEnvironmentVariable("IXVOFEN_A09_BACKGROUND"),
            "1",
            StringComparison.Ordinal);

        // The browser is opened only in interactive real runs: not in test mode, not in the
        // background, and not under the no-browser variable.
        if (!testMode && !runningInBackground
            && !string.Equals(Environment.GetEnvironmentVariable("BRILEVIO_A09_E2E_NO_BROWSER"), "1", StringComparison.Ordinal))
        {
            app.Lifetime.ApplicationStarted.Register(() =>
            {
                string? sandbox = Environment.GetEnvironmentVariable("IXVOFEN_TEST_LOCAL");
                // With a sandbox variable set, no browser is started. The address is printed and
                // also written, with a timestamp, to a text file under the sandbox. A write
                // failure is only logged and does not stop the app.
                if (sandbox is { Length: > 0 })
                {
                    Console.Error.WriteLine("開く住所：http://127.0.0.1:5093");
                    try
                    {
                        string folder = Path.Combine(sandbox, "IXVOFEN", "A09_AIメール");
                        Directory.CreateDirectory(folder);
                        File.WriteAllText(
                            Path.Combine(folder, "開く住所.txt"),
                            $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} http://127.0.0.1:5093{Environment.NewLine}");
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        Console.Error.WriteLine($"開く住所を書けませんでした：{ex.GetType().Name}");
                    }
                    return;
                }
                try
                {
                    // UseShellExecute hands the URL to the system's default handler. A failure
                    // there is logged with the address so the user can open it by hand.
                    Process.Start(new ProcessStartInfo("http://127.0.0.1:5093") { UseShellExecute = true });
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
                {
                    Console.Error.WriteLine($"ブラウザーを自動で開けませんでした。http://127.0.0.1:5093 を開いてください。 ({ex.Message})");
                }
            });
        }

        app.Run();

        // Wraps TestQuickReply.RunAsync with three callbacks: a check that peer testing is still
        // active, a drafter that always uses screen SCR-A10-001, and ManualSendAllowed as the
        // recipient check. The automatic import and the manual endpoint share this one path.
        Task<TestQuickReply.Outcome> RunTestQuickReply(
            string caseId, bool automatic, TestQuickReply quick, SevenDraftService seven,
            PeerTestRegistrationStore peers, ActiveEmployeeDirectory employees, CancellationToken cancel)
        {
            return quick.RunAsync(
                caseId,
                automatic,
                () => !peers.IsEnded(improvementUserId),
                async (item, token) =>
                {
                    var (reply, prompt) = await seven.CreateWithPromptAsync(item, "SCR-A10-001", token);
                    return new TestQuickReply.Draft(reply.Ok, reply.Text, reply.Reason, prompt);
                },
                (item, preview) => ManualSendAllowed(item, preview, peers, employees),
                cancel);
        }

        // A partner send needs all three ids on the case, a readable directory, and a contact
        // found through partner, branch and contact. The case sender must match that contact, and
        // every previewed recipient must be registered for the partner. Any miss returns false and
        // the send is refused.
        bool PartnerRecipientsAllowed(MailCase item, OutboundMailPreview preview)
        {
            if (string.IsNullOrWhiteSpace(item.PartnerId)
                || string.IsNullOrWhiteSpace(item.BranchId)
                || string.IsNullOrWhiteSpace(item.ContactId))
            {
                return false;
            }
            var partners = A09PartnerDirectory.Read(partnerFolder, true);
            if (!partners.Available)
            {
                return false;
            }
            var partner = partners.Partners.FirstOrDefault(p => p.PartnerId == item.PartnerId);
            var branch = partner?.Branches.FirstOrDefault(b => b.BranchId == item.BranchId);
            var contact = branch?.Contacts.FirstOrDefault(c => c.ContactId == item.ContactId);
            return contact is not null
                && PartnerMailMatch.SameAddress(item.From, contact.Email)
                && PartnerMailMatch.AllRegistered(preview, partners, item.PartnerId);
        }

        // Cases that are not peer tests, and peer-test cases after testing ended, fall back to the
        // partner rule. That rule fails for a case with blank partner ids, so such cases cannot be
        // sent once testing ends.
        bool ManualSendAllowed(MailCase item, OutboundMailPreview preview, PeerTestRegistrationStore peers, ActiveEmployeeDirectory employees)
        {
            if (!item.IsPeerTest || peers.IsEnded(improvementUserId))
            {
                return PartnerRecipientsAllowed(item, preview);
            }
            string owner = testMode ? "test-user@example.invalid" : login!.User.UserName;
            var activeSnapshot = testMode ? null : employees.Snapshot();
            Func<string, bool> isActiveEmployee = email => testMode
                ? email.EndsWith("@example.invalid", StringComparison.OrdinalIgnoreCase)
                : activeSnapshot!.Contains(email);
            // Recipients other than the owner's own copies must all be registered, active peers.
            // When no other recipient remains, the check passes.
            string[] others = PeerTestRecipients.ExceptSelfCopies(preview, owner, isActiveEmployee);
            return others.Length == 0 || peers.AllowsAll(improvementUserId, owner, others, isActiveEmployee);
        }

        // New drafts carry only a partner id, with no branch or contact. The partner path
        // therefore checks only that every previewed recipient is registered for that partner; the
        // peer path matches ManualSendAllowed.
        bool TrustedManualSendAllowed(NewMailDraft item, OutboundMailPreview preview, PeerTestRegistrationStore peers, ActiveEmployeeDirectory employees)
        {
            if (item.IsPeerTest && !peers.IsEnded(improvementUserId))
            {
                string owner = testMode ? "test-user@example.invalid" : login!.User.UserName;
                var activeSnapshot = testMode ? null : employees.Snapshot();
                Func<string, bool> isActiveEmployee = email => testMode
                    ? email.EndsWith("@example.invalid", StringComparison.OrdinalIgnoreCase)
                    : activeSnapshot!.Contains(email);
                string[] others = PeerTestRecipients.ExceptSelfCopies(preview, owner, isActiveEmployee);
                return others.Length == 0 || peers.AllowsAll(improvementUserId, owner, others, isActiveEmployee);
            }
            var partners = A09PartnerDirectory.Read(partnerFolder, true);
            if (!partners.Available)
            {
                return false;
            }
            return !string.IsNullOrWhiteSpace(item.PartnerId)
                && PartnerMailMatch.AllRegistered(preview, partners, item.PartnerId);
        }
    }

    /// <summary>
    /// Returns 410 for the message-id import in Outlook mode, directing users to the partner-based
    /// import.
    /// </summary>
    private static IResult PartnerOutlookRequiredJson()
    {
        return Results.Json(new { ok = false, message = "相手を選んで本人のOutlookから取り込んでください。" }, statusCode: 410);
    }

    /// <summary>
    /// Returns 410 for the message-id import in IMAP mode, where only the admin mailbox import
    /// applies.
    /// </summary>
    private static IResult CompanyImportOnlyJson()
    {
        return Results.Json(
            new { ok = false, message = "この取り込み方は使えません。会社の管理者が「メール箱から取り込む」で取り込んでください。" },
            statusCode: 410);
    }

    /// <summary>
    /// The shared 403 for IMAP writes attempted by a user without mail-box admin rights.
    /// </summary>
    private static IResult MailBoxAdminOnlyJson()
    {
        return Results.Json(new { message = "メール箱の設定は、会社の管理者だけが変えられます。" }, statusCode: 403);
    }

    /// <summary>
    /// The status is sent as its enum name, and RequestedAt uses the "O" round-trip format, an ISO
    /// 8601 string with offset and fractional seconds.
    /// </summary>
    private static ProjectIntakeResponse ProjectIntakeResponse(ProjectIntakeRecord record)
    {
        return new ProjectIntakeResponse(
            record.IntakeId,
            record.Status.ToString(),
            record.SourceCaseId,
            record.SourceVersion,
            record.RowVersion,
            record.RequestedAt.ToString("O"));
    }

    /// <summary>
    /// The value is cut at maxLength UTF-16 code units. For example, a 250-character subject keeps
    /// its first 200 characters, and one of 200 or fewer is returned unchanged.
    /// </summary>
    private static string LimitText(string value, int maxLength) =>
        value.Length <= maxLength ? value : value[..maxLength];
}
