/*
 * Rebuilds a configured SQLite or MySQL database, either to a freshly initialized state or to a
 * demo data set that ships inside the assembly as gzipped JSON. ExecuteAsync checks the target
 * first, then requires an exact confirmation string for every real run except Init. Dry runs only
 * inspect the target: they check MySQL structure and data and read the seed summary. SQLite is
 * rebuilt in a staging file next to the target, validated, backed up and moved over the target.
 * MySQL is cleared and refilled in place inside one transaction with foreign key checks off, and
 * its registered partition tables are then dropped.
 */
using System.Data.Common;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Brilelin.Infrastructure.Authentication;

namespace Brilelin.Infrastructure.Data;

public sealed partial class DatabaseMaintenanceService
{
    /// <summary>
    /// Must equal schema_metadata.schema_version in the MySQL dry run and in SQLite validation, and
    /// also the SchemaVersion stored in the embedded seed payload. Changing it without regenerating
    /// the seed makes every Seed run throw.
    /// </summary>
    private const int SchemaVersion = 20;

    /// <summary>
    /// Fixed at construction. ExecuteAsync sends any Client value other than "sqlite" down the
    /// MySQL replacement path.
    /// </summary>
    private readonly DatabaseOptions _options;

    public DatabaseMaintenanceService(DatabaseOptions options)
    {
        _options = options;
    }

    /// <summary>
    /// Returns the mode, the target description, whether it was a dry run, the backup path (SQLite
    /// only) and the seed summary (Seed only).
    /// </summary>
    public async Task<DatabaseMaintenanceResult> ExecuteAsync(
        DatabaseMaintenanceMode mode,
        string? confirmedTarget,
        bool force,
        bool dryRun,
        CancellationToken cancellationToken)
    {
        // Runs even for dry runs and Init, so a blank SQLite path or a MySQL system schema is
        // rejected before confirmation is considered.
        ValidateTarget();
        // Init and dry runs skip confirmation; every other real run must name its target exactly.
        if (mode is not DatabaseMaintenanceMode.Init && !dryRun)
            RequireConfirmedTarget(confirmedTarget);

        if (dryRun)
        {
            // Only MySQL gets a live precheck; a SQLite dry run opens no database file.
            if (_options.Client == "mysql")
                await ValidateMySqlDryRunAsync(force, cancellationToken);

            // In Seed mode the embedded payload is decompressed and parsed just to report its
            // summary, so a corrupt resource also fails the dry run.
            return new DatabaseMaintenanceResult(
                mode,
                _options.TargetDescription,
                true,
                null,
                mode == DatabaseMaintenanceMode.Seed
                    ? (await LoadDemoSeedAsync(cancellationToken)).Summary
                    : null);
        }

        // Init runs the initializer directly against the real target, with no clearing and no
        // backup.
        if (mode == DatabaseMaintenanceMode.Init)
        {
            await CreateInitializer(_options).InitializeAsync(cancellationToken);
            return new DatabaseMaintenanceResult(mode, _options.TargetDescription, false, null, null);
        }

        return _options.Client == "sqlite"
            ? await ReplaceSqliteAsync(mode, cancellationToken)
            : await ReplaceMySqlAsync(mode, force, cancellationToken);
    }

    private async Task<DatabaseMaintenanceResult> ReplaceSqliteAsync(
        DatabaseMaintenanceMode mode,
        CancellationToken cancellationToken)
    {
        var targetPath = _options.SqlitePath
            ?? throw new InvalidOperationException("SQLite 数据库路径不存在");
        var directory = Path.GetDirectoryName(targetPath)
            ?? throw new InvalidOperationException("SQLite 数据库目录无效");
        Directory.CreateDirectory(directory);

        // The staging file sits in the target's directory so the final move happens within one
        // directory. The GUID keeps concurrent runs from sharing a staging file.
        var stagingPath = Path.Combine(directory, $".{Path.GetFileName(targetPath)}.staging-{Guid.NewGuid():N}");
        var stagingOptions = DatabaseOptions.CreateSqlite(stagingPath);
        DemoSeedSummary? summary = null;
        try
        {
            // Builds a complete new database in the staging file; the target is untouched until
            // validation passes.
            await CreateInitializer(stagingOptions).InitializeAsync(cancellationToken);
            if (mode == DatabaseMaintenanceMode.Seed)
                summary = await ImportDemoSeedAsync(stagingOptions, cancellationToken);
            // If this throws, the finally block removes the staging file and the existing target
            // stays as it was.
            await ValidateSqliteOutputAsync(stagingOptions, mode, cancellationToken);

            string? backupPath = null;
            if (File.Exists(targetPath))
            {
                // A TRUNCATE checkpoint folds the write-ahead log into the main file, so the
                // copied backup also holds changes that were only in the WAL.
                await CheckpointSqliteAsync(targetPath, cancellationToken);
                // The UTC timestamp is precise to milliseconds; File.Copy with overwrite false
                // throws rather than replace an existing backup of the same name.
                backupPath = $"{targetPath}.backup-{DateTimeOffset.UtcNow:yyyyMMddTHHmmssfffZ}";
                File.Copy(targetPath, backupPath, false);
            }

            // Stale -wal/-shm files left beside the target would otherwise sit next to an
            // unrelated new database file.
            DeleteSqliteSidecars(targetPath);
            File.Move(stagingPath, targetPath, true);
            return new DatabaseMaintenanceResult(mode, targetPath, false, backupPath, summary);
        }
        finally
        {
            // Also runs after success; by then the staging file has been moved away, so only its
            // sidecars can remain.
            DeleteSqliteSidecars(stagingPath);
            if (File.Exists(stagingPath))
                File.Delete(stagingPath);
        }
    }

    /// <summary>
    /// Replaces data in place without any backup, so the returned backup path is always null.
    /// </summary>
    private async Task<DatabaseMaintenanceResult> ReplaceMySqlAsync(
        DatabaseMaintenanceMode mode,
        bool force,
        CancellationToken cancellationToken)
    {
        // Running the initializer first ensures the schema exists. The same instance later seeds
        // base state for modes other than Seed.
        var initializer = CreateInitializer(_options);
        await initializer.InitializeAsync(cancellationToken);

        await using var connection = await new RelationalConnectionFactory(_options).OpenAsync(cancellationToken);
        var nonEmpty = await FindNonEmptyBusinessTablesAsync(connection, cancellationToken);
        // Short-circuiting means the demo fingerprint is only queried when data exists and force
        // was not given. A recognized demo database may be overwritten without force.
        if (nonEmpty.Count > 0 && !force && !await IsRecognizedDemoDatabaseAsync(connection, cancellationToken))
        {
            // Shows at most eight "table=count" entries; with ten found, the first eight appear
            // followed by ", ...".
            throw new InvalidOperationException(
                $"MySQL 数据库已有业务数据（{string.Join(", ", nonEmpty.Take(8))}{(nonEmpty.Count > 8 ? ", ..." : "")}）。" +
                $"仅确认是可覆盖测试库时才可追加 --force");
        }

        // Partition names must be read before clearing, because clearing deletes the registry rows
        // in exam_data_partitions and school_student_partitions.
        var partitionTables = await ReadPartitionTablesAsync(connection, cancellationToken);
        // A session-level switch set outside the transaction, so deletes and inserts can run in
        // any table order.
        await ExecuteNonQueryAsync(connection, null, "SET FOREIGN_KEY_CHECKS = 0", [], cancellationToken);
        DemoSeedSummary? summary = null;
        try
        {
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
            try
            {
                await ClearApplicationDataAsync(connection, transaction, cancellationToken);
                if (mode == DatabaseMaintenanceMode.Seed)
                    summary = await ImportDemoSeedAsync(connection, transaction, cancellationToken);
                else
                    await initializer.SeedBaseStateAsync(connection, transaction, cancellationToken);
                await transaction.CommitAsync(cancellationToken);
            }
            catch
            {
                await transaction.RollbackAsync(cancellationToken);
                throw;
            }
        }
        finally
        {
            // Restored in finally, so the connection's check setting returns even after a
            // rollback.
            await ExecuteNonQueryAsync(connection, null, "SET FOREIGN_KEY_CHECKS = 1", [], cancellationToken);
        }

        // Runs after commit and outside the transaction. If one drop fails, the cleared and
        // refilled data is already committed. Names were matched against PartitionTablePattern
        // before being interpolated here.
        foreach (var partitionTable in partitionTables)
        {
            await ExecuteNonQueryAsync(
                connection,
                null,
                $"DROP TABLE IF EXISTS `{partitionTable}`",
                [],
                cancellationToken);
        }

        return new DatabaseMaintenanceResult(
            mode,
            _options.TargetDescription,
            false,
            null,
            summary);
    }

    /// <summary>
    /// Accepts an empty schema that has none of the known tables. It rejects a partial set of
    /// tables, a version other than SchemaVersion, and existing business data unless force is given
    /// or the data is the recognized demo.
    /// </summary>
    private async Task ValidateMySqlDryRunAsync(bool force, CancellationToken cancellationToken)
    {
        await using var connection = await new RelationalConnectionFactory(_options).OpenAsync(cancellationToken);
        var existingTables = new HashSet<string>(StringComparer.Ordinal);
        await using (var command = connection.CreateCommand())
        {
            command.CommandText =
                """
                SELECT TABLE_NAME
                FROM information_schema.TABLES
                WHERE TABLE_SCHEMA = DATABASE() AND TABLE_TYPE = 'BASE TABLE'
                """;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
                existingTables.Add(reader.GetString(0));
        }

        // Exact, case-sensitive name matches against the list; extra unrelated tables are ignored.
        var existingRelationalTables = RelationalTables.Where(existingTables.Contains).ToArray();
        if (existingRelationalTables.Length == 0)
            return;
        if (existingRelationalTables.Length != RelationalTables.Length)
        {
            var missing = RelationalTables.Where(item => !existingTables.Contains(item));
            throw new InvalidOperationException("MySQL 数据库结构不完整，缺少：" + string.Join(", ", missing));
        }

        var version = await ScalarLongAsync(
            connection,
            "SELECT schema_version FROM schema_metadata WHERE id = 1",
            cancellationToken);
        // A missing id = 1 row yields 0 through ScalarLongAsync and so fails here as a version
        // mismatch.
        if (version != SchemaVersion)
            throw new InvalidOperationException($"MySQL 数据库结构版本为 v{version}，当前工具要求 v{SchemaVersion}");

        var nonEmpty = await FindNonEmptyBusinessTablesAsync(connection, cancellationToken);
        var recognizedDemo = nonEmpty.Count > 0 &&
            await IsRecognizedDemoDatabaseAsync(connection, cancellationToken);
        if (nonEmpty.Count > 0 && !force && !recognizedDemo)
        {
            throw new InvalidOperationException(
                $"MySQL 数据库已有业务数据（{string.Join(", ", nonEmpty.Take(8))}{(nonEmpty.Count > 8 ? ", ..." : "")}）。" +
                "预检拒绝覆盖；确认是测试库时追加 --force");
        }
    }

    private async Task<DemoSeedSummary> ImportDemoSeedAsync(
        DatabaseOptions targetOptions,
        CancellationToken cancellationToken)
    {
        await using var connection = await new RelationalConnectionFactory(targetOptions).OpenAsync(cancellationToken);
        await ExecuteNonQueryAsync(connection, null, "PRAGMA foreign_keys = OFF", [], cancellationToken);
        try
        {
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
            try
            {
                // Removes the rows the initializer just wrote before the seed operations insert
                // theirs.
                await ClearApplicationDataAsync(connection, transaction, cancellationToken);
                var summary = await ImportDemoSeedAsync(connection, transaction, cancellationToken);
                await transaction.CommitAsync(cancellationToken);
                return summary;
            }
            catch
            {
                await transaction.RollbackAsync(cancellationToken);
                throw;
            }
        }
        finally
        {
            await ExecuteNonQueryAsync(connection, null, "PRAGMA foreign_keys = ON", [], cancellationToken);
        }
    }

    /// <summary>
    /// Shared by both engines; every statement runs on the caller's connection and transaction, so
    /// a failure rolls back the whole import.
    /// </summary>
    private static async Task<DemoSeedSummary> ImportDemoSeedAsync(
        DbConnection connection,
        DbTransaction transaction,
        CancellationToken cancellationToken)
    {
        var payload = await LoadDemoSeedAsync(cancellationToken);
        // Checked before any statement runs, so a mismatched payload changes nothing.
        if (payload.SchemaVersion != SchemaVersion)
        {
            throw new InvalidOperationException(
                $"演示数据结构版本为 v{payload.SchemaVersion}，当前程序要求 v{SchemaVersion}");
        }

        foreach (var operation in payload.Operations)
        {
            // Each JSON parameter is converted to a provider value. The statement's "?"
            // placeholders are renamed @p0, @p1, … to match the names ExecuteNonQueryAsync
            // assigns.
            var values = operation.Parameters.Select(JsonValue).ToArray();
            await ExecuteNonQueryAsync(
                connection,
                transaction,
                RewriteParameters(operation.Sql, values.Length),
                values,
                cancellationToken);
        }

        return payload.Summary;
    }

    /// <summary>
    /// Deletes exams first, then the remaining tables in reverse list order, so tables listed later
    /// are emptied before those listed earlier. schema_metadata is skipped, so its version row
    /// survives.
    /// </summary>
    private static async Task ClearApplicationDataAsync(
        DbConnection connection,
        DbTransaction transaction,
        CancellationToken cancellationToken)
    {
        await ExecuteNonQueryAsync(connection, transaction, "DELETE FROM exams", [], cancellationToken);
        foreach (var table in RelationalTables.Reverse()
                     .Where(item => item is not "schema_metadata" and not "exams"))
        {
            await ExecuteNonQueryAsync(
                connection,
                transaction,
                $"DELETE FROM `{table}`",
                [],
                cancellationToken);
        }
    }

    /// <summary>
    /// Requires the expected schema version and at least one user. In Seed mode it also requires
    /// exactly 1200 candidate_profiles rows and 10800 results rows.
    /// </summary>
    private static async Task ValidateSqliteOutputAsync(
        DatabaseOptions targetOptions,
        DatabaseMaintenanceMode mode,
        CancellationToken cancellationToken)
    {
        await using var connection = await new RelationalConnectionFactory(targetOptions).OpenAsync(cancellationToken);
        var version = await ScalarLongAsync(
            connection,
            "SELECT schema_version FROM schema_metadata WHERE id = 1",
            cancellationToken);
        var users = await ScalarLongAsync(connection, "SELECT COUNT(*) FROM users", cancellationToken);
        if (version != SchemaVersion || users == 0)
            throw new InvalidOperationException("生成的 SQLite 数据库未通过结构和账号校验");

        if (mode == DatabaseMaintenanceMode.Seed)
        {
            var candidates = await ScalarLongAsync(connection, "SELECT COUNT(*) FROM candidate_profiles", cancellationToken);
            var results = await ScalarLongAsync(connection, "SELECT COUNT(*) FROM results", cancellationToken);
            if (candidates != 1200 || results != 10800)
                throw new InvalidOperationException($"演示数据校验失败：考生 {candidates}，成绩 {results}");
        }
    }

    /// <summary>
    /// Opens its own short-lived connection to the current target file, separate from the staging
    /// connections.
    /// </summary>
    private static async Task CheckpointSqliteAsync(string targetPath, CancellationToken cancellationToken)
    {
        await using var connection = await new RelationalConnectionFactory(DatabaseOptions.CreateSqlite(targetPath))
            .OpenAsync(cancellationToken);
        await ExecuteNonQueryAsync(connection, null, "PRAGMA wal_checkpoint(TRUNCATE)", [], cancellationToken);
    }

    /// <summary>
    /// Only removes files that exist, so it is harmless to call on paths that have no sidecars.
    /// </summary>
    private static void DeleteSqliteSidecars(string path)
    {
        foreach (var suffix in new[] { "-wal", "-shm" })
        {
            var sidecar = path + suffix;
            if (File.Exists(sidecar))
                File.Delete(sidecar);
        }
    }

    /// <summary>
    /// Counts every business table and collects entries such as "exams=3". Users are counted on
    /// their own and only reported above one, so a lone account does not block replacement; with
    /// two users the entry is "users=2".
    /// </summary>
    private async Task<List<string>> FindNonEmptyBusinessTablesAsync(
        DbConnection connection,
        CancellationToken cancellationToken)
    {
        var result = new List<string>();
        foreach (var table in BusinessTables)
        {
            var count = await ScalarLongAsync(connection, $"SELECT COUNT(*) FROM `{table}`", cancellationToken);
            if (count > 0)
                result.Add($"{table}={count}");
        }

        var users = await ScalarLongAsync(connection, "SELECT COUNT(*) FROM users", cancellationToken);
        if (users > 1)
            result.Add($"users={users}");

        return result;
    }

    /// <summary>
    /// True only when at least 1100 user ids match the usr_bulk_ pattern and all five listed school
    /// ids exist.
    /// </summary>
    private static async Task<bool> IsRecognizedDemoDatabaseAsync(
        DbConnection connection,
        CancellationToken cancellationToken)
    {
        var users = await ScalarLongAsync(
            connection,
            "SELECT COUNT(*) FROM users WHERE id LIKE 'usr_bulk_%'",
            cancellationToken);
        var schools = await ScalarLongAsync(
            connection,
            """
            SELECT COUNT(*) FROM schools
            WHERE id IN ('school_hz1', 'school_hz3', 'school_hz5', 'school_hz7', 'school_hz9')
            """,
            cancellationToken);
        return users >= 1100 && schools == 5;
    }

    /// <summary>
    /// Collects four table names per exam_data_partitions row and one per school_student_partitions
    /// row. If any name fails the pattern the whole replacement is refused before anything changes.
    /// Duplicates are removed with ordinal comparison.
    /// </summary>
    private static async Task<string[]> ReadPartitionTablesAsync(
        DbConnection connection,
        CancellationToken cancellationToken)
    {
        var tables = new List<string>();
        await using (var command = connection.CreateCommand())
        {
            command.CommandText =
                "SELECT candidates_table, admissions_table, results_table, centers_table FROM exam_data_partitions";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                for (var index = 0; index < 4; index++)
                    tables.Add(reader.GetString(index));
            }
        }

        await using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT students_table FROM school_student_partitions";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
                tables.Add(reader.GetString(0));
        }

        if (tables.Any(item => !PartitionTablePattern().IsMatch(item)))
            throw new InvalidOperationException("分表登记中存在非法表名，拒绝替换数据库");
        return tables.Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// The MySQL name is trimmed and lower-cased before comparison, so " MySQL " is rejected as
    /// "mysql"; an absent or blank name is rejected too.
    /// </summary>
    private void ValidateTarget()
    {
        if (_options.Client == "sqlite" && string.IsNullOrWhiteSpace(_options.SqlitePath))
            throw new InvalidOperationException("未指定 SQLite 数据库路径");
        if (_options.Client == "mysql")
        {
            var database = _options.MySqlDatabaseName?.Trim() ?? "";
            var lower = database.ToLowerInvariant();
            if (lower.Length == 0 || lower is "mysql" or "information_schema" or "performance_schema" or "sys")
                throw new InvalidOperationException("拒绝操作 MySQL 系统数据库：" + database);
        }
    }

    /// <summary>
    /// Windows compares SQLite paths ignoring case, so "C:\Db\a.db" confirms "c:\db\a.db". MySQL
    /// names and non-Windows paths must match exactly, with no trimming.
    /// </summary>
    private void RequireConfirmedTarget(string? confirmedTarget)
    {
        var target = _options.Client == "sqlite"
            ? _options.SqlitePath
            : _options.MySqlDatabaseName;
        var comparison = _options.Client == "sqlite" && OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        if (string.IsNullOrWhiteSpace(confirmedTarget) || !string.Equals(target, confirmedTarget, comparison))
            throw new InvalidOperationException($"这是破坏性操作。请使用 --confirm-target \"{target}\" 明确确认目标");
    }

    /// <summary>
    /// Every initializer gets its own connection factory bound to the given options, so staging and
    /// target never share connections.
    /// </summary>
    private static DatabaseInitializer CreateInitializer(DatabaseOptions targetOptions)
        => new(new RelationalConnectionFactory(targetOptions), targetOptions, new PasswordCompatibilityService());

    /// <summary>
    /// Single throws unless exactly one manifest resource name ends with the seed file name. JSON
    /// property names are matched case-insensitively.
    /// </summary>
    private static async Task<DemoSeedPayload> LoadDemoSeedAsync(CancellationToken cancellationToken)
    {
        var assembly = typeof(DatabaseMaintenanceService).Assembly;
        var resourceName = assembly.GetManifestResourceNames()
            .Single(item => item.EndsWith("demo-seed-operations.json.gz", StringComparison.Ordinal));
        await using var source = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("内置演示数据包不存在");
        await using var gzip = new GZipStream(source, CompressionMode.Decompress);
        var payload = await JsonSerializer.DeserializeAsync<DemoSeedPayload>(
            gzip,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
            cancellationToken);
        return payload ?? throw new InvalidOperationException("内置演示数据包格式无效");
    }

    private static string RewriteParameters(string sql, int count)
    {
        var index = 0;
        var result = ParameterPattern().Replace(sql, _ => $"@p{index++}");
        if (index != count)
            throw new InvalidOperationException($"演示数据 SQL 参数数量不匹配：预期 {index}，实际 {count}");
        return result;
    }

    /// <summary>
    /// Numbers become long when they fit, so 3 becomes 3L and 2.5 becomes 2.5 as a double. Booleans
    /// become 1 or 0 and null becomes DBNull. Objects and arrays are passed as their raw JSON text.
    /// </summary>
    private static object JsonValue(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Null => DBNull.Value,
        JsonValueKind.String => value.GetString() ?? "",
        JsonValueKind.Number when value.TryGetInt64(out var integer) => integer,
        JsonValueKind.Number => value.GetDouble(),
        JsonValueKind.True => 1,
        JsonValueKind.False => 0,
        _ => value.GetRawText()
    };

    /// <summary>
    /// A null transaction is used for statements that must run outside any transaction, such as the
    /// session switches and DROP TABLE.
    /// </summary>
    private static async Task ExecuteNonQueryAsync(
        DbConnection connection,
        DbTransaction? transaction,
        string sql,
        IReadOnlyList<object> values,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Transaction = transaction;
        for (var index = 0; index < values.Count; index++)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = $"@p{index}";
            parameter.Value = values[index];
            command.Parameters.Add(parameter);
        }
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// ExecuteScalar returns null when a query yields no row, and Convert.ToInt64 turns that null
    /// into 0.
    /// </summary>
    private static async Task<long> ScalarLongAsync(
        DbConnection connection,
        string sql,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        var result = await command.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt64(result, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Matches each literal question mark anywhere in the SQL text.
    /// </summary>
    [GeneratedRegex("\\?", RegexOptions.CultureInvariant)]
    private static partial Regex ParameterPattern();

    /// <summary>
    /// A lowercase letter followed by up to 63 lowercase letters, digits or underscores, so 1 to 64
    /// characters and no backticks.
    /// </summary>
    [GeneratedRegex("^[a-z][a-z0-9_]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex PartitionTablePattern();

    /// <summary>
    /// Order matters: ClearApplicationDataAsync deletes in reverse of it, and the dry run requires
    /// every entry to exist.
    /// </summary>
    private static readonly string[] RelationalTables =
    [
        "schema_metadata", "organization", "schools", "school_classes",
        "school_student_partitions", "users", "candidate_profiles", "notices", "exams", "exam_data_partitions",
        "exam_subjects", "registrations", "registration_subjects", "admission_number_rules",
        "exam_arrangement_plans", "admit_cards", "admit_card_subjects", "results", "test_centers",
        "test_rooms", "center_change_requests", "center_change_rooms", "number_rules",
        "number_rule_segments", "candidate_account_batches", "candidate_account_batch_items",
        "workflow_definitions", "workflow_steps", "workflow_instances", "workflow_actions",
        "admission_records", "audit_logs"
    ];

    /// <summary>
    /// Excludes users, which FindNonEmptyBusinessTablesAsync counts separately with its own
    /// threshold.
    /// </summary>
    private static readonly string[] BusinessTables =
    [
        "schools", "school_classes", "candidate_profiles", "notices", "exams", "exam_subjects",
        "registrations", "registration_subjects", "exam_arrangement_plans", "admit_cards",
        "admit_card_subjects", "results", "test_centers", "test_rooms", "center_change_requests",
        "center_change_rooms", "candidate_account_batches", "candidate_account_batch_items",
        "workflow_instances", "workflow_actions", "admission_records", "audit_logs"
    ];

    /// <summary>
    /// Deserialized from the embedded resource; SchemaVersion gates the import, Summary is
    /// returned, and Operations run in array order.
    /// </summary>
    private sealed record DemoSeedPayload(
        int Version,
        int SchemaVersion,
        string GeneratedAt,
        DemoSeedSummary Summary,
        DemoSeedOperation[] Operations);

    /// <summary>
    /// The JSON property "params" maps to Parameters; its element count must equal the number of
    /// "?" placeholders in Sql.
    /// </summary>
    private sealed record DemoSeedOperation(string Sql, [property: JsonPropertyName("params")] JsonElement[] Parameters);
}
