using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Suite.Tests.P009_PrineRel;

/// <summary>009 started once for a test class: isolated test mode, the partner register written.</summary>
public sealed class TestModeA09 : IAsyncLifetime
{
    public A09Host Host { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Host = await A09Host.StartTestModeAsync();
        Host.WritePartners("P1", "B1", "C1", "customer@example.invalid");
    }

    public async Task DisposeAsync() => await Host.DisposeAsync();
}

/// <summary>
/// Each job of the customer-mail service through its real endpoints on 127.0.0.1, with 009 started
/// in its isolated test mode (synthetic mail adapter) and the stand-in central server. The tests
/// share one 009, so each looks only at its own mails.
/// </summary>
public class CustomerMailJobTests(TestModeA09 fixture) : IClassFixture<TestModeA09>
{
    private readonly A09Host host = fixture.Host;

    [Fact]
    public async Task Health_AnswersOkWithTheSyntheticAdapter()
    {
        var health = await host.Http.GetFromJsonAsync<JsonElement>("/health");
        Assert.Equal("ok", health.GetProperty("state").GetString());
        Assert.Equal("synthetic", health.GetProperty("provider").GetString());
        // The page that the program serves and opens.
        Assert.Contains("/api/cases", await host.Http.GetStringAsync("/"));
    }

    [Fact]
    public async Task ScreenContext_IsReadForEveryScreenTheProviderNames()
    {
        foreach (var id in new[] { "001", "002", "003", "005", "006", "007", "008", "009" })
        {
            using var answer = await host.Http.GetAsync("/api/ai/context/SCR-A10-" + id);
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        }
    }

    [Fact]
    public async Task ImportedEml_IsListedAsOneCase_EvenWhenImportedTwice()
    {
        var created = await host.ImportAsync("m1@example.invalid");
        await host.ImportAsync("m1@example.invalid");
        var cases = await host.Http.GetFromJsonAsync<JsonElement[]>("/api/cases", A09Host.Json);
        var only = Assert.Single(cases!, x => x.GetProperty("messageId").GetString()!.Contains("m1@example.invalid"));
        Assert.Equal(created.GetProperty("caseId").GetString(), only.GetProperty("caseId").GetString());
        Assert.Equal("Please send a quote for part A.", only.GetProperty("body").GetString());
        // A file that is no mail is refused.
        using var bad = await host.Http.PostAsync("/api/import-eml", new StringContent("not a mail"));
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
    }

    [Fact]
    public async Task Draft_IsSaved_AndAStaleVersionIsRefused()
    {
        var item = await host.ImportAsync("m2@example.invalid");
        var id = item.GetProperty("caseId").GetString();
        var version = item.GetProperty("updatedAtUtc").GetString();
        var saved = await host.PostAsync($"/api/cases/{id}/draft", new { body = "Here is the quote.", expectedVersion = version });
        Assert.Equal(200, saved.Status);
        Assert.Equal("Here is the quote.", (await host.CaseAsync(id!)).GetProperty("draft").GetString());
        var stale = await host.PostAsync($"/api/cases/{id}/draft", new { body = "Other text.", expectedVersion = version });
        Assert.Equal(409, stale.Status);
        Assert.Equal("Here is the quote.", (await host.CaseAsync(id!)).GetProperty("draft").GetString());
    }

    [Fact]
    public async Task AiDraft_ComesFromTheCentralServer_AndIsStoredOnTheCase()
    {
        var item = await host.ImportAsync("m3@example.invalid", body: "Could you deliver on Friday?");
        var id = item.GetProperty("caseId").GetString();
        var answer = await host.PostAsync($"/api/cases/{id}/ai-draft?screenId=SCR-A10-001", null);
        Assert.Equal(200, answer.Status);
        var reply = answer.Body.GetProperty("reply").GetString()!;
        Assert.Contains("stand-in", reply);
        Assert.Contains("Could you deliver on Friday?", reply);
        var stored = await host.CaseAsync(id!);
        Assert.Equal(reply, stored.GetProperty("draft").GetString());
        Assert.True(stored.GetProperty("draftByAi").GetBoolean());
    }

    [Fact]
    public async Task AiDraft_UsesTheSavedPartnerPrompt_AndRecordsItsVersion()
    {
        var saved = await host.PutAsync("/api/partners/P1/prompt", new { text = "敬語で短く" });
        Assert.Equal(200, saved.Status);
        var item = await host.ImportAsync("m8@example.invalid");
        var id = item.GetProperty("caseId").GetString();
        Assert.Equal(200, (await host.PostAsync($"/api/cases/{id}/partner",
            new { partnerId = "P1", branchId = "B1", contactId = "C1", expectedVersion = item.GetProperty("updatedAtUtc").GetString() })).Status);
        var answer = await host.PostAsync($"/api/cases/{id}/ai-draft?screenId=SCR-A10-001", null);
        Assert.Equal(200, answer.Status);
        Assert.Contains("敬語で短く", answer.Body.GetProperty("reply").GetString());
        Assert.Equal(saved.Body.GetProperty("version").GetInt32(), (await host.CaseAsync(id!)).GetProperty("draftPromptVersion").GetInt32());
    }

    [Fact]
    public async Task Send_NeedsItsConfirmation_AWrongTokenIsRefused_AndTheRightOneSendsOnce()
    {
        var item = await host.ImportAsync("m4@example.invalid");
        var id = item.GetProperty("caseId").GetString();
        var picked = await host.PostAsync($"/api/cases/{id}/partner",
            new { partnerId = "P1", branchId = "B1", contactId = "C1", expectedVersion = item.GetProperty("updatedAtUtc").GetString() });
        Assert.Equal(200, picked.Status);
        await host.PostAsync($"/api/cases/{id}/draft", new { body = "Here is the quote.", expectedVersion = picked.Body.GetProperty("updatedAtUtc").GetString() });
        var version = (await host.CaseAsync(id!)).GetProperty("updatedAtUtc").GetString();

        var confirmation = await host.PostAsync($"/api/cases/{id}/send-confirmation", new { expectedVersion = version });
        Assert.Equal(200, confirmation.Status);
        Assert.Equal("customer@example.invalid", confirmation.Body.GetProperty("preview").GetProperty("to").GetString());

        var wrong = await host.PostAsync($"/api/cases/{id}/send",
            new { confirmationToken = "not-the-token", operationId = Guid.NewGuid().ToString(), expectedVersion = version });
        Assert.Equal(400, wrong.Status);
        Assert.Equal("drafted", (await host.CaseAsync(id!)).GetProperty("state").GetString());

        var operation = Guid.NewGuid().ToString();
        var request = new { confirmationToken = confirmation.Body.GetProperty("confirmationToken").GetString(), operationId = operation, expectedVersion = version };
        var sent = await host.PostAsync($"/api/cases/{id}/send", request);
        Assert.Equal(200, sent.Status);
        Assert.Equal("sent", sent.Body.GetProperty("state").GetString());
        var sentId = sent.Body.GetProperty("sentMessageId").GetString();
        // The same operation again sends nothing new.
        var again = await host.PostAsync($"/api/cases/{id}/send", request);
        Assert.Equal(200, again.Status);
        Assert.Equal(sentId, again.Body.GetProperty("sentMessageId").GetString());
        // A mail whose sender is no registered contact gets no confirmation.
        var stranger = await host.ImportAsync("m5@example.invalid", from: "stranger@example.invalid");
        var sid = stranger.GetProperty("caseId").GetString();
        await host.PostAsync($"/api/cases/{sid}/draft", new { body = "Hello.", expectedVersion = stranger.GetProperty("updatedAtUtc").GetString() });
        var refused = await host.PostAsync($"/api/cases/{sid}/send-confirmation", new { expectedVersion = (await host.CaseAsync(sid!)).GetProperty("updatedAtUtc").GetString() });
        Assert.Equal(400, refused.Status);
    }

    [Fact]
    public async Task DeletedCase_GoesToTheTrash_AndIsRestored()
    {
        var item = await host.ImportAsync("m6@example.invalid");
        var id = item.GetProperty("caseId").GetString();
        Assert.Equal(200, (await host.PostAsync($"/api/cases/{id}/delete", new { expectedVersion = item.GetProperty("updatedAtUtc").GetString() })).Status);
        Assert.DoesNotContain((await host.Http.GetFromJsonAsync<JsonElement[]>("/api/cases"))!, x => x.GetProperty("caseId").GetString() == id);
        var trash = await host.Http.GetFromJsonAsync<JsonElement>("/api/trash");
        Assert.Contains(trash.GetProperty("cases").EnumerateArray(), x => x.GetProperty("caseId").GetString() == id);
        // A deleted mail imported again stays in the trash.
        await host.ImportAsync("m6@example.invalid");
        Assert.DoesNotContain((await host.Http.GetFromJsonAsync<JsonElement[]>("/api/cases"))!, x => x.GetProperty("messageId").GetString()!.Contains("m6@example.invalid"));
        Assert.Equal(200, (await host.PostAsync($"/api/trash/cases/{id}/restore", null)).Status);
        Assert.Single((await host.Http.GetFromJsonAsync<JsonElement[]>("/api/cases"))!, x => x.GetProperty("caseId").GetString() == id);
        Assert.Equal(404, (await host.PostAsync($"/api/trash/cases/{id}/restore", null)).Status);
    }

    [Fact]
    public async Task Partners_AreListed_AndEachPartnersPromptIsSavedAndRead()
    {
        var partners = await host.Http.GetFromJsonAsync<JsonElement>("/api/partners");
        Assert.Equal("P1", Assert.Single(partners.GetProperty("partners").EnumerateArray()).GetProperty("partnerId").GetString());
        var first = await host.PutAsync("/api/partners/P1/prompt", new { text = "丁寧な言葉で" });
        Assert.Equal(200, first.Status);
        Assert.Equal(200, (await host.PutAsync("/api/partners/P1/prompt", new { text = "短く" })).Status);
        var prompt = await host.Http.GetFromJsonAsync<JsonElement>("/api/partners/P1/prompt");
        Assert.Equal("短く", prompt.GetProperty("text").GetString());
        Assert.Equal(first.Body.GetProperty("version").GetInt32() + 1, prompt.GetProperty("version").GetInt32());
        Assert.Equal(404, (await host.PutAsync("/api/partners/NOPE/prompt", new { text = "x" })).Status);
    }

    [Fact]
    public async Task PeerRegistration_TakesOnlyTheCompanysTestAddresses()
    {
        var ok = await host.PostAsync("/api/test-peers", new { peerEmail = "peer@example.invalid" });
        Assert.Equal(200, ok.Status);
        Assert.Equal("peer@example.invalid", Assert.Single(ok.Body.GetProperty("peers").EnumerateArray()).GetProperty("peerEmail").GetString());
        Assert.Equal(400, (await host.PostAsync("/api/test-peers", new { peerEmail = "someone@other.example" })).Status);
        var ended = await host.PostAsync("/api/test-peers/end", null);
        Assert.False(ended.Body.GetProperty("active").GetBoolean());
    }

    [Fact]
    public async Task Improvement_IsSentToTheCentralServer_AndListedBack()
    {
        var operation = Guid.NewGuid().ToString();
        var sent = await host.PostAsync("/api/improvements", new { operationId = operation, screenId = "SCR-A10-001", category = "要望", message = "一覧を速く" });
        Assert.Equal(200, sent.Status);
        Assert.Equal("Open", sent.Body.GetProperty("status").GetString());
        var own = await host.Http.GetFromJsonAsync<JsonElement[]>("/api/improvements");
        Assert.Single(own!, x => x.GetProperty("operationId").GetString() == operation);
        Assert.Equal(400, (await host.PostAsync("/api/improvements", new { operationId = "x", screenId = "S", category = "c", message = "m" })).Status);
    }

    [Fact]
    public async Task Communications_AreListed_AndSyncRunsOnTheSyntheticMailbox()
    {
        Assert.Empty((await host.Http.GetFromJsonAsync<JsonElement[]>("/api/communications"))!);
        var sync = await host.PostAsync("/api/communications/sync", null);
        Assert.Equal(200, sync.Status);
        Assert.Equal("synthetic", sync.Body.GetProperty("source").GetString());
    }

    [Fact]
    public async Task ProjectIntake_IsCreatedOncePerCaseVersion_AndReadBack()
    {
        var item = await host.ImportAsync("m7@example.invalid");
        var id = item.GetProperty("caseId").GetString();
        var created = await host.PostAsync($"/api/cases/{id}/project-intake", new { partnerId = "" });
        Assert.Equal(201, created.Status);
        Assert.Equal(409, (await host.PostAsync($"/api/cases/{id}/project-intake", new { partnerId = "" })).Status);
        var listed = await host.Http.GetFromJsonAsync<JsonElement[]>($"/api/cases/{id}/project-intake");
        Assert.Equal(created.Body.GetProperty("intakeId").GetString(), Assert.Single(listed!).GetProperty("intakeId").GetString());
        // The same request as 010 reads it from the data root (010 calls it NwsProjectIntake.ListPending).
        Assert.Contains(AltaRo.NwsProjectIntake.ListPending(host.DataRoot),
            x => x.IntakeId.ToString() == created.Body.GetProperty("intakeId").GetString());
    }
}
