/*
 * Writes administrative changes to a relational database: schools, classes, admin accounts,
 * candidate archiving and password resets, the self-registration flag, payment status, and profile
 * and registration workflow steps. Each public method builds one or more parameterized
 * SqlOperation records and hands them to ExecuteWithAuditAsync. That method opens a connection,
 * runs the statements in order inside one transaction, adds an audit_logs row, and then commits.
 * Any failure rolls the transaction back and rethrows. Only after a commit is the "public" cache
 * namespace invalidated. Booleans are stored as 1/0, and selected optional strings are stored as
 * NULL when empty, through the Number and Optional helpers.
 */
using System.Data.Common;
using Brilelin.Infrastructure.Caching;
using Brilelin.Infrastructure.Data;

namespace Brilelin.Infrastructure.Administration;

internal sealed class AdminWriteRepository
{
    /// <summary>
    /// Opened anew on every write call, so each call has its own connection and transaction and no
    /// state is shared between calls.
    /// </summary>
    private readonly IRelationalConnectionFactory connectionFactory;
    /// <summary>
    /// Used only to clear the "public" namespace after a write has committed.
    /// </summary>
    private readonly IApplicationCache cache;

    public AdminWriteRepository(IRelationalConnectionFactory connectionFactory, IApplicationCache cache)
    {
        this.connectionFactory = connectionFactory;
        this.cache = cache;
    }

    /// <summary>
    /// isNew chooses INSERT or UPDATE. The UPDATE matches on id and does not check how many rows
    /// changed, so an unknown id still commits and still writes the audit entry.
    /// </summary>
    public Task SaveSchoolAsync(AdminSchool school, bool isNew, AdminAuditEntry audit, CancellationToken cancellationToken)
    {
        // Only the address goes through Optional, so an empty address is stored as NULL, while an
        // empty name or code is written as an empty string.
        var operation = isNew
            ? new SqlOperation("""
                INSERT INTO schools (id, name, code, address, is_source_school, is_admission_school, active)
                VALUES (@id, @name, @code, @address, @isSourceSchool, @isAdmissionSchool, @active)
                """, [
                    new SqlParameterValue("@id", school.Id),
                    new SqlParameterValue("@name", school.Name),
                    new SqlParameterValue("@code", school.Code),
                    new SqlParameterValue("@address", Optional(school.Address)),
                    new SqlParameterValue("@isSourceSchool", Number(school.IsSourceSchool)),
                    new SqlParameterValue("@isAdmissionSchool", Number(school.IsAdmissionSchool)),
                    new SqlParameterValue("@active", Number(school.Active))
                ])
            : new SqlOperation("""
                UPDATE schools SET name = @name, code = @code, address = @address,
                  is_source_school = @isSourceSchool, is_admission_school = @isAdmissionSchool, active = @active
                WHERE id = @id
                """, [
                    new SqlParameterValue("@name", school.Name),
                    new SqlParameterValue("@code", school.Code),
                    new SqlParameterValue("@address", Optional(school.Address)),
                    new SqlParameterValue("@isSourceSchool", Number(school.IsSourceSchool)),
                    new SqlParameterValue("@isAdmissionSchool", Number(school.IsAdmissionSchool)),
                    new SqlParameterValue("@active", Number(school.Active)),
                    new SqlParameterValue("@id", school.Id)
                ]);
        return ExecuteWithAuditAsync(operation, audit, cancellationToken);
    }

    /// <summary>
    /// The UPDATE branch does not touch school_id, so a class stays with the school it was inserted
    /// under.
    /// </summary>
    public Task SaveClassAsync(AdminClass schoolClass, bool isNew, AdminAuditEntry audit, CancellationToken cancellationToken)
    {
        var operation = isNew
            ? new SqlOperation("""
                INSERT INTO school_classes (id, school_id, name, grade, active)
                VALUES (@id, @schoolId, @name, @grade, @active)
                """, [
                    new SqlParameterValue("@id", schoolClass.Id),
                    new SqlParameterValue("@schoolId", schoolClass.SchoolId),
                    new SqlParameterValue("@name", schoolClass.Name),
                    new SqlParameterValue("@grade", schoolClass.Grade),
                    new SqlParameterValue("@active", Number(schoolClass.Active))
                ])
            : new SqlOperation("UPDATE school_classes SET name = @name, grade = @grade, active = @active WHERE id = @id", [
                new SqlParameterValue("@name", schoolClass.Name),
                new SqlParameterValue("@grade", schoolClass.Grade),
                new SqlParameterValue("@active", Number(schoolClass.Active)),
                new SqlParameterValue("@id", schoolClass.Id)
            ]);
        return ExecuteWithAuditAsync(operation, audit, cancellationToken);
    }

    /// <summary>
    /// The role is the literal 'admin' in the SQL, so this method can only create admin accounts.
    /// The password hash is stored exactly as given, and any null school or class id becomes a
    /// database NULL in ExecuteAsync.
    /// </summary>
    public Task CreateAdminAsync(AdminUser user, string passwordHash, AdminAuditEntry audit, CancellationToken cancellationToken) =>
        ExecuteWithAuditAsync(new SqlOperation("""
            INSERT INTO users (
              id, username, password_hash, role, admin_level, school_id, class_id, active, display_name, created_at
            ) VALUES (
              @id, @username, @passwordHash, 'admin', @adminLevel, @schoolId, @classId, @active, @displayName, @createdAt
            )
            """, [
                new SqlParameterValue("@id", user.Id),
                new SqlParameterValue("@username", user.Username),
                new SqlParameterValue("@passwordHash", passwordHash),
                new SqlParameterValue("@adminLevel", user.AdminLevel),
                new SqlParameterValue("@schoolId", user.SchoolId),
                new SqlParameterValue("@classId", user.ClassId),
                new SqlParameterValue("@active", Number(user.Active)),
                new SqlParameterValue("@displayName", user.DisplayName),
                new SqlParameterValue("@createdAt", user.CreatedAt)
            ]),
            audit,
            cancellationToken);

    /// <summary>
    /// A null passwordHash picks the statement without password_hash, which leaves the stored hash
    /// unchanged. Any non-null value, including an empty string, is written. A null classId writes
    /// NULL. Username, role, admin level and school are never changed here.
    /// </summary>
    public Task UpdateAdminAsync(string userId, string displayName, string? classId, bool active, string? passwordHash, AdminAuditEntry audit, CancellationToken cancellationToken)
    {
        var operation = passwordHash is null
            ? new SqlOperation("UPDATE users SET display_name = @displayName, class_id = @classId, active = @active WHERE id = @id", [
                new SqlParameterValue("@displayName", displayName),
                new SqlParameterValue("@classId", classId),
                new SqlParameterValue("@active", Number(active)),
                new SqlParameterValue("@id", userId)
            ])
            : new SqlOperation("""
                UPDATE users SET display_name = @displayName, class_id = @classId, active = @active,
                  password_hash = @passwordHash WHERE id = @id
                """, [
                    new SqlParameterValue("@displayName", displayName),
                    new SqlParameterValue("@classId", classId),
                    new SqlParameterValue("@active", Number(active)),
                    new SqlParameterValue("@passwordHash", passwordHash),
                    new SqlParameterValue("@id", userId)
                ]);
        return ExecuteWithAuditAsync(operation, audit, cancellationToken);
    }

    /// <summary>
    /// Targets only the row with id 1 in schema_metadata. If that row does not exist, nothing is
    /// updated, but the audit entry is still committed.
    /// </summary>
    public Task UpdateSelfRegistrationAsync(bool enabled, AdminAuditEntry audit, CancellationToken cancellationToken) =>
        ExecuteWithAuditAsync(new SqlOperation("UPDATE schema_metadata SET self_registration_enabled = @enabled WHERE id = 1",
            [new SqlParameterValue("@enabled", Number(enabled))]),
            audit, cancellationToken);

    /// <summary>
    /// Builds one UPDATE per user id. The Select runs lazily inside the transaction loop, so all
    /// rows and the single audit entry commit together. For example, 3 ids give 3 updates plus 1
    /// audit insert. An empty list still writes the audit row and still clears the cache.
    /// </summary>
    public Task UpdateCandidateArchivesAsync(IReadOnlyList<string> userIds, string archivedAt, string archivedBy, AdminAuditEntry audit, CancellationToken cancellationToken) =>
        ExecuteWithAuditAsync(userIds.Select(userId => new SqlOperation("UPDATE users SET archived_at = @archivedAt, archived_by = @archivedBy WHERE id = @id", [
            new SqlParameterValue("@archivedAt", archivedAt),
            new SqlParameterValue("@archivedBy", archivedBy),
            new SqlParameterValue("@id", userId)
        ])), audit, cancellationToken);

    /// <summary>
    /// Replaces the hash and also sets must_change_password to 1, in the same statement.
    /// </summary>
    public Task ResetCandidatePasswordAsync(string userId, string passwordHash, AdminAuditEntry audit, CancellationToken cancellationToken) =>
        ExecuteWithAuditAsync(new SqlOperation("UPDATE users SET password_hash = @passwordHash, must_change_password = 1 WHERE id = @id",
            [new SqlParameterValue("@passwordHash", passwordHash), new SqlParameterValue("@id", userId)]),
            audit, cancellationToken);

    /// <summary>
    /// Runs three statements in order in one transaction: the workflow instance update, the
    /// workflow action insert, then the candidate profile update, followed by the audit row. The
    /// instance and action values are written exactly as given. The review note goes through
    /// Optional, but action.Note does not.
    /// </summary>
    public Task ProcessProfileWorkflowAsync(AccountWorkflowInstance instance, AccountWorkflowAction action, string profileId, string profileStatus, string? reviewNote, string reviewedAt, string reviewerId, AdminAuditEntry audit, CancellationToken cancellationToken) =>
        ExecuteWithAuditAsync([
            new SqlOperation("""
                UPDATE workflow_instances SET status = @status, current_step = @currentStep,
                  assignee_id = @assigneeId, completed_at = @completedAt WHERE id = @id
                """, [
                    new SqlParameterValue("@status", instance.Status),
                    new SqlParameterValue("@currentStep", instance.CurrentStep),
                    new SqlParameterValue("@assigneeId", instance.AssigneeId),
                    new SqlParameterValue("@completedAt", instance.CompletedAt),
                    new SqlParameterValue("@id", instance.Id)
                ]),
            new SqlOperation("""
                INSERT INTO workflow_actions (
                  id, instance_id, actor_id, action, note, from_assignee_id, to_assignee_id, created_at
                ) VALUES (
                  @id, @instanceId, @actorId, @action, @note, @fromAssigneeId, @toAssigneeId, @createdAt
                )
                """, [
                    new SqlParameterValue("@id", action.Id),
                    new SqlParameterValue("@instanceId", action.InstanceId),
                    new SqlParameterValue("@actorId", action.ActorId),
                    new SqlParameterValue("@action", action.Action),
                    new SqlParameterValue("@note", action.Note),
                    new SqlParameterValue("@fromAssigneeId", action.FromAssigneeId),
                    new SqlParameterValue("@toAssigneeId", action.ToAssigneeId),
                    new SqlParameterValue("@createdAt", action.CreatedAt)
                ]),
            new SqlOperation("""
                UPDATE candidate_profiles SET status = @status, review_note = @reviewNote,
                  reviewed_at = @reviewedAt, reviewer_id = @reviewerId WHERE id = @id
                """, [
                    new SqlParameterValue("@status", profileStatus),
                    new SqlParameterValue("@reviewNote", Optional(reviewNote)),
                    new SqlParameterValue("@reviewedAt", reviewedAt),
                    new SqlParameterValue("@reviewerId", reviewerId),
                    new SqlParameterValue("@id", profileId)
                ])
        ], audit, cancellationToken);

    /// <summary>
    /// Changes only the payment columns of one registration and leaves its status and review fields
    /// unchanged.
    /// </summary>
    public Task UpdateRegistrationPaymentAsync(string registrationId, string paymentStatus, string paidAt, string paidBy, AdminAuditEntry audit, CancellationToken cancellationToken) =>
        ExecuteWithAuditAsync(new SqlOperation("""
            UPDATE registrations SET payment_status = @paymentStatus, paid_at = @paidAt, paid_by = @paidBy
            WHERE id = @id
            """, [
                new SqlParameterValue("@paymentStatus", paymentStatus),
                new SqlParameterValue("@paidAt", paidAt),
                new SqlParameterValue("@paidBy", paidBy),
                new SqlParameterValue("@id", registrationId)
            ]), audit, cancellationToken);

    /// <summary>
    /// Uses the same instance-update and action-insert pair as ProcessProfileWorkflowAsync, then
    /// sets the registration's status, payment, review and numbering columns in one UPDATE. An
    /// empty reviewNote or registrationNumber is stored as NULL. numberRuleId is written as given.
    /// </summary>
    public Task ProcessRegistrationWorkflowAsync(AccountWorkflowInstance instance, AccountWorkflowAction action, string registrationId, string status, string paymentStatus, string paidAt, string paidBy, string reviewedAt, string? reviewNote, string? registrationNumber, string numberRuleId, AdminAuditEntry audit, CancellationToken cancellationToken) =>
        ExecuteWithAuditAsync([
            new SqlOperation("""
                UPDATE workflow_instances SET status = @status, current_step = @currentStep,
                  assignee_id = @assigneeId, completed_at = @completedAt WHERE id = @id
                """, [
                    new SqlParameterValue("@status", instance.Status),
                    new SqlParameterValue("@currentStep", instance.CurrentStep),
                    new SqlParameterValue("@assigneeId", instance.AssigneeId),
                    new SqlParameterValue("@completedAt", instance.CompletedAt),
                    new SqlParameterValue("@id", instance.Id)
                ]),
            new SqlOperation("""
                INSERT INTO workflow_actions (
                  id, instance_id, actor_id, action, note, from_assignee_id, to_assignee_id, created_at
                ) VALUES (
                  @id, @instanceId, @actorId, @action, @note, @fromAssigneeId, @toAssigneeId, @createdAt
                )
                """, [
                    new SqlParameterValue("@id", action.Id),
                    new SqlParameterValue("@instanceId", action.InstanceId),
                    new SqlParameterValue("@actorId", action.ActorId),
                    new SqlParameterValue("@action", action.Action),
                    new SqlParameterValue("@note", action.Note),
                    new SqlParameterValue("@fromAssigneeId", action.FromAssigneeId),
                    new SqlParameterValue("@toAssigneeId", action.ToAssigneeId),
                    new SqlParameterValue("@createdAt", action.CreatedAt)
                ]),
            new SqlOperation("""
                UPDATE registrations SET status = @status, payment_status = @paymentStatus,
                  paid_at = @paidAt, paid_by = @paidBy, reviewed_at = @reviewedAt,
                  review_note = @reviewNote, registration_number = @registrationNumber,
                  number_rule_id = @numberRuleId WHERE id = @id
                """, [
                    new SqlParameterValue("@status", status),
                    new SqlParameterValue("@paymentStatus", paymentStatus),
                    new SqlParameterValue("@paidAt", paidAt),
                    new SqlParameterValue("@paidBy", paidBy),
                    new SqlParameterValue("@reviewedAt", reviewedAt),
                    new SqlParameterValue("@reviewNote", Optional(reviewNote)),
                    new SqlParameterValue("@registrationNumber", Optional(registrationNumber)),
                    new SqlParameterValue("@numberRuleId", numberRuleId),
                    new SqlParameterValue("@id", registrationId)
                ])
        ], audit, cancellationToken);

    /// <summary>
    /// Wraps a single operation in a one-element collection so that every write goes through the
    /// same transactional path.
    /// </summary>
    private async Task ExecuteWithAuditAsync(SqlOperation operation, AdminAuditEntry audit, CancellationToken cancellationToken) =>
        await ExecuteWithAuditAsync([operation], audit, cancellationToken);

    /// <summary>
    /// Connection and transaction are scoped to this call. Statements run one at a time in
    /// enumeration order, so a later statement can rely on an earlier one in the same batch.
    /// </summary>
    private async Task ExecuteWithAuditAsync(IEnumerable<SqlOperation> operations, AdminAuditEntry audit, CancellationToken cancellationToken)
    {
        // await using disposes the connection when the method exits, including after a rollback
        // and rethrow.
        await using var connection = await connectionFactory.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            // The sequence is enumerated here, after the transaction has begun, so lazily built
            // operations also run inside it.
            foreach (var operation in operations)
                await ExecuteAsync(connection, transaction, operation, cancellationToken);
            // The audit row is inserted last in the same transaction, so it commits only if every
            // operation succeeded, and it disappears with them on rollback.
            await ExecuteAsync(connection, transaction, new SqlOperation("""
                INSERT INTO audit_logs (id, actor_id, action, detail, created_at)
                VALUES (@id, @actorId, @action, @detail, @createdAt)
                """, [
                    new SqlParameterValue("@id", audit.Id),
                    new SqlParameterValue("@actorId", audit.ActorId),
                    new SqlParameterValue("@action", audit.Action),
                    new SqlParameterValue("@detail", audit.Detail),
                    new SqlParameterValue("@createdAt", audit.CreatedAt)
                ]), cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            // throw; rethrows the original exception unchanged once the rollback has been
            // attempted.
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }

        // Runs only after a successful commit, outside the transaction and without the
        // cancellation token. Its bool result is ignored. If it throws, the data is already
        // committed.
        await cache.InvalidateAsync("public");
    }

    private static async Task ExecuteAsync(DbConnection connection, DbTransaction transaction, SqlOperation operation, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // The command must be enlisted in the open transaction for its statement to be committed
        // or rolled back with the others.
        command.Transaction = transaction;
        command.CommandText = operation.Sql;
        foreach (var parameter in operation.Parameters)
        {
            var item = command.CreateParameter();
            item.ParameterName = parameter.Name;
            // A null value is replaced by DBNull.Value because ADO.NET sends SQL NULL only for
            // DBNull, not for a null parameter Value.
            item.Value = parameter.Value ?? DBNull.Value;
            command.Parameters.Add(item);
        }
        // The affected-row count is discarded, so zero matched rows is not an error.
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Maps true to 1 and false to 0 for the integer flag columns.
    /// </summary>
    private static int Number(bool value) => value ? 1 : 0;
    /// <summary>
    /// Turns both null and "" into null. Whitespace such as " " is kept as it is.
    /// </summary>
    private static string? Optional(string? value) => string.IsNullOrEmpty(value) ? null : value;

    /// <summary>
    /// Pairs a SQL text with its named parameters. ExecuteAsync binds the parameters by name onto a
    /// new command.
    /// </summary>
    private sealed record SqlOperation(string Sql, IReadOnlyList<SqlParameterValue> Parameters);
    private sealed record SqlParameterValue(string Name, object? Value);
}
