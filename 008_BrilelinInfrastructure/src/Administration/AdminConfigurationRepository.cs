/*
 * Saves account number rules and workflows to a relational database, writing each save and its
 * audit log row in one transaction. Each public save method builds an ordered list of
 * parameterized SQL operations, adds the audit insert last, and passes the list to ExecuteAsync.
 * ExecuteAsync runs the operations in list order on one connection, then commits them together or
 * rolls all of them back. Child rows (rule segments or workflow steps) are rewritten on every
 * save: existing ones are deleted for updates, then every current one is inserted.
 */
using System.Data.Common;
using Brilelin.Application.Administration;
using Brilelin.Infrastructure.Data;

namespace Brilelin.Infrastructure.Administration;

/// <summary>Persists administratable configuration transactionally.</summary>
internal sealed class AdminConfigurationRepository(IRelationalConnectionFactory connectionFactory)
{
    public Task SaveNumberRuleAsync(AccountNumberRule rule, bool isNew, AdminAuditEntry audit, CancellationToken cancellationToken)
    {
        // Clearing the active flag on every rule first means that after commit the saved rule is
        // the only active one when rule.Active is true, and no rule is active when it is false.
        var operations = new List<SqlOperation>
        {
            new("UPDATE number_rules SET active = 0 WHERE active = 1", [])
        };
        // The caller's isNew flag alone chooses INSERT or UPDATE. An UPDATE whose id matches no
        // row changes nothing and raises no error, because affected row counts are never checked.
        if (isNew)
        {
            operations.Add(new SqlOperation("""
                INSERT INTO number_rules (id, name, `separator`, active, created_by, updated_at)
                VALUES (@id, @name, @separator, @active, @createdBy, @updatedAt)
                """, Parameters(rule)));
        }
        else
        {
            operations.Add(new SqlOperation("""
                UPDATE number_rules SET name = @name, `separator` = @separator, active = @active,
                  created_by = @createdBy, updated_at = @updatedAt WHERE id = @id
                """, Parameters(rule)));
            // The rule's old segments are deleted before reinsertion so the stored set matches
            // rule.Segments exactly. A new rule has no segments, so this delete is skipped.
            operations.Add(new SqlOperation("DELETE FROM number_rule_segments WHERE rule_id = @id",
                [new SqlParameterValue("@id", rule.Id)]));
        }
        // Optional turns an empty segment Value into null, which is stored as SQL NULL.
        operations.AddRange(rule.Segments.Select(segment => new SqlOperation("""
            INSERT INTO number_rule_segments (id, rule_id, position, type, value, width)
            VALUES (@id, @ruleId, @position, @type, @value, @width)
            """,
            [
                new SqlParameterValue("@id", segment.Id), new SqlParameterValue("@ruleId", rule.Id),
                new SqlParameterValue("@position", segment.Position), new SqlParameterValue("@type", segment.Type),
                new SqlParameterValue("@value", Optional(segment.Value)), new SqlParameterValue("@width", segment.Width)
            ])));
        operations.Add(AuditOperation(audit));
        return ExecuteAsync(operations, cancellationToken);
    }

    public Task SaveWorkflowAsync(AccountWorkflow workflow, AdminAuditEntry audit, CancellationToken cancellationToken)
    {
        // A workflow is only ever updated, never inserted. Its steps are deleted and then
        // reinserted from workflow.Steps.
        var operations = new List<SqlOperation>
        {
            new("""
                UPDATE workflow_definitions SET name = @name, active = @active,
                  updated_by = @updatedBy, updated_at = @updatedAt WHERE id = @id
                """, [
                    new SqlParameterValue("@name", workflow.Name), new SqlParameterValue("@active", workflow.Active ? 1 : 0),
                    new SqlParameterValue("@updatedBy", workflow.UpdatedBy), new SqlParameterValue("@updatedAt", workflow.UpdatedAt),
                    new SqlParameterValue("@id", workflow.Id)
                ]),
            new("DELETE FROM workflow_steps WHERE workflow_id = @id", [new SqlParameterValue("@id", workflow.Id)])
        };
        operations.AddRange(workflow.Steps.Select(step => new SqlOperation("""
            INSERT INTO workflow_steps (id, workflow_id, position, name, admin_level)
            VALUES (@id, @workflowId, @position, @name, @adminLevel)
            """,
            [
                new SqlParameterValue("@id", step.Id), new SqlParameterValue("@workflowId", workflow.Id),
                new SqlParameterValue("@position", step.Position), new SqlParameterValue("@name", step.Name),
                new SqlParameterValue("@adminLevel", step.AdminLevel)
            ])));
        operations.Add(AuditOperation(audit));
        return ExecuteAsync(operations, cancellationToken);
    }
    private async Task ExecuteAsync(IReadOnlyList<SqlOperation> operations, CancellationToken cancellationToken)
    {
        // The connection and transaction are disposed when the method exits, after the commit or
        // rollback.
        await using var connection = await connectionFactory.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            // Operations run strictly in list order, which the callers depend on: deactivation
            // before the rule write, and deletes before the child inserts.
            foreach (var (sql, parameters) in operations)
            {
                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = sql;
                foreach (var parameterValue in parameters)
                {
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = parameterValue.Name;
                    // A null parameter value is replaced with DBNull.Value, because ADO.NET sends
                    // SQL NULL only for DBNull.
                    parameter.Value = parameterValue.Value ?? DBNull.Value;
                    command.Parameters.Add(parameter);
                }
                await command.ExecuteNonQueryAsync(cancellationToken);
            }
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            // Any failure, including cancellation, undoes every earlier operation in the list. The
            // original exception is then rethrown.
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Active is stored as the integer 1 or 0, for example true becomes 1.
    /// </summary>
    private static IReadOnlyList<SqlParameterValue> Parameters(AccountNumberRule rule)
    {
        return
        [
            new SqlParameterValue("@id", rule.Id),
            new SqlParameterValue("@name", rule.Name),
            new SqlParameterValue("@separator", rule.Separator),
            new SqlParameterValue("@active", rule.Active ? 1 : 0),
            new SqlParameterValue("@createdBy", rule.CreatedBy),
            new SqlParameterValue("@updatedAt", rule.UpdatedAt)
        ];
    }

    /// <summary>
    /// The audit row is always appended last, so it is committed only if every data change before
    /// it succeeds.
    /// </summary>
    private static SqlOperation AuditOperation(AdminAuditEntry audit)
    {
        return new SqlOperation("""
            INSERT INTO audit_logs (id, actor_id, action, detail, created_at)
            VALUES (@id, @actorId, @action, @detail, @createdAt)
            """, [new SqlParameterValue("@id", audit.Id), new SqlParameterValue("@actorId", audit.ActorId),
                new SqlParameterValue("@action", audit.Action), new SqlParameterValue("@detail", audit.Detail),
                new SqlParameterValue("@createdAt", audit.CreatedAt)]);
    }

    /// <summary>
    /// ExecuteAsync deconstructs this record positionally into sql and parameters.
    /// </summary>
    private sealed record SqlOperation(string Sql, IReadOnlyList<SqlParameterValue> Parameters);
    private sealed record SqlParameterValue(string Name, object? Value);

    private static string? Optional(string value)
    {
        // For example, "" becomes null and "A" stays "A".
        return value.Length > 0 ? value : null;
    }
}
