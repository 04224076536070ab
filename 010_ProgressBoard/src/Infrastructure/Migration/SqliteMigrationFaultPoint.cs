using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Master;
using ProgressBoard.Domain.Migration;
using ProgressBoard.Domain.Project;
using ProgressBoard.Domain.Tasks;

namespace ProgressBoard.Infrastructure.Migration;

/// <summary>
/// Names points in a SQLite migration, from after claim through after commit, before the response;
/// None comes first as the default.
/// </summary>
public enum SqliteMigrationFaultPoint
{
    None,
    AfterClaim,
    AfterVersions,
    AfterRows,
    AfterCommitBeforeResponse
}
