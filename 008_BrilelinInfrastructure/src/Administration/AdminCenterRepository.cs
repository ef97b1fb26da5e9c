/*
 * Persists administrative test-center change requests and their approval workflow, with each
 * public method writing to the database in one transaction. CreateRequestAsync records a new
 * request and the rooms it proposes. ProcessAsync records a review step. ApplyAsync writes the
 * approved data into the live center and room tables. Each method builds an ordered list of
 * SqlOperation values from the static builders and passes it to ExecuteTransactionAsync, which
 * runs every statement on one connection and commits only if all of them succeed.
 */
using System.Data;
using System.Data.Common;
using Brilelin.Infrastructure.Data;

namespace Brilelin.Infrastructure.Administration;

/// <summary>
/// Holds no state besides the connection factory, so every call opens its own connection and
/// transaction.
/// </summary>
internal sealed class AdminCenterRepository(IRelationalConnectionFactory connectionFactory)
{
    public Task CreateRequestAsync(AdminCenterChange change, IReadOnlyList<AdminCenterChangeRoom> rooms,
        AccountWorkflowInstance instance, AccountWorkflowAction action, AdminAuditEntry audit, CancellationToken cancellationToken)
    {
        // The change row is inserted before the rooms that carry its id as request_id. The whole
        // batch is atomic, so a failed room insert leaves no orphan request or workflow rows.
        var operations = new List<SqlOperation> { InsertChange(change), InsertInstance(instance), InsertAction(action) };
        // An empty rooms list adds no statements, and the request is still saved with its workflow
        // rows and audit entry.
        operations.AddRange(rooms.Select(InsertChangeRoom));
        operations.Add(InsertAudit(audit));
        return ExecuteTransactionAsync(operations, cancellationToken);
    }

    /// <summary>
    /// Touches only workflow and request tables, so the live test_centers and test_rooms data stay
    /// as they were. UpdateChange writes just status, review_note and reviewed_at.
    /// </summary>
    public Task ProcessAsync(AdminCenterChange change, AccountWorkflowInstance instance, AccountWorkflowAction action,
        AdminAuditEntry audit, CancellationToken cancellationToken)
    {
        return ExecuteTransactionAsync(
        [
            UpdateInstance(instance),
            InsertAction(action),
            UpdateChange(change),
            InsertAudit(audit)
        ], cancellationToken);
    }

    /// <summary>
    /// Replaces the live center and all of its rooms with the approved values, along with the
    /// workflow, request-status and audit writes, in one transaction.
    /// </summary>
    public Task ApplyAsync(AdminCenterChange change, AccountWorkflowInstance instance, AccountWorkflowAction action,
        AdminCenter center, IReadOnlyList<AdminCenterRoom> rooms, AdminAuditEntry audit, CancellationToken cancellationToken)
    {
        // The exact string "create" selects InsertCenter, and any other RequestType updates the
        // row whose id matches center.Id. The DELETE then removes every room of that center before
        // the new list is inserted. Rooms missing from the list are therefore dropped, and an
        // empty list leaves the center with no rooms.
        var operations = new List<SqlOperation>
        {
            UpdateInstance(instance),
            InsertAction(action),
            UpdateChange(change),
            change.RequestType == "create" ? InsertCenter(center) : UpdateCenter(center),
            new("DELETE FROM test_rooms WHERE center_id = @centerId", [new("@centerId", center.Id)])
        };
        // Each room is inserted under its own CenterId. The DELETE above cleared rows only for
        // center.Id.
        operations.AddRange(rooms.Select(InsertRoom));
        operations.Add(InsertAudit(audit));
        return ExecuteTransactionAsync(operations, cancellationToken);
    }

    /// <summary>
    /// Runs the operations in list order on one connection. If any statement, or the commit,
    /// throws, the catch rolls back and rethrows the original exception, so the caller sees the
    /// failure and nothing from this call is kept.
    /// </summary>
    private async Task ExecuteTransactionAsync(IReadOnlyList<SqlOperation> operations, CancellationToken cancellationToken)
    {
        // Both the connection and the transaction are disposed when the method exits, whether it
        // succeeds or fails.
        await using var connection = await connectionFactory.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            // Statements run one after another and are awaited in turn. Later statements may
            // depend on rows written earlier in the same transaction.
            foreach (var operation in operations)
                await ExecuteAsync(connection, transaction, operation, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Writes every column of a new request. Optional text fields go through Optional, so blank
    /// values are stored as NULL.
    /// </summary>
    private static SqlOperation InsertChange(AdminCenterChange item) => new("""
        INSERT INTO center_change_requests (
          id, center_id, school_id, request_type, code, name, province_code, province_name, city_code, city_name,
          district_code, district_name, address, contact, manager_name, manager_phone, emergency_phone,
          gate_open_time, transport, center_status, notes, status, review_note, requested_by, created_at, reviewed_at
        ) VALUES (
          @id, @centerId, @schoolId, @requestType, @code, @name, @provinceCode, @provinceName, @cityCode, @cityName,
          @districtCode, @districtName, @address, @contact, @managerName, @managerPhone, @emergencyPhone,
          @gateOpenTime, @transport, @centerStatus, @notes, @status, @reviewNote, @requestedBy, @createdAt, @reviewedAt
        )
        """, ChangeParameters(item));

    /// <summary>
    /// Only the review outcome is changed here. The proposed center data captured at creation stays
    /// as it was.
    /// </summary>
    private static SqlOperation UpdateChange(AdminCenterChange item) => new("""
        UPDATE center_change_requests SET status = @status, review_note = @reviewNote, reviewed_at = @reviewedAt WHERE id = @id
        """, [new("@status", item.Status), new("@reviewNote", Optional(item.ReviewNote)), new("@reviewedAt", item.ReviewedAt), new("@id", item.Id)]);

    /// <summary>
    /// Shared by InsertChange only. Required fields such as Code, Name and Address pass through
    /// unchanged, even when they are empty.
    /// </summary>
    private static IReadOnlyList<SqlParameterValue> ChangeParameters(AdminCenterChange item) => [
        new("@id", item.Id), new("@centerId", item.CenterId), new("@schoolId", item.SchoolId), new("@requestType", item.RequestType),
        new("@code", item.Code), new("@name", item.Name), new("@provinceCode", item.ProvinceCode), new("@provinceName", item.ProvinceName),
        new("@cityCode", item.CityCode), new("@cityName", item.CityName), new("@districtCode", item.DistrictCode), new("@districtName", item.DistrictName),
        new("@address", item.Address), new("@contact", Optional(item.Contact)), new("@managerName", Optional(item.ManagerName)),
        new("@managerPhone", Optional(item.ManagerPhone)), new("@emergencyPhone", Optional(item.EmergencyPhone)), new("@gateOpenTime", Optional(item.GateOpenTime)),
        new("@transport", Optional(item.Transport)), new("@centerStatus", item.CenterStatus), new("@notes", Optional(item.Notes)),
        new("@status", item.Status), new("@reviewNote", Optional(item.ReviewNote)), new("@requestedBy", item.RequestedBy),
        new("@createdAt", item.CreatedAt), new("@reviewedAt", item.ReviewedAt)
    ];

    /// <summary>
    /// Stores a proposed room snapshot linked to its request. RoomId is written as given.
    /// </summary>
    private static SqlOperation InsertChangeRoom(AdminCenterChangeRoom item) => new("""
        INSERT INTO center_change_rooms (
          id, request_id, room_id, code, name, building, floor, capacity, seat_plan, seat_start, seat_end, room_type, status, notes
        ) VALUES (
          @id, @requestId, @roomId, @code, @name, @building, @floor, @capacity, @seatPlan, @seatStart, @seatEnd, @roomType, @status, @notes
        )
        """, [new("@id", item.Id), new("@requestId", item.RequestId), new("@roomId", item.RoomId), new("@code", item.Code),
            new("@name", item.Name), new("@building", item.Building), new("@floor", Optional(item.Floor)), new("@capacity", item.Capacity),
            new("@seatPlan", Optional(item.SeatPlan)), new("@seatStart", item.SeatStart), new("@seatEnd", item.SeatEnd),
            new("@roomType", item.RoomType), new("@status", item.Status), new("@notes", Optional(item.Notes))]);

    /// <summary>
    /// Used when the change is a creation, and writes school_id along with the other center fields.
    /// </summary>
    private static SqlOperation InsertCenter(AdminCenter item) => new("""
        INSERT INTO test_centers (
          id, school_id, code, name, province_code, province_name, city_code, city_name, district_code, district_name,
          address, contact, manager_name, manager_phone, emergency_phone, gate_open_time, transport, status, notes, rooms, updated_at
        ) VALUES (
          @id, @schoolId, @code, @name, @provinceCode, @provinceName, @cityCode, @cityName, @districtCode, @districtName,
          @address, @contact, @managerName, @managerPhone, @emergencyPhone, @gateOpenTime, @transport, @status, @notes, @rooms, @updatedAt
        )
        """, CenterParameters(item));

    private static SqlOperation UpdateCenter(AdminCenter item) => new("""
        UPDATE test_centers SET code = @code, name = @name, province_code = @provinceCode, province_name = @provinceName,
          city_code = @cityCode, city_name = @cityName, district_code = @districtCode, district_name = @districtName,
          address = @address, contact = @contact, manager_name = @managerName, manager_phone = @managerPhone,
          emergency_phone = @emergencyPhone, gate_open_time = @gateOpenTime, transport = @transport, status = @status,
          notes = @notes, rooms = @rooms, updated_at = @updatedAt WHERE id = @id
        """, CenterParameters(item));

    /// <summary>
    /// Rooms and UpdatedAt are passed as they are. The four optional text fields, GateOpenTime,
    /// Transport and Notes are turned from empty strings into NULL.
    /// </summary>
    private static IReadOnlyList<SqlParameterValue> CenterParameters(AdminCenter item) => [
        new("@id", item.Id), new("@schoolId", item.SchoolId), new("@code", item.Code), new("@name", item.Name),
        new("@provinceCode", item.ProvinceCode), new("@provinceName", item.ProvinceName), new("@cityCode", item.CityCode), new("@cityName", item.CityName),
        new("@districtCode", item.DistrictCode), new("@districtName", item.DistrictName), new("@address", item.Address),
        new("@contact", Optional(item.Contact)), new("@managerName", Optional(item.ManagerName)), new("@managerPhone", Optional(item.ManagerPhone)),
        new("@emergencyPhone", Optional(item.EmergencyPhone)), new("@gateOpenTime", Optional(item.GateOpenTime)), new("@transport", Optional(item.Transport)),
        new("@status", item.Status), new("@notes", Optional(item.Notes)), new("@rooms", item.Rooms), new("@updatedAt", item.UpdatedAt)
    ];

    private static SqlOperation InsertRoom(AdminCenterRoom item) => new("""
        INSERT INTO test_rooms (
          id, center_id, code, name, building, floor, capacity, seat_plan, seat_start, seat_end, room_type, status, notes
        ) VALUES (
          @id, @ownerId, @code, @name, @building, @floor, @capacity, @seatPlan, @seatStart, @seatEnd, @roomType, @status, @notes
        )
        """, [new("@id", item.Id), new("@ownerId", item.CenterId), new("@code", item.Code), new("@name", item.Name),
            new("@building", item.Building), new("@floor", Optional(item.Floor)), new("@capacity", item.Capacity),
            new("@seatPlan", Optional(item.SeatPlan)), new("@seatStart", item.SeatStart), new("@seatEnd", item.SeatEnd),
            new("@roomType", item.RoomType), new("@status", item.Status), new("@notes", Optional(item.Notes))]);

    /// <summary>
    /// Creates the workflow instance for a new request. CompletedAt and AssigneeId are bound
    /// directly, and a null value is written as NULL.
    /// </summary>
    private static SqlOperation InsertInstance(AccountWorkflowInstance item) => new("""
        INSERT INTO workflow_instances (id, workflow_id, business_type, business_id, status, current_step, assignee_id, created_at, completed_at)
        VALUES (@id, @workflowId, @businessType, @businessId, @status, @currentStep, @assigneeId, @createdAt, @completedAt)
        """, [new("@id", item.Id), new("@workflowId", item.WorkflowId), new("@businessType", item.BusinessType), new("@businessId", item.BusinessId),
            new("@status", item.Status), new("@currentStep", item.CurrentStep), new("@assigneeId", item.AssigneeId),
            new("@createdAt", item.CreatedAt), new("@completedAt", item.CompletedAt)]);

    /// <summary>
    /// Moves an existing instance forward. It does not change workflow_id, business_type or
    /// business_id.
    /// </summary>
    private static SqlOperation UpdateInstance(AccountWorkflowInstance item) => new("""
        UPDATE workflow_instances SET status = @status, current_step = @currentStep,
          assignee_id = @assigneeId, completed_at = @completedAt WHERE id = @id
        """, [new("@status", item.Status), new("@currentStep", item.CurrentStep), new("@assigneeId", item.AssigneeId),
            new("@completedAt", item.CompletedAt), new("@id", item.Id)]);

    /// <summary>
    /// Adds one history row for each call of a public method. Only Note is normalised from empty to
    /// NULL.
    /// </summary>
    private static SqlOperation InsertAction(AccountWorkflowAction item) => new("""
        INSERT INTO workflow_actions (id, instance_id, actor_id, action, note, from_assignee_id, to_assignee_id, created_at)
        VALUES (@id, @instanceId, @actorId, @action, @note, @fromAssigneeId, @toAssigneeId, @createdAt)
        """, [new("@id", item.Id), new("@instanceId", item.InstanceId), new("@actorId", item.ActorId), new("@action", item.Action),
            new("@note", Optional(item.Note)), new("@fromAssigneeId", item.FromAssigneeId), new("@toAssigneeId", item.ToAssigneeId),
            new("@createdAt", item.CreatedAt)]);

    /// <summary>
    /// Every public method ends with this insert, so the audit row is written only when all earlier
    /// statements succeed.
    /// </summary>
    private static SqlOperation InsertAudit(AdminAuditEntry item) => new("""
        INSERT INTO audit_logs (id, actor_id, action, detail, created_at) VALUES (@id, @actorId, @action, @detail, @createdAt)
        """, [new("@id", item.Id), new("@actorId", item.ActorId), new("@action", item.Action), new("@detail", item.Detail), new("@createdAt", item.CreatedAt)]);

    /// <summary>
    /// Builds a command from one SqlOperation, binding each parameter by name, and runs it without
    /// reading any result.
    /// </summary>
    private static async Task ExecuteAsync(DbConnection connection, DbTransaction transaction, SqlOperation operation, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // Without this assignment the command would not take part in the open transaction. Many
        // providers reject a command like that while a transaction is pending.
        command.Transaction = transaction;
        command.CommandText = operation.Sql;
        foreach (var item in operation.Parameters)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = item.Name;
            // ADO.NET needs DBNull.Value rather than null to send SQL NULL. For example, Contact
            // "" becomes null in Optional and then DBNull.Value here.
            parameter.Value = item.Value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Only the exact empty string becomes null. Whitespace such as " " is stored as it is.
    /// </summary>
    private static string? Optional(string value) => value is "" ? null : value;

    /// <summary>
    /// Pairs SQL text with its parameters, so that statements can be built up front and run later
    /// in order.
    /// </summary>
    private sealed record SqlOperation(string Sql, IReadOnlyList<SqlParameterValue> Parameters);
    /// <summary>
    /// The Value may be null. ExecuteAsync converts a null into DBNull.Value when it binds the
    /// parameter.
    /// </summary>
    private sealed record SqlParameterValue(string Name, object? Value);
}
