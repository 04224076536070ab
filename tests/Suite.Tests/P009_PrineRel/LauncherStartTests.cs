/*
 * Integration tests that start the 009 host the way the launcher does and check its sign-in,
 * permission, allowance and mailbox-settings rules over real HTTP calls. LauncherA09 gives
 * LauncherStartTests one shared host, and MailboxRoleA09 gives MailboxSettingsTests an admin host
 * and a plain-user host. xUnit runs each fixture's InitializeAsync before the class's tests and
 * DisposeAsync after them. Because the tests in a class share one host, a test that changes its
 * state either restores it or writes what it needs first.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using LandeRia;

namespace Suite.Tests.P009_PrineRel;

/// <summary>009 started once the launcher's way, as the local synthetic run (not a test launch).</summary>
public sealed class LauncherA09 : IAsyncLifetime
{
    /// <summary>
    /// Stays null until InitializeAsync assigns it, so it is only read after the fixture has
    /// started.
    /// </summary>
    public A09Host Host { get; private set; } = null!;

    public async Task InitializeAsync() => Host = await A09Host.StartLauncherWayAsync(UserRole.User, testLaunch: false);

    public async Task DisposeAsync() => await Host.DisposeAsync();
}

/// <summary>
/// The sign-in and allowance rules of a real start: 009 resolves the launcher's hand-off, asks
/// landeria.db again on every /api call, and runs start routes only while the allowance allows.
/// </summary>
public class LauncherStartTests(LauncherA09 fixture) : IClassFixture<LauncherA09>
{
    /// <summary>
    /// Every test in the class uses this one host, so a permission change or an allowance record
    /// written by one test is seen by the next.
    /// </summary>
    private readonly A09Host host = fixture.Host;

    [Fact]
    public async Task HandedOffLogin_OpensTheApi_UntilTheAppPermissionIsTakenAway()
    {
        // Checking that login is available first shows the launcher's hand-off was resolved before
        // any /api call is made.
        Assert.True((await host.Http.GetFromJsonAsync<JsonElement>("/health")).GetProperty("loginAvailable").GetBoolean());
        using (var open = await host.Http.GetAsync("/api/cases")) Assert.Equal(HttpStatusCode.OK, open.StatusCode);

        // The permission is changed only in the session store. The next request is refused without
        // a restart because the check is repeated per call.
        host.Sessions!.SetAppPermission(host.User!.Id, A09Host.MailApp, false);
        try
        {
            using var refused = await host.Http.GetAsync("/api/cases");
            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
            // The page itself still loads; only its API calls are refused.
            using var page = await host.Http.GetAsync("/");
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        }
        finally { host.Sessions.SetAppPermission(host.User.Id, A09Host.MailApp, true); }
        // After the finally block restores the permission, the same client succeeds again, so the
        // earlier refusal was not remembered.
        using var again = await host.Http.GetAsync("/api/cases");
        Assert.Equal(HttpStatusCode.OK, again.StatusCode);
    }

    [Fact]
    public async Task HandOff_OfACompanyThatHasNotPaidForTheApp_EndsTheStart()
    {
        // The unpaid case fails the start itself with an exception, and no host is returned. The
        // message is matched as a substring.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => A09Host.StartLauncherWayAsync(UserRole.User, testLaunch: false, paid: false));
        Assert.Contains("会社・社員の利用権を確認できません", refused.Message);
    }

    [Fact]
    public async Task TestPeers_AreOnlyEmployeesTheCentralServerKnowsInTheSameCompany()
    {
        var company = host.User!.UserName[(host.User.UserName.IndexOf('@') + 1)..];
        // The central server has not seen this peer yet, so the request is rejected with 400.
        using (var unknown = await host.Http.PostAsJsonAsync("/api/test-peers", new { peerEmail = "peer@" + company }))
            Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);

        // The colleague signs in to the central server from their own PC.
        using (var http = new HttpClient())
            Assert.NotNull(await LandeRia.Wpf.CentralSignIn.SignInAsync(http, host.CentralUrl,
                new LandeRia.Storage.StoredUser { UserName = "peer@" + company, DisplayName = "Peer" }, "PC-2", CancellationToken.None));
        // After the peer has signed in from its own machine ("PC-2"), the same request succeeds
        // and echoes the address.
        using var known = await host.Http.PostAsJsonAsync("/api/test-peers", new { peerEmail = "peer@" + company });
        Assert.Equal(HttpStatusCode.OK, known.StatusCode);
        Assert.Contains("peer@" + company, await known.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task AllowanceGate_Answers503OnStartRoutes_UntilAnAllowingRecordIsWritten()
    {
        // A minimal mail in EML form, with CRLF line ends and an empty line between the headers
        // and the body.
        var eml = "From: customer@example.invalid\r\nTo: me@example.invalid\r\nSubject: Quote\r\nMessage-ID: <gate@example.invalid>\r\n\r\nHello.\r\n";
        // Removes any record left by another test on the shared host, so the gate sees no record
        // at all.
        if (File.Exists(host.AllowanceRecordPath)) File.Delete(host.AllowanceRecordPath);
        using (var refused = await host.Http.PostAsync("/api/import-eml", new StringContent(eml)))
            Assert.Equal(HttpStatusCode.ServiceUnavailable, refused.StatusCode);
        // Reading is no start route.
        using (var list = await host.Http.GetAsync("/api/cases")) Assert.Equal(HttpStatusCode.OK, list.StatusCode);

        // Only this test's own setup writes the record that the gate reads.
        AllowForAnHour();
        // The record now says allowed for one more hour, so the same import passes.
        using (var allowed = await host.Http.PostAsync("/api/import-eml", new StringContent(eml)))
            Assert.Equal(HttpStatusCode.OK, allowed.StatusCode);

        // Overwrites the allowing record. The next request is refused, so the gate reads the file
        // again on each start request.
        File.WriteAllText(host.AllowanceRecordPath, JsonSerializer.Serialize(new { state = "used-up" }));
        using var usedUp = await host.Http.PostAsync("/api/import-eml", new StringContent(eml));
        Assert.Equal(HttpStatusCode.ServiceUnavailable, usedUp.StatusCode);
        // The refusal body carries the gate's own text for the used-up decision.
        Assert.Equal(PrineRel.MailAllowanceGate.TextFor(PrineRel.MailAllowanceGate.Decision.UsedUp),
            (await usedUp.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
        // Routing ignores letter case, and so does the gate.
        foreach (var path in new[] { "/API/IMPORT-EML", "/Api/Cases/none/AI-DRAFT" })
        {
            // The second path names a case "none" that does not exist. A 503 rather than a
            // not-found shows the gate answers before any case lookup.
            using var upper = await host.Http.PostAsync(path, new StringContent(eml));
            Assert.Equal(HttpStatusCode.ServiceUnavailable, upper.StatusCode);
        }
    }

    [Fact]
    public async Task AiDraft_AsksTheCentralServer_WithTheHandedOffSession()
    {
        // Writes its own allowance because the gate test can leave a used-up record on the shared
        // host.
        AllowForAnHour();
        var item = await host.ImportAsync("launcher-ai@example.invalid", body: "Could you deliver on Friday?");
        // host.PostAsync returns the status code and the parsed JSON body. screenId is passed as a
        // query value.
        var answer = await host.PostAsync($"/api/cases/{item.GetProperty("caseId").GetString()}/ai-draft?screenId=SCR-A10-001", null);
        Assert.Equal(200, answer.Status);
        // The check only requires the reply to quote the imported mail body.
        Assert.Contains("Could you deliver on Friday?", answer.Body.GetProperty("reply").GetString());
    }

    private void AllowForAnHour()
    {
        // On a fresh host the record's folder may not exist yet, and WriteAllText does not create
        // it.
        Directory.CreateDirectory(Path.GetDirectoryName(host.AllowanceRecordPath)!);
        File.WriteAllText(host.AllowanceRecordPath,
            JsonSerializer.Serialize(new { state = "allowed", validUntilUtc = DateTimeOffset.UtcNow.AddHours(1) }));
    }
}

/// <summary>
/// Two launches of the end-to-end run (BRILEVIO_A09_E2E_NO_BROWSER=1: the mailbox settings are
/// open there), one for a company admin (the mailbox "Boss") and one for a plain user.
/// </summary>
public sealed class MailboxRoleA09 : IAsyncLifetime
{
    public A09Host Admin { get; private set; } = null!;
    public A09Host Member { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Both launches are started before either is awaited, so the two hosts start at the same
        // time.
        var admin = A09Host.StartLauncherWayAsync(UserRole.Admin, testLaunch: true);
        var member = A09Host.StartLauncherWayAsync(UserRole.User, testLaunch: true);
        Admin = await admin;
        Member = await member;
    }

    public async Task DisposeAsync()
    {
        await Admin.DisposeAsync();
        await Member.DisposeAsync();
    }
}

public class MailboxSettingsTests(MailboxRoleA09 fixture) : IClassFixture<MailboxRoleA09>
{
    [Fact]
    public async Task ImapSettings_AreChangedByTheAdminOnly_AndOnlyForTheCompanysServer()
    {
        var account = new { address = "boss@example.invalid", server = "imap-10.gmoserver.jp", port = 993 };
        // Both PUTs from the plain user are refused. The following GET returns an empty address,
        // which shows nothing was stored.
        Assert.Equal(403, (await fixture.Member.PutAsync("/api/settings/imap-account", account)).Status);
        Assert.Equal(403, (await fixture.Member.PutAsync("/api/settings/imap-app-password", new { appPassword = "abcd-efgh" })).Status);
        Assert.Equal("", (await fixture.Member.Http.GetFromJsonAsync<JsonElement>("/api/settings/imap-account")).GetProperty("address").GetString());

        Assert.Equal(200, (await fixture.Admin.PutAsync("/api/settings/imap-account", account)).Status);
        Assert.Equal("boss@example.invalid", (await fixture.Admin.Http.GetFromJsonAsync<JsonElement>("/api/settings/imap-account")).GetProperty("address").GetString());
        // The admin may change the account, but a server other than the company's is refused with
        // 400.
        Assert.Equal(400, (await fixture.Admin.PutAsync("/api/settings/imap-account", new { address = "boss@example.invalid", server = "mail.example.invalid", port = 993 })).Status);
        // No app password was ever stored, because the only attempt came from the member and was
        // refused.
        Assert.False((await fixture.Admin.Http.GetFromJsonAsync<JsonElement>("/api/settings/imap-app-password")).GetProperty("isConfigured").GetBoolean());
    }
}
