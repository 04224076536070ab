/*
 * Exception carrying a code string beside the message handed to the base Exception; both are set
 * once at construction.
 */
using System;

namespace ProgressBoard.Application.Migration;
public sealed class LegacyMigrationPlanningException:Exception
{ public LegacyMigrationPlanningException(string code,
        string safeMessage):base(safeMessage)
  { Code=code; }
  public string Code { get; }
}
