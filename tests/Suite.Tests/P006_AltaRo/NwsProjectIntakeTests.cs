/*
 * Checks the project-intake store in a temp folder. A request from one app is created once per
 * source case and version, listed as pending, then imported or rejected. Both steps are guarded by
 * the RowVersion read with the list. A stale or wrong version gives Conflict instead of an
 * overwrite. An empty root, or a root that is a file, throws ProjectIntakeUnavailableException.
 */
using AltaRo;

namespace Suite.Tests.P006_AltaRo;

public class NwsProjectIntakeTests
{
    /// <summary>
    /// Only the version varies between the requests here, so the same version for the same case is
    /// a duplicate.
    /// </summary>
    private static ProjectIntakeCreateRequest Request(string version) =>
        new("A09", "case-1", version, "見積のご依頼", "AIメールの案件です。", null, "suzuki");

    [Fact]
    public void ARequestCreatedBy009_IsListedPendingFor010_AndImportedOnce()
    {
        var root = Directory.CreateTempSubdirectory("intake-").FullName;
        try
        {
            var created = NwsProjectIntake.Create(root, Request("2026-12-01T00:00:00Z"));
            Assert.Equal(ProjectIntakeOutcome.Created, created.Outcome);
            // Creating again with the same case and version gives AlreadyExists, and the case
            // still lists one request.
            Assert.Equal(ProjectIntakeOutcome.AlreadyExists, NwsProjectIntake.Create(root, Request("2026-12-01T00:00:00Z")).Outcome);
            Assert.Single(NwsProjectIntake.ListBySourceCase(root, "A09", "case-1"));

            var pending = Assert.Single(NwsProjectIntake.ListPending(root));
            Assert.Equal(created.Record.IntakeId, pending.IntakeId);

            // MarkImported needs the RowVersion read with the pending list. On success it stores
            // the project id and takes the request off the pending list.
            var imported = NwsProjectIntake.MarkImported(root, pending.IntakeId, pending.RowVersion, "p-1", "admin");
            Assert.Equal(ProjectIntakeOutcome.Imported, imported.Outcome);
            Assert.Equal(ProjectIntakeStatus.Imported, imported.Record.Status);
            Assert.Equal("p-1", imported.Record.ImportedProjectId);
            Assert.Empty(NwsProjectIntake.ListPending(root));

            // A second import with the version read before is a conflict, not an overwrite.
            Assert.Equal(ProjectIntakeOutcome.Conflict,
                NwsProjectIntake.MarkImported(root, pending.IntakeId, pending.RowVersion, "p-2", "other").Outcome);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void Rejecting_NeedsTheVersionReadWithTheList_AndAnUnknownRequestIsNotFound()
    {
        var root = Directory.CreateTempSubdirectory("intake-").FullName;
        try
        {
            var record = NwsProjectIntake.Create(root, Request("v1")).Record;
            // RowVersion plus one does not match, so the result is Conflict. The matching version
            // then rejects the request.
            Assert.Equal(ProjectIntakeOutcome.Conflict, NwsProjectIntake.MarkRejected(root, record.IntakeId, record.RowVersion + 1, "admin").Outcome);
            Assert.Equal(ProjectIntakeOutcome.Rejected, NwsProjectIntake.MarkRejected(root, record.IntakeId, record.RowVersion, "admin").Outcome);
            // A Guid the store never issued is NotFound, whatever version is given.
            Assert.Equal(ProjectIntakeOutcome.NotFound, NwsProjectIntake.MarkRejected(root, Guid.NewGuid(), 1, "admin").Outcome);
            // A new version of the same case is a new request.
            Assert.Equal(ProjectIntakeOutcome.Created, NwsProjectIntake.Create(root, Request("v2")).Outcome);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void AnUnreachableOrMissingRoot_IsReportedAsUnavailable()
    {
        // An empty root is reported as unavailable, and so is a path naming a file.
        Assert.Throws<ProjectIntakeUnavailableException>(() => NwsProjectIntake.ListPending(""));
        var file = Path.GetTempFileName();
        try { Assert.Throws<ProjectIntakeUnavailableException>(() => NwsProjectIntake.ListPending(file)); }
        finally { File.Delete(file); }
    }
}
