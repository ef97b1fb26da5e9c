/*
 * Writes candidate account batches and their workflow records to a relational database, with each
 * public call committed as one transaction. Each public method builds an ordered list of SQL
 * statements with named parameters from its domain objects, reusing shared builders for workflow
 * instances, workflow actions, batch status and audit entries. It then passes the list to a single
 * executor. The executor opens a connection, runs the statements in list order on one transaction,
 * and commits, or rolls back and rethrows. Creating a batch, processing it and completing it
 * differ only in which statements they put in the list.
 */
using System.Data.Common;
using Brilelin.Infrastructure.Data;

namespace Brilelin.Infrastructure.Administration;

/// <summary>
/// Every public method builds its full statement list before any connection is opened, so an
/// exception while building, such as a bad index in CompleteAsync, touches no data.
/// </summary>
internal sealed class AdminAccountBatchRepository {
  /// <summary>
  /// Each transaction opens its own connection from this factory and disposes it at the end, so no
  /// connection is held between calls.
  /// </summary>
  private readonly IRelationalConnectionFactory ConnectionFactory;

  public AdminAccountBatchRepository(IRelationalConnectionFactory connectionFactory) {
    ConnectionFactory = connectionFactory;
  }

  /// <summary>
  /// Inserts the batch, one row per item, the workflow instance, its first action and an audit
  /// entry, all in one transaction.
  /// </summary>
  public Task CreateAsync(AccountBatch batch, IReadOnlyList<AccountBatchItem> items, AccountWorkflowInstance instance, AccountWorkflowAction action, AdminAuditEntry audit, CancellationToken cancellationToken) {
    // The batch row is written first and the instance before its action, so any row that carries
    // another row's id is written after that row.
    List<SqlOperation> operations = [
      new AdminAccountBatchRepository.SqlOperation("INSERT INTO candidate_account_batches (id, school_id, requested_by, status, review_note, created_at, reviewed_at)\nVALUES (@id, @schoolId, @requestedBy, @status, @reviewNote, @createdAt, @reviewedAt)", [
        new AdminAccountBatchRepository.SqlParameterValue("@id", batch.Id),
        new AdminAccountBatchRepository.SqlParameterValue("@schoolId", batch.SchoolId),
        new AdminAccountBatchRepository.SqlParameterValue("@requestedBy", batch.RequestedBy),
        new AdminAccountBatchRepository.SqlParameterValue("@status", batch.Status),
        new AdminAccountBatchRepository.SqlParameterValue("@reviewNote", Optional(batch.ReviewNote!)),
        new AdminAccountBatchRepository.SqlParameterValue("@createdAt", batch.CreatedAt),
        new AdminAccountBatchRepository.SqlParameterValue("@reviewedAt", batch.ReviewedAt)
      ])
    ];
    // Each item becomes its own INSERT statement. An empty items list adds no statements, and the
    // batch is still saved.
    operations.AddRange(items.Select(item => new AdminAccountBatchRepository.SqlOperation("INSERT INTO candidate_account_batch_items (id, batch_id, class_id, position, candidate_number, initial_password, user_id, created_at)\nVALUES (@id, @batchId, @classId, @position, @candidateNumber, @initialPassword, @userId, @createdAt)", [
      new AdminAccountBatchRepository.SqlParameterValue("@id", item.Id),
      new AdminAccountBatchRepository.SqlParameterValue("@batchId", item.BatchId),
      new AdminAccountBatchRepository.SqlParameterValue("@classId", item.ClassId),
      new AdminAccountBatchRepository.SqlParameterValue("@position", item.Position),
      new AdminAccountBatchRepository.SqlParameterValue("@candidateNumber", Optional(item.CandidateNumber!)),
      new AdminAccountBatchRepository.SqlParameterValue("@initialPassword", Optional(item.InitialPassword!)),
      new AdminAccountBatchRepository.SqlParameterValue("@userId", item.UserId),
      new AdminAccountBatchRepository.SqlParameterValue("@createdAt", item.CreatedAt)
    ])));
    operations.Add(InsertInstance(instance));
    operations.Add(InsertAction(action));
    operations.Add(InsertAudit(audit));
    return ExecuteTransactionAsync(operations, cancellationToken);
  }

  /// <summary>
  /// Moves an existing batch through its workflow by updating the instance, logging the action,
  /// updating the batch status and note, and auditing, all inside one transaction.
  /// </summary>
  public Task ProcessAsync(AccountBatch batch, AccountWorkflowInstance instance, AccountWorkflowAction action, AdminAuditEntry audit, CancellationToken cancellationToken) => ExecuteTransactionAsync(new AdminAccountBatchRepository.SqlOperation[] {
      UpdateInstance(instance),
      InsertAction(action),
      UpdateBatch(batch),
      InsertAudit(audit)
    }, cancellationToken);

  /// <summary>
  /// Finishes a batch by creating a user and a candidate profile for each generated candidate, and
  /// by writing the final account details back onto the matching batch item.
  /// </summary>
  public Task CompleteAsync(AccountBatch batch, IReadOnlyList<AccountBatchItem> items, IReadOnlyList<GeneratedBatchCandidate> candidates, AccountWorkflowInstance instance, AccountWorkflowAction action, AdminAuditEntry audit, CancellationToken cancellationToken) {
    List<SqlOperation> operations = new List<SqlOperation> {
      UpdateInstance(instance),
      InsertAction(action),
      UpdateBatch(batch)
    };
    // Candidates and items are paired by index. Items must have at least candidates.Count entries,
    // or the indexer throws while the list is being built. Items past that count are left
    // unchanged.
    for (int i = 0; i < candidates.Count; i += 1) {
      GeneratedBatchCandidate created = candidates[i];
      AccountBatchItem item = items[i];
      // The username is set to the candidate number. The role, active flag and
      // must-change-password flag are fixed in the SQL, so every account created here starts
      // active and must change its password at first login.
      operations.Add(new AdminAccountBatchRepository.SqlOperation("INSERT INTO users (\n  id, username, candidate_number, password_hash, role, admin_level, school_id, class_id, active,\n  must_change_password, archived_at, archived_by, display_name, created_at\n) VALUES (\n  @id, @username, @candidateNumber, @passwordHash, 'candidate', NULL, @schoolId, @classId, 1,\n  1, NULL, NULL, @displayName, @createdAt\n)", [
        new AdminAccountBatchRepository.SqlParameterValue("@id", created.UserId),
        new AdminAccountBatchRepository.SqlParameterValue("@username", created.CandidateNumber),
        new AdminAccountBatchRepository.SqlParameterValue("@candidateNumber", created.CandidateNumber),
        new AdminAccountBatchRepository.SqlParameterValue("@passwordHash", created.PasswordHash),
        new AdminAccountBatchRepository.SqlParameterValue("@schoolId", created.SchoolId),
        new AdminAccountBatchRepository.SqlParameterValue("@classId", created.ClassId),
        new AdminAccountBatchRepository.SqlParameterValue("@displayName", created.DisplayName),
        new AdminAccountBatchRepository.SqlParameterValue("@createdAt", created.CreatedAt)
      ]));
      // The id number gets a placeholder made from "PENDING-" and the user id, so each profile row
      // gets a distinct value. The profile starts incomplete, with status 'pending' and an empty
      // phone.
      operations.Add(new SqlOperation("INSERT INTO candidate_profiles (\n  id, user_id, name, gender, id_number, phone, email, school, grade, school_id, class_id,\n  province_code, province_name, city_code, city_name, district_code, district_name, address,\n  emergency_contact, emergency_phone, native_place, birth_date, ethnicity, postal_code, guardian_name,\n  guardian_phone, profile_completed, status, review_note, reviewed_at, reviewer_id, updated_at\n) VALUES (\n  @id, @userId, @name, NULL, @idNumber, '', NULL, @school, @grade, @schoolId, @classId,\n  NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL,\n  NULL, 0, 'pending', NULL, NULL, NULL, @updatedAt\n)", [
        new SqlParameterValue("@id", created.ProfileId),
        new SqlParameterValue("@userId", created.UserId),
        new SqlParameterValue("@name", created.DisplayName),
        new SqlParameterValue("@idNumber", "PENDING-" + created.UserId),
        new SqlParameterValue("@school", created.SchoolName),
        new SqlParameterValue("@grade", created.ClassName),
        new SqlParameterValue("@schoolId", created.SchoolId),
        new SqlParameterValue("@classId", created.ClassId),
        new SqlParameterValue("@updatedAt", created.UpdatedAt)
      ]));
      // The values come from items[i], not from the generated candidate, so the caller must
      // already have set the item's number, password, user id and time to match the created
      // account.
      operations.Add(new SqlOperation("UPDATE candidate_account_batch_items SET candidate_number = @candidateNumber,\n  initial_password = @initialPassword, user_id = @userId, created_at = @createdAt WHERE id = @id", [
        new SqlParameterValue("@candidateNumber", item.CandidateNumber!),
        new SqlParameterValue("@initialPassword", item.InitialPassword!),
        new SqlParameterValue("@userId", item.UserId!),
        new SqlParameterValue("@createdAt", item.CreatedAt!),
        new SqlParameterValue("@id", item.Id)
      ]));
    }
    // The audit entry is the last statement, so it commits only together with every account above
    // it.
    operations.Add(InsertAudit(audit));
    return ExecuteTransactionAsync(operations, cancellationToken);
  }

  /// <summary>
  /// The statements run one at a time, in list order, on a single connection and transaction. If
  /// any statement or the commit throws, the transaction is rolled back and the original exception
  /// is rethrown.
  /// </summary>
  private async Task ExecuteTransactionAsync(IReadOnlyList<SqlOperation> operations, CancellationToken cancellationToken) {
    await using DbConnection connection = await ConnectionFactory.OpenAsync(cancellationToken);
    await using DbTransaction transaction = await connection.BeginTransactionAsync(cancellationToken);

    try {
      // Each statement is awaited before the next one starts, because one connection cannot run
      // several commands at once.
      foreach (SqlOperation operation in operations) {
        await ExecuteAsync(connection, transaction, operation, cancellationToken);
      }

      await transaction.CommitAsync(cancellationToken);
    } catch {
      // The rollback undoes every statement already run in this call, so a failure partway through
      // a batch leaves no partial rows.
      await transaction.RollbackAsync(cancellationToken);
      throw;
    }
  }

  /// <summary>
  /// Inserts the full workflow instance row. The assignee and completion time may be null and are
  /// then stored as NULL.
  /// </summary>
  private static SqlOperation InsertInstance(AccountWorkflowInstance item) => new AdminAccountBatchRepository.SqlOperation("INSERT INTO workflow_instances (id, workflow_id, business_type, business_id, status, current_step, assignee_id, created_at, completed_at)\nVALUES (@id, @workflowId, @businessType, @businessId, @status, @currentStep, @assigneeId, @createdAt, @completedAt)", [
    new AdminAccountBatchRepository.SqlParameterValue("@id", item.Id),
    new AdminAccountBatchRepository.SqlParameterValue("@workflowId", item.WorkflowId),
    new AdminAccountBatchRepository.SqlParameterValue("@businessType", item.BusinessType),
    new AdminAccountBatchRepository.SqlParameterValue("@businessId", item.BusinessId),
    new AdminAccountBatchRepository.SqlParameterValue("@status", item.Status),
    new AdminAccountBatchRepository.SqlParameterValue("@currentStep", item.CurrentStep),
    new AdminAccountBatchRepository.SqlParameterValue("@assigneeId", item.AssigneeId!),
    new AdminAccountBatchRepository.SqlParameterValue("@createdAt", item.CreatedAt!),
    new AdminAccountBatchRepository.SqlParameterValue("@completedAt", item.CompletedAt!)
  ]);

  /// <summary>
  /// Updates only the status, current step, assignee and completion time. The workflow, business
  /// link and creation time stay as they were inserted.
  /// </summary>
  private static SqlOperation UpdateInstance(AccountWorkflowInstance item) => new AdminAccountBatchRepository.SqlOperation("UPDATE workflow_instances SET status = @status, current_step = @currentStep,\n  assignee_id = @assigneeId, completed_at = @completedAt WHERE id = @id", [
    new AdminAccountBatchRepository.SqlParameterValue("@status", item.Status),
    new AdminAccountBatchRepository.SqlParameterValue("@currentStep", item.CurrentStep),
    new AdminAccountBatchRepository.SqlParameterValue("@assigneeId", item.AssigneeId!),
    new AdminAccountBatchRepository.SqlParameterValue("@completedAt", item.CompletedAt!),
    new AdminAccountBatchRepository.SqlParameterValue("@id", item.Id)
  ]);

  /// <summary>
  /// Records one workflow action. An empty note is stored as NULL through Optional.
  /// </summary>
  private static SqlOperation InsertAction(AccountWorkflowAction item) => new AdminAccountBatchRepository.SqlOperation("INSERT INTO workflow_actions (id, instance_id, actor_id, action, note, from_assignee_id, to_assignee_id, created_at)\nVALUES (@id, @instanceId, @actorId, @action, @note, @fromAssigneeId, @toAssigneeId, @createdAt)", [
    new AdminAccountBatchRepository.SqlParameterValue("@id", item.Id),
    new AdminAccountBatchRepository.SqlParameterValue("@instanceId", item.InstanceId),
    new AdminAccountBatchRepository.SqlParameterValue("@actorId", item.ActorId),
    new AdminAccountBatchRepository.SqlParameterValue("@action", item.Action),
    new AdminAccountBatchRepository.SqlParameterValue("@note", Optional(item.Note!)),
    new AdminAccountBatchRepository.SqlParameterValue("@fromAssigneeId", item.FromAssigneeId!),
    new AdminAccountBatchRepository.SqlParameterValue("@toAssigneeId", item.ToAssigneeId!),
    new AdminAccountBatchRepository.SqlParameterValue("@createdAt", item.CreatedAt)
  ]);

  /// <summary>
  /// Changes only the status, review note and review time. An empty review note becomes NULL.
  /// </summary>
  private static SqlOperation UpdateBatch(AccountBatch item) => new AdminAccountBatchRepository.SqlOperation("UPDATE candidate_account_batches SET status = @status, review_note = @reviewNote, reviewed_at = @reviewedAt WHERE id = @id", [
    new AdminAccountBatchRepository.SqlParameterValue("@status", item.Status),
    new AdminAccountBatchRepository.SqlParameterValue("@reviewNote", Optional(item.ReviewNote!)),
    new AdminAccountBatchRepository.SqlParameterValue("@reviewedAt", item.ReviewedAt),
    new AdminAccountBatchRepository.SqlParameterValue("@id", item.Id)
  ]);

  private static SqlOperation InsertAudit(AdminAuditEntry item) => new AdminAccountBatchRepository.SqlOperation("INSERT INTO audit_logs (id, actor_id, action, detail, created_at) VALUES (@id, @actorId, @action, @detail, @createdAt)", [
    new AdminAccountBatchRepository.SqlParameterValue("@id", item.Id),
    new AdminAccountBatchRepository.SqlParameterValue("@actorId", item.ActorId),
    new AdminAccountBatchRepository.SqlParameterValue("@action", item.Action),
    new AdminAccountBatchRepository.SqlParameterValue("@detail", item.Detail),
    new AdminAccountBatchRepository.SqlParameterValue("@createdAt", item.CreatedAt)
  ]);

  /// <summary>
  /// Creates a fresh command bound to the caller's transaction and adds one provider parameter for
  /// each name and value pair.
  /// </summary>
  private static async Task ExecuteAsync(DbConnection connection, DbTransaction transaction, SqlOperation operation, CancellationToken cancellationToken) {
    await using DbCommand command = connection.CreateCommand();
    // Without the transaction set, many providers reject a command on a connection that has an
    // open transaction.
    command.Transaction = transaction;
    command.CommandText = operation.Sql;
    foreach (SqlParameterValue item in operation.Parameters) {
      DbParameter parameter = command.CreateParameter();
      parameter.ParameterName = item.Name;
      // ADO.NET providers send SQL NULL only for DBNull.Value, so a null value is mapped to it
      // here.
      parameter.Value = item.Value ?? DBNull.Value;
      command.Parameters.Add(parameter);
    }

    // The affected row count is ignored, so an UPDATE that matches no row finishes without error.
    await command.ExecuteNonQueryAsync(cancellationToken);
  }

  /// <summary>
  /// Maps an empty string to null so it is stored as SQL NULL. For example, "" becomes null and
  /// then DBNull, while "ok" is passed through unchanged.
  /// </summary>
  private static string? Optional(string value) => value.Length > 0 ? value : null;

  /// <summary>
  /// One statement: its SQL text and its ordered parameters, run as a unit by ExecuteAsync.
  /// </summary>
  private sealed record SqlOperation(string Sql, IReadOnlyList<SqlParameterValue> Parameters);
  private sealed record SqlParameterValue(string Name, object Value);
}
