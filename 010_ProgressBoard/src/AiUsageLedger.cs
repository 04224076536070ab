/*
 * Keeps a per-board AI usage ledger as JSON in the board's extension data and sums it per user.
 * Callers load it with Read(board), add entries with TryRecord, which changes only the in-memory
 * ledger, then store it with Write. The snapshot Read limits rows to the caller's tenant and, for
 * non-administrators, to the caller's own user.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ProgressBoard
{
    public sealed record AiUsageByUser(int UserId, long InputChars, long OutputChars, int Requests);

    public sealed record AiUsageSnapshot(IReadOnlyList<AiUsageByUser> ByUser, long TotalInputChars, long TotalOutputChars);

    public static class AiUsageLedgerService
    {
        public const string ExtensionKey = "NWS_AI利用量_v1";

        public static AiUsageLedger Read(BoardData board) => BoardExtensionState.ReadExtension<AiUsageLedger>(board, ExtensionKey);

        public static void Write(BoardData board, AiUsageLedger ledger) => BoardExtensionState.WriteExtension(board, ExtensionKey, ledger);

        public static bool TryRecord(AiUsageLedger ledger, AiUsageRecordCommand command, out string error)
        {
            ArgumentNullException.ThrowIfNull(ledger);
            ArgumentNullException.ThrowIfNull(command);
            // A repeated OperationId returns success before any validation, so a resend counts
            // once even if its other fields differ or are invalid; the check scans every metric.
            if (ledger.Metrics.Any(x => x.OperationId == command.OperationId))
            {
                error = ""; return true; // 再送要求の二集計防止
            }
            string tenant = (command.TenantId ?? "").Trim();
            string capability = (command.Capability ?? "").Trim();
            // Null tenant or capability become empty after trimming and fail here; zero character
            // counts are allowed, negative ones are not.
            if (tenant.Length == 0 || capability.Length == 0 || command.UserId <= 0
                || command.InputChars < 0 || command.OutputChars < 0 || command.OperationId == Guid.Empty)
            {
                error = "AI利用量の識別子または量が不正です。"; return false;
            }
            ledger.Metrics.Add(new AiUsageMetric
            {
                OperationId = command.OperationId,
                TenantId = tenant,
                UserId = command.UserId,
                Capability = capability,
                InputChars = command.InputChars,
                OutputChars = command.OutputChars
            });
            error = ""; return true;
        }

        public static AiUsageSnapshot Read(AiUsageLedger ledger, AiUsageReadAccess access)
        {
            ArgumentNullException.ThrowIfNull(ledger);
            ArgumentNullException.ThrowIfNull(access);
            // Example: two metrics for user 3 in the caller's tenant, (100 in, 20 out) and (50,
            // 10), give one row (3, 150, 30, 2); rows are sorted by user id.
            List<AiUsageByUser> byUser = ledger.Metrics
                .Where(x => x.TenantId == access.TenantId && (access.IsAdministrator || x.UserId == access.UserId))
                .GroupBy(x => x.UserId).OrderBy(x => x.Key)
                .Select(x => new AiUsageByUser(x.Key, x.Sum(y => y.InputChars), x.Sum(y => y.OutputChars), x.Count()))
                .ToList();
            // Totals cover only the visible rows, so a non-administrator's totals equal their own
            // row.
            return new AiUsageSnapshot(byUser, byUser.Sum(x => x.InputChars), byUser.Sum(x => x.OutputChars));
        }
    }
}
