/*
 * Creates a new project from intake fields and records it through a creation coordinator, which
 * also appends it to the board data file. CreateAsync checks the signed-in user, fills in defaults
 * and validates the basic info. It then derives the authority and key folders under the local user
 * data root and hands AppendAndSaveAsync to the coordinator as its save step. Every failure,
 * including a thrown exception, comes back as a false result with a message and an empty project
 * id.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ProgressBoard.Application.Folder;

namespace ProgressBoard.Infrastructure.Project;

public static class ProjectIntakeProjectCreation
{
    public static async Task<(bool Ok, string Message, Guid ProjectId)> CreateAsync(
        string title,
        string summary,
        string partnerCode,
        string requestedBy,
        CancellationToken ct = default)
    {
        try
        {
            // A missing user or an id of zero or less stops the import before anything is built or
            // written.
            var userId = App.User?.Id ?? 0;
            if (userId <= 0)
                return (false, "ログイン利用者IDを確認できないため取込できません。", Guid.Empty);

            var p = new ProjectData { ProjectId = Guid.NewGuid() };
            p.Name = string.IsNullOrWhiteSpace(title) ? "（件名なし）" : title.Trim();
            p.Kind = "その他";
            p.PartnerCode = partnerCode ?? "";
            // The due date defaults to one calendar month after today and is stored as a
            // yyyy-MM-dd string.
            p.EndDate = DateOnly.FromDateTime(DateTime.Today.AddMonths(1)).ToString("yyyy-MM-dd");
            p.Creator = MainWindow.CurrentPerson;
            if (!string.IsNullOrWhiteSpace(requestedBy))
                p.Specifications.Add("A09の依頼者：" + requestedBy.Trim());
            p.BasicInfo = new BasicInfoData
            {
                ProjectId = p.ProjectId,
                BasicInfoId = Guid.NewGuid(),
                CreatorUserId = userId,
                Summary = string.IsNullOrWhiteSpace(summary) ? "" : summary.Trim()
            };
            // A non-null result is the validation error text, and it is returned as the failure
            // message.
            var bi = ProgressDataService.ValidateBasicInfo(p, true);
            if (bi is not null)
                return (false, bi, Guid.Empty);

            var dataPath = MainWindow.FindDataPath();
            var region = Path.GetDirectoryName(dataPath) ?? ".";
            // Authority data is kept per tenant, in a folder named by the central session's tenant
            // id without dashes, or in local when there is no session.
            var authorityRoot = Path.Combine(A03LocalUserData.Root(), "NWS", "ProjectManagement", "authority",
                App.BrokerLogin?.CentralSession?.TenantId.ToString("N") ?? "local");
            var keyRoot = Path.Combine(A03LocalUserData.Root(), "NWS", "ProjectManagement", "keys");
            var coordinator = new ProjectGuiCreationCoordinator(
                NewProjectActorContexts.Current,
                authorityRoot,
                keyRoot);
            var ok = await coordinator.SaveAsync(region, p, candidate => AppendAndSaveAsync(dataPath, candidate), ct);
            return ok
                ? (true, "", p.ProjectId)
                : (false, string.IsNullOrWhiteSpace(coordinator.LastFailureMessage)
                    ? "登録できませんでした。台帳は変更していません。"
                    : coordinator.LastFailureMessage, Guid.Empty);
        }
        catch (Exception ex)
        {
            return (false, ex.Message, Guid.Empty);
        }
    }

    /// <summary>
    /// Loads the board, adds the project and saves. On a DataFileChangedException it reloads once
    /// and treats an already present project id as success, so a repeated save adds no duplicate;
    /// otherwise it adds the project and saves again. Any other failure returns false.
    /// </summary>
    private static async Task<bool> AppendAndSaveAsync(string dataPath, ProjectData p)
    {
        var service = new ProgressDataService();
        BoardData board;
        try { board = service.Load(dataPath); }
        catch { return false; }
        board.Projects.Add(p);
        try
        {
            await service.SaveAsync(dataPath, board);
            return true;
        }
        catch (DataFileChangedException)
        {
            try
            {
                board = service.Load(dataPath);
                if (board.Projects.Any(x => x.ProjectId == p.ProjectId))
                    return true;
                board.Projects.Add(p);
                await service.SaveAsync(dataPath, board);
                return true;
            }
            catch { return false; }
        }
        catch { return false; }
    }

}
