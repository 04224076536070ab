/*
 * Defines the project authority database schema and creates it in one step. The DDL sets up
 * tenant-scoped tables for projects, members, basic info and its ACL, a commit ledger, creation
 * reservations, master and customer authority records, operation receipts and audit events, plus
 * list and lookup indexes. Ensure runs that DDL and checks the stored schema version inside one
 * serializable transaction, so a caller sees either a checked schema or no change.
 */
using System.Data;
using Microsoft.Data.Sqlite;
namespace ProgressBoard.Infrastructure.Project;
public static class SqliteProjectAuthoritySchema
{
 /// <summary>
 /// Must match the version row the DDL seeds; Ensure rejects any other stored value.
 /// </summary>
 public const long CurrentVersion = 1;
 /// <summary>
 /// Every statement is CREATE IF NOT EXISTS or INSERT OR IGNORE, so the script can run on each
 /// open, and an existing version row is never overwritten. Composite tenant keys keep tenants
 /// apart, and child tables reference their parents through those same keys. CHECK clauses limit
 /// importance to S to D, priority to 1 to 3 or null, status to Active or Inactive, versions to
 /// positive values and names to non-blank text. Operation ids are unique per tenant in the ledger,
 /// reservation and receipt tables.
 /// </summary>
 private const string Ddl = """
PRAGMA foreign_keys=ON;
CREATE TABLE IF NOT EXISTS project_schema_meta(
  schema_name TEXT NOT NULL PRIMARY KEY,
  schema_version INTEGER NOT NULL CHECK(schema_version > 0));
INSERT OR IGNORE INTO project_schema_meta VALUES('nws/project-authority',1);

CREATE TABLE IF NOT EXISTS project(
  tenant_id TEXT NOT NULL,
  project_id TEXT NOT NULL,
  project_number TEXT NOT NULL,
  name TEXT NOT NULL CHECK(length(trim(name)) > 0),
  summary TEXT NOT NULL DEFAULT '',
  importance TEXT NOT NULL CHECK(importance IN ('S','A','B','C','D')),
  priority INTEGER CHECK(priority IS NULL OR priority BETWEEN 1 AND 3),
  partner_id TEXT,
  due_at_utc TEXT,
  time_zone_id TEXT NOT NULL,
  version INTEGER NOT NULL CHECK(version > 0),
  status TEXT NOT NULL CHECK(status IN ('Active','Inactive')),
  created_at_utc TEXT NOT NULL, created_by TEXT NOT NULL,
  updated_at_utc TEXT NOT NULL, updated_by TEXT NOT NULL,
  PRIMARY KEY(tenant_id,project_id),
  UNIQUE(tenant_id,project_number));

CREATE TABLE IF NOT EXISTS project_member(
  tenant_id TEXT NOT NULL, project_id TEXT NOT NULL, user_id TEXT NOT NULL,
  project_role TEXT NOT NULL, scope TEXT NOT NULL,
  version INTEGER NOT NULL CHECK(version > 0),
  status TEXT NOT NULL CHECK(status IN ('Active','Inactive')),
  created_at_utc TEXT NOT NULL, created_by TEXT NOT NULL,
  updated_at_utc TEXT NOT NULL, updated_by TEXT NOT NULL,
  PRIMARY KEY(tenant_id,project_id,user_id),
  FOREIGN KEY(tenant_id,project_id) REFERENCES project(tenant_id,project_id));

CREATE TABLE IF NOT EXISTS project_basic_info(
  tenant_id TEXT NOT NULL, project_id TEXT NOT NULL, basic_info_id TEXT NOT NULL,
  creator_user_id TEXT NOT NULL, customer_authority_id TEXT NOT NULL,
  master_item_id TEXT NOT NULL, master_version INTEGER NOT NULL CHECK(master_version > 0),
  planned_start_date TEXT NOT NULL, planned_end_date TEXT NOT NULL,
  created_at_utc TEXT NOT NULL, version INTEGER NOT NULL CHECK(version > 0),
  aggregate_fingerprint TEXT NOT NULL,
  PRIMARY KEY(tenant_id,project_id,basic_info_id),
  FOREIGN KEY(tenant_id,project_id) REFERENCES project(tenant_id,project_id));

CREATE TABLE IF NOT EXISTS project_acl(
  tenant_id TEXT NOT NULL, project_id TEXT NOT NULL, basic_info_id TEXT NOT NULL,
  user_id TEXT NOT NULL, capability_code TEXT NOT NULL,
  PRIMARY KEY(tenant_id,project_id,basic_info_id,user_id,capability_code),
  FOREIGN KEY(tenant_id,project_id,basic_info_id)
    REFERENCES project_basic_info(tenant_id,project_id,basic_info_id));

CREATE TABLE IF NOT EXISTS project_commit_ledger(
  commit_sequence INTEGER PRIMARY KEY AUTOINCREMENT,
  tenant_id TEXT NOT NULL, operation_id TEXT NOT NULL, command_code TEXT NOT NULL,
  actor_user_id TEXT NOT NULL, project_id TEXT NOT NULL, basic_info_id TEXT NOT NULL,
  aggregate_fingerprint TEXT NOT NULL, committed_at_utc TEXT NOT NULL,
  UNIQUE(tenant_id,operation_id));

CREATE TABLE IF NOT EXISTS project_creation_reservation(
  tenant_id TEXT NOT NULL, operation_id TEXT NOT NULL, actor_user_id TEXT NOT NULL,
  command_code TEXT NOT NULL, intent_fingerprint TEXT NOT NULL,
  project_id TEXT NOT NULL, basic_info_id TEXT NOT NULL, created_at_utc TEXT NOT NULL,
  completion_outcome TEXT, completion_fingerprint TEXT,
  PRIMARY KEY(tenant_id,operation_id));

CREATE TABLE IF NOT EXISTS project_master_authority(
  tenant_id TEXT NOT NULL, master_item_id TEXT NOT NULL,
  version INTEGER NOT NULL CHECK(version > 0), fingerprint TEXT NOT NULL,
  status TEXT NOT NULL CHECK(status IN ('Active','Inactive')),
  updated_at_utc TEXT NOT NULL,
  PRIMARY KEY(tenant_id,master_item_id));

CREATE TABLE IF NOT EXISTS project_customer_authority(
  tenant_id TEXT NOT NULL, customer_authority_id TEXT NOT NULL,
  version INTEGER NOT NULL CHECK(version > 0), fingerprint TEXT NOT NULL,
  status TEXT NOT NULL CHECK(status IN ('Active','Inactive')),
  updated_at_utc TEXT NOT NULL,
  PRIMARY KEY(tenant_id,customer_authority_id));

CREATE TABLE IF NOT EXISTS project_operation_receipt(
  tenant_id TEXT NOT NULL, operation_id TEXT NOT NULL, payload_hash TEXT NOT NULL,
  result_code TEXT NOT NULL, target_id TEXT NOT NULL, result_version INTEGER NOT NULL,
  committed_at_utc TEXT NOT NULL,
  PRIMARY KEY(tenant_id,operation_id));

CREATE TABLE IF NOT EXISTS project_audit_event(
  tenant_id TEXT NOT NULL, audit_id TEXT NOT NULL, actor_fingerprint TEXT NOT NULL,
  action TEXT NOT NULL, target_id TEXT NOT NULL, result TEXT NOT NULL,
  target_version INTEGER NOT NULL, occurred_at_utc TEXT NOT NULL,
  PRIMARY KEY(tenant_id,audit_id));

CREATE INDEX IF NOT EXISTS ix_project_list
  ON project(tenant_id,status,importance,priority,due_at_utc);
CREATE INDEX IF NOT EXISTS ix_project_member_active
  ON project_member(tenant_id,user_id,status);
CREATE INDEX IF NOT EXISTS ix_project_audit_target
  ON project_audit_event(tenant_id,target_id,occurred_at_utc);
CREATE INDEX IF NOT EXISTS ix_project_basic_info_scope
  ON project_basic_info(tenant_id,project_id,basic_info_id);
CREATE INDEX IF NOT EXISTS ix_project_master_authority_active
  ON project_master_authority(tenant_id,status,master_item_id);
CREATE INDEX IF NOT EXISTS ix_project_customer_authority_active
  ON project_customer_authority(tenant_id,status,customer_authority_id);
""";
 /// <summary>
 /// Needs an already open connection; it does not open one itself.
 /// </summary>
 public static void Ensure(SqliteConnection connection)
 {
  ArgumentNullException.ThrowIfNull(connection);
  if(connection.State!=ConnectionState.Open)throw new InvalidOperationException("DB接続が開かれていません。");
  // Serializable isolation keeps the DDL and the version check as one unit, so a rejected version
  // rolls back any tables created in this call.
  using var tx=connection.BeginTransaction(IsolationLevel.Serializable);
  try
  {
   // The whole multi-statement script runs through a single ExecuteNonQuery.
   using var c=connection.CreateCommand();c.Transaction=tx;c.CommandText=Ddl;c.ExecuteNonQuery();
   c.CommandText="SELECT schema_version FROM project_schema_meta WHERE schema_name='nws/project-authority'";
   // A missing row gives null, which Convert.ToInt64 turns into 0, so it is rejected like a wrong
   // version; a database seeded with version 2 would likewise throw here.
   var v=Convert.ToInt64(c.ExecuteScalar());
   if(v!=CurrentVersion)throw new InvalidOperationException($"未対応のプロジェクトDB版です: {v}");
   tx.Commit();
  }catch{tx.Rollback();throw;}
 }
}
