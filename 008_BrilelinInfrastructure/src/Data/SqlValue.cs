using System.Data.Common;

namespace Brilelin.Infrastructure.Data;

/// <summary>
/// A named SQL parameter value, with the command and query helpers that take such values.
/// </summary>
internal sealed record SqlValue(string Name, object? Value)
{
    public static DbCommand CreateCommand(DbConnection connection, string sql, IReadOnlyList<SqlValue> values)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var value in values)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = value.Name;
            // ADO.NET providers take DBNull.Value, not null, as SQL NULL, so a null Value is
            // swapped for it.
            parameter.Value = value.Value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }
        return command;
    }

    /// <summary>
    /// Every row is read into memory; an empty result gives an empty list.
    /// </summary>
    public static async Task<List<T>> QueryAsync<T>(DbConnection connection, string sql, IReadOnlyList<SqlValue> values, Func<DbDataReader, T> read, CancellationToken cancellationToken)
    {
        // The command and reader are disposed when this returns, so read must copy what it needs
        // from the current row.
        await using var command = CreateCommand(connection, sql, values);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var rows = new List<T>();
        while (await reader.ReadAsync(cancellationToken)) rows.Add(read(reader));
        return rows;
    }
}
