/*
 * Writes a generated exam arrangement plan, its admit cards and their per-subject seat
 * assignments, and an audit entry to a relational database as a single unit. SaveAsync opens a
 * connection, starts a transaction, and issues one parameterised statement per row through
 * ExecuteAsync, all enlisted in that transaction. The statements run in a fixed order: delete the
 * exam's earlier plan rows, insert the plan, insert each card followed by its subjects, then the
 * audit row. Any failure rolls the whole set back, so callers see either all of these writes or
 * none.
 */
using System.Text.Json;
using Brilelin.Infrastructure.Data;

namespace Brilelin.Infrastructure.Administration;

/// <summary>
/// Instances hold no state beyond the connection factory, so each SaveAsync call opens and disposes
/// its own connection.
/// </summary>
internal sealed class AdminArrangementRepository(IRelationalConnectionFactory connectionFactory)
{
    /// <summary>
    /// Callers must pass cards that belong to this plan, because every card row is stamped with
    /// plan.Id rather than an id carried by the card.
    /// </summary>
    public async Task SaveAsync(
        StoredArrangementPlan plan,
        IReadOnlyList<ArrangementCard> cards,
        AdminAuditEntry audit,
        CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(cancellationToken);
        // The transaction is declared after the connection, so it is disposed first when the
        // method exits.
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            // Clears any plan rows already stored for this exam, which leaves only the plan
            // inserted next for that exam once the transaction commits.
            await ExecuteAsync(connection, transaction,
                "DELETE FROM exam_arrangement_plans WHERE exam_id = @examId",
                [new SqlParameterValue("@examId", plan.ExamId)], cancellationToken);
            // Warnings are stored as one JSON string from JsonSerializer, for example an array of
            // two messages becomes a single JSON array text in warnings_json.
            await ExecuteAsync(connection, transaction,
                """
                INSERT INTO exam_arrangement_plans (
                  id, exam_id, number_rule_id, mixing_scope, random_seed, candidate_count, center_count,
                  subject_assignment_count, subject_combination_count, same_school_center_rate,
                  warnings_json, generated_by, generated_at
                ) VALUES (
                  @id, @examId, @numberRuleId, @mixingScope, @randomSeed, @candidateCount, @centerCount,
                  @subjectAssignmentCount, @subjectCombinationCount, @sameSchoolCenterRate,
                  @warningsJson, @generatedBy, @generatedAt
                )
                """,
                [
                    new SqlParameterValue("@id", plan.Id),
                    new SqlParameterValue("@examId", plan.ExamId),
                    new SqlParameterValue("@numberRuleId", plan.NumberRuleId),
                    new SqlParameterValue("@mixingScope", plan.MixingScope),
                    new SqlParameterValue("@randomSeed", plan.RandomSeed),
                    new SqlParameterValue("@candidateCount", plan.CandidateCount),
                    new SqlParameterValue("@centerCount", plan.CenterCount),
                    new SqlParameterValue("@subjectAssignmentCount", plan.SubjectAssignmentCount),
                    new SqlParameterValue("@subjectCombinationCount", plan.SubjectCombinationCount),
                    new SqlParameterValue("@sameSchoolCenterRate", plan.SameSchoolCenterRate),
                    new SqlParameterValue("@warningsJson", JsonSerializer.Serialize(plan.Warnings)),
                    new SqlParameterValue("@generatedBy", plan.GeneratedBy),
                    new SqlParameterValue("@generatedAt", plan.GeneratedAt)
                ], cancellationToken);

            // Commands are issued one at a time in sequence; for example 3 cards with 2
            // assignments each produce 1 delete, 1 plan insert, 3 card inserts, 6 subject inserts
            // and 1 audit insert, 12 round trips in all.
            foreach (var card in cards)
            {
                await ExecuteAsync(connection, transaction,
                    """
                    INSERT INTO admit_cards (
                      registration_id, plan_id, card_number, center_id, test_center, center_code,
                      center_address, generated_at
                    ) VALUES (
                      @registrationId, @planId, @cardNumber, @centerId, @testCenter, @centerCode,
                      @centerAddress, @generatedAt
                    )
                    """,
                    [
                        new SqlParameterValue("@registrationId", card.RegistrationId),
                        new SqlParameterValue("@planId", plan.Id),
                        new SqlParameterValue("@cardNumber", card.Number),
                        new SqlParameterValue("@centerId", card.CenterId),
                        new SqlParameterValue("@testCenter", card.TestCenter),
                        new SqlParameterValue("@centerCode", card.CenterCode),
                        new SqlParameterValue("@centerAddress", card.CenterAddress),
                        new SqlParameterValue("@generatedAt", card.GeneratedAt)
                    ], cancellationToken);

                // Subject rows link to their card only through registration_id; plan_id is not
                // written to this table.
                foreach (var assignment in card.Assignments)
                {
                    await ExecuteAsync(connection, transaction,
                        """
                        INSERT INTO admit_card_subjects (
                          registration_id, subject_id, room_id, room, room_code, exam_room_code,
                          building, floor, seat, subject_signature
                        ) VALUES (
                          @registrationId, @subjectId, @roomId, @room, @roomCode, @examRoomCode,
                          @building, @floor, @seat, @subjectSignature
                        )
                        """,
                        [
                            new SqlParameterValue("@registrationId", card.RegistrationId),
                            new SqlParameterValue("@subjectId", assignment.SubjectId),
                            new SqlParameterValue("@roomId", assignment.RoomId),
                            new SqlParameterValue("@room", assignment.RoomName),
                            new SqlParameterValue("@roomCode", assignment.RoomCode),
                            new SqlParameterValue("@examRoomCode", assignment.ExamRoomCode),
                            new SqlParameterValue("@building", assignment.Building),
                            new SqlParameterValue("@floor", assignment.Floor),
                            new SqlParameterValue("@seat", assignment.Seat),
                            new SqlParameterValue("@subjectSignature", assignment.SubjectSignature)
                        ], cancellationToken);
                }
            }

            // Writing the audit entry inside the same transaction means the log row exists only if
            // the plan and cards were saved too.
            await ExecuteAsync(connection, transaction,
                """
                INSERT INTO audit_logs (id, actor_id, action, detail, created_at)
                VALUES (@id, @actorId, @action, @detail, @createdAt)
                """,
                [
                    new SqlParameterValue("@id", audit.Id),
                    new SqlParameterValue("@actorId", audit.ActorId),
                    new SqlParameterValue("@action", audit.Action),
                    new SqlParameterValue("@detail", audit.Detail),
                    new SqlParameterValue("@createdAt", audit.CreatedAt)
                ], cancellationToken);
            // Nothing written above becomes visible or durable until this commit succeeds.
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            // Rolls back every statement issued so far, then the bare throw rethrows the original
            // exception to the caller unchanged.
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Builds, runs and disposes one command; it assumes the connection is open and the transaction
    /// belongs to that same connection.
    /// </summary>
    private static async Task ExecuteAsync(
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction transaction,
        string sql,
        IReadOnlyList<SqlParameterValue> parameters,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // The command has to be attached to the open transaction explicitly, otherwise it is not
        // part of the unit that commits or rolls back.
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var parameter in parameters)
        {
            var dbParameter = command.CreateParameter();
            dbParameter.ParameterName = parameter.Name;
            // ADO.NET sends DBNull.Value, not a C# null, as SQL NULL, so optional values such as a
            // missing floor are mapped here.
            dbParameter.Value = parameter.Value ?? DBNull.Value;
            command.Parameters.Add(dbParameter);
        }

        // The affected row count is discarded, so an insert or delete that touches zero rows does
        // not raise an error.
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Pairs a parameter placeholder name, which must match the token in the SQL text, with its
    /// value, which may be null.
    /// </summary>
    private sealed record SqlParameterValue(string Name, object? Value);
}
