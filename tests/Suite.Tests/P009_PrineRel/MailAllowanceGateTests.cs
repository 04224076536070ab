/*
 * Tests MailAllowanceGate in three parts: the decision made from a record string, the process gate
 * that reads a record file under a local app-data root, and which method-and-path pairs count as
 * start routes. The gate takes an enforce flag, a record reader and a clock. The tests can
 * therefore pass fixed strings and a fixed time instead of using files.
 */
using PrineRel;

namespace Suite.Tests.P009_PrineRel;

/// <summary>The usage allowance that the start routes, the quick reply and the sync worker rest on.</summary>
public class MailAllowanceGateTests
{
    /// <summary>
    /// The fixed clock is 2026-12-01 09:00 UTC, so a record valid until 12-31 is live and one valid
    /// until 11-30 has expired.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds an enforced gate that returns the given record text as read and the fixed time as
    /// now.
    /// </summary>
    private static MailAllowanceGate.Decision Decide(string? record)
        => new MailAllowanceGate(true, () => record, () => Now).Decide();

    [Fact]
    public void EnforcedGate_AllowsOnlyAValidAllowedRecord_AndRefusesEverythingElse()
    {
        Assert.Equal(MailAllowanceGate.Decision.Allowed, Decide("""{"state":"allowed","validUntilUtc":"2026-12-31T00:00:00Z"}"""));
        Assert.Equal(MailAllowanceGate.Decision.NotConfirmed, Decide(null));
        Assert.Equal(MailAllowanceGate.Decision.NotConfirmed, Decide("not json"));
        // An allowed state without validUntilUtc is not enough. Only a record that states an
        // expiry can allow.
        Assert.Equal(MailAllowanceGate.Decision.NotConfirmed, Decide("""{"state":"allowed"}"""));
        Assert.Equal(MailAllowanceGate.Decision.NotConfirmed, Decide("""{"state":"allowed","validUntilUtc":"2026-11-30T00:00:00Z"}"""));
        Assert.Equal(MailAllowanceGate.Decision.UsedUp, Decide("""{"state":"used-up","validUntilUtc":"2026-12-31T00:00:00Z"}"""));
        // A reader that throws is treated as "not confirmed", and the exception does not reach the
        // caller.
        Assert.Equal(MailAllowanceGate.Decision.NotConfirmed,
            new MailAllowanceGate(true, () => throw new IOException("share gone"), () => Now).Decide());
        Assert.NotEqual("", MailAllowanceGate.TextFor(MailAllowanceGate.Decision.NotConfirmed));
    }

    [Fact]
    public void ProcessGate_ReadsOnlyTheUsersOwnRecord_AndNoSettingPassesIt()
    {
        var localAppData = Path.Combine(Path.GetTempPath(), "a09-gate-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The settings lookup answers "1" for any name, and the gate still refuses while no
            // record file exists.
            var gate = MailAllowanceGate.ForProcess(_ => "1", localAppData);
            Assert.False(gate.MayStartNewWork());
            // The record is written into the folder that the process gate reads under the given
            // app-data root.
            var folder = Path.Combine(localAppData, "IXVOFEN", "A09_AIメール");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, MailAllowanceGate.FileName),
                $$"""{"state":"allowed","validUntilUtc":"{{DateTimeOffset.UtcNow.AddDays(1):O}}"}""");
            // The same gate instance now passes, so it reads the file on each call and not once at
            // construction.
            Assert.True(gate.MayStartNewWork());
        }
        finally { Directory.Delete(localAppData, true); }
    }

    [Fact]
    public void StartRoutes_AreThePostsThatStartMailOrAiWork()
    {
        Assert.True(MailAllowanceGate.IsStartRoute("POST", "/api/cases/case-1/ai-draft"));
        Assert.True(MailAllowanceGate.IsStartRoute("POST", "/api/cases/case-1/send"));
        Assert.True(MailAllowanceGate.IsStartRoute("POST", "/api/new-mail/drafts/d1/send-confirmation"));
        Assert.True(MailAllowanceGate.IsStartRoute("POST", "/api/import-eml"));
        Assert.True(MailAllowanceGate.IsStartRoute("POST", "/api/outlook/import-test-peer"));
        Assert.False(MailAllowanceGate.IsStartRoute("GET", "/api/cases"));
        // Saving or deleting a draft is a POST but starts no mail or AI work, so it is not gated.
        Assert.False(MailAllowanceGate.IsStartRoute("POST", "/api/cases/case-1/draft"));
        Assert.False(MailAllowanceGate.IsStartRoute("POST", "/api/cases/case-1/delete"));
        Assert.False(MailAllowanceGate.IsStartRoute("GET", "/health"));
    }
}
