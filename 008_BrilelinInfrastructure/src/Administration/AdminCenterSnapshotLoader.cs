/*
 * Builds a full admin snapshot of test centers in one pass. Four SELECTs run one after another on
 * a single connection from the injected factory. A shared generic loop reads each result fully
 * into a list, and the four lists are bundled into an AdminCenterSnapshot. Row mappers convert
 * each column to invariant-culture text or an int, and nullable columns become either null or an
 * empty string depending on the target field. Nothing here filters or joins the rows, so linking
 * rooms to centers and change rooms to requests is left to the snapshot's consumers.
 */
using System.Data.Common;
using Brilelin.Infrastructure.Data;

namespace Brilelin.Infrastructure.Administration;

/// <summary>
/// One row of center_change_rooms. RoomId is the only nullable member because its mapper reads
/// room_id without a fallback to an empty string.
/// </summary>
internal sealed record AdminCenterChangeRoom(
    string Id,
    string RequestId,
    string? RoomId,
    string Code,
    string Name,
    string Building,
    string Floor,
    int Capacity,
    string SeatPlan,
    int SeatStart,
    int SeatEnd,
    string RoomType,
    string Status,
    string Notes
);

internal sealed class AdminCenterSnapshotLoader
{
    private readonly IRelationalConnectionFactory _connectionFactory;

    public AdminCenterSnapshotLoader(IRelationalConnectionFactory connectionFactory) => _connectionFactory = connectionFactory;

    /// <summary>
    /// The queries run strictly in sequence. Each reader is disposed inside QueryAsync before the
    /// next command starts, so only one reader is open on the connection at a time. Every ORDER BY
    /// ends with id, which gives each list a deterministic order even when the leading sort keys
    /// tie.
    /// </summary>
    public async Task<AdminCenterSnapshot> LoadAsync(CancellationToken cancellationToken)
    {
        await using var connection = await _connectionFactory.OpenAsync(cancellationToken);
        var centers = await QueryAsync(connection, """
            SELECT id, school_id, code, name, province_code, province_name, city_code, city_name,
              district_code, district_name, address, contact, manager_name, manager_phone, emergency_phone,
              gate_open_time, transport, status, notes, rooms, updated_at
            FROM test_centers ORDER BY school_id, name, id
            """, ReadCenter, cancellationToken);
        var rooms = await QueryAsync(connection, """
            SELECT id, center_id, code, name, building, floor, capacity, seat_plan, seat_start, seat_end,
              room_type, status, notes FROM test_rooms ORDER BY center_id, code, id
            """, ReadRoom, cancellationToken);
        // Requests come newest first by created_at. Rows with equal timestamps fall back to
        // ascending id.
        var changes = await QueryAsync(connection, """
            SELECT id, center_id, school_id, request_type, code, name, province_code, province_name,
              city_code, city_name, district_code, district_name, address, contact, manager_name,
              manager_phone, emergency_phone, gate_open_time, transport, center_status, notes, status,
              review_note, requested_by, created_at, reviewed_at
            FROM center_change_requests ORDER BY created_at DESC, id
            """, ReadChange, cancellationToken);
        var changeRooms = await QueryAsync(connection, """
            SELECT id, request_id, room_id, code, name, building, floor, capacity, seat_plan, seat_start,
              seat_end, room_type, status, notes FROM center_change_rooms ORDER BY request_id, code, id
            """, ReadChangeRoom, cancellationToken);
        return new AdminCenterSnapshot(centers, rooms, changes, changeRooms);
    }

    /// <summary>
    /// Optional columns that end up in non-null string fields are collapsed to an empty string.
    /// NULLs in Text columns also become an empty string, so the record never holds null here.
    /// </summary>
    private static AdminCenter ReadCenter(DbDataReader reader) => new(
        Text(reader, "id"), Text(reader, "school_id"), Text(reader, "code"), Text(reader, "name"),
        Text(reader, "province_code"), Text(reader, "province_name"), Text(reader, "city_code"), Text(reader, "city_name"),
        Text(reader, "district_code"), Text(reader, "district_name"), Text(reader, "address"),
        Optional(reader, "contact") ?? "", Optional(reader, "manager_name") ?? "", Optional(reader, "manager_phone") ?? "",
        Optional(reader, "emergency_phone") ?? "", Optional(reader, "gate_open_time") ?? "", Optional(reader, "transport") ?? "",
        Text(reader, "status"), Optional(reader, "notes") ?? "", Text(reader, "rooms"), Text(reader, "updated_at"));

    private static AdminCenterRoom ReadRoom(DbDataReader reader) => new(
        Text(reader, "id"), Text(reader, "center_id"), Text(reader, "code"), Text(reader, "name"), Text(reader, "building"),
        Optional(reader, "floor") ?? "", Integer(reader, "capacity"), Optional(reader, "seat_plan") ?? "", Integer(reader, "seat_start"),
        Integer(reader, "seat_end"), Text(reader, "room_type"), Text(reader, "status"), Optional(reader, "notes") ?? "");

    /// <summary>
    /// center_id, requested_by and reviewed_at keep their null, unlike the other optional columns,
    /// so consumers can tell an absent value from an empty one.
    /// </summary>
    private static AdminCenterChange ReadChange(DbDataReader reader) => new(
        Text(reader, "id"), Optional(reader, "center_id"), Text(reader, "school_id"), Text(reader, "request_type"), Text(reader, "code"),
        Text(reader, "name"), Text(reader, "province_code"), Text(reader, "province_name"), Text(reader, "city_code"),
        Text(reader, "city_name"), Text(reader, "district_code"), Text(reader, "district_name"), Text(reader, "address"),
        Optional(reader, "contact") ?? "", Optional(reader, "manager_name") ?? "", Optional(reader, "manager_phone") ?? "",
        Optional(reader, "emergency_phone") ?? "", Optional(reader, "gate_open_time") ?? "", Optional(reader, "transport") ?? "",
        Text(reader, "center_status"), Optional(reader, "notes") ?? "", Text(reader, "status"), Optional(reader, "review_note") ?? "",
        Optional(reader, "requested_by"), Text(reader, "created_at"), Optional(reader, "reviewed_at"));

    private static AdminCenterChangeRoom ReadChangeRoom(DbDataReader reader) => new(
        Text(reader, "id"), Text(reader, "request_id"), Optional(reader, "room_id"), Text(reader, "code"), Text(reader, "name"),
        Text(reader, "building"), Optional(reader, "floor") ?? "", Integer(reader, "capacity"), Optional(reader, "seat_plan") ?? "",
        Integer(reader, "seat_start"), Integer(reader, "seat_end"), Text(reader, "room_type"), Text(reader, "status"),
        Optional(reader, "notes") ?? "");

    /// <summary>
    /// Buffers the whole result set into memory before returning. Cancellation is observed on every
    /// ReadAsync. The mapper runs while the reader sits on the current row, so it must only read
    /// that row and not keep the reader.
    /// </summary>
    private static async Task<IReadOnlyList<T>> QueryAsync<T>(
        DbConnection connection,
        string sql,
        Func<DbDataReader, T> map,
        CancellationToken cancellationToken
    )
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var output = new List<T>();
        while (await reader.ReadAsync(cancellationToken))
            output.Add(map(reader));
        return output;
    }

    /// <summary>
    /// DBNull converts to an empty string, so a NULL column yields an empty string rather than
    /// null. Invariant culture keeps numbers and dates stable across server locales; for example,
    /// 3.5 stays "3.5", never "3,5".
    /// </summary>
    private static string Text(DbDataReader reader, string name) =>
        Convert.ToString(reader.GetValue(reader.GetOrdinal(name)), System.Globalization.CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// IsDBNull is checked first because converting DBNull would give an empty string and lose the
    /// distinction between NULL and empty.
    /// </summary>
    private static string? Optional(DbDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? null : Convert.ToString(reader.GetValue(ordinal), System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// A NULL here throws InvalidCastException, and a 64-bit value above int.MaxValue throws
    /// OverflowException. Either failure aborts the whole load.
    /// </summary>
    private static int Integer(DbDataReader reader, string name) => Convert.ToInt32(reader.GetValue(reader.GetOrdinal(name)), System.Globalization.CultureInfo.InvariantCulture);
}
