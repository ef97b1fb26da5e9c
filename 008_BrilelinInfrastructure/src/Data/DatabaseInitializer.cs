/*
 * Creates the database schema from an embedded SQL script chosen by the configured client name,
 * then seeds base rows: schema metadata, one organization, an initial admin user, a default number
 * rule, admission number rules and approval workflows. InitializeAsync opens one connection, runs
 * the script (as a single command for sqlite, split into statements otherwise) and then calls
 * SeedBaseStateAsync with no transaction. SeedBaseStateAsync is internal, so other code can run
 * the same seeding inside its own transaction. Every seeding step first counts rows in its table
 * and skips when rows already exist, except schema_metadata, where an older stored version aborts
 * the run. All SQL goes through ExecuteAsync and ScalarLongAsync, which pass the shared connection
 * and the optional transaction to each command.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Brilelin.Infrastructure.Authentication;

namespace Brilelin.Infrastructure.Data;

/// <summary>
/// Holds only its injected dependencies; the SQL and seed values are fixed in the methods below.
/// </summary>
internal sealed class DatabaseInitializer
{
    /// <summary>
    /// Written as both schema_version and app_version on a fresh database. A stored version below
    /// this value makes SeedBaseStateAsync throw; an equal or higher one is accepted.
    /// </summary>
    private const int SchemaVersion = 20;
    /// <summary>
    /// The surrounding newlines mean the marker only matches when it sits on its own line, after
    /// line endings have been normalized to "\n".
    /// </summary>
    private const string MySqlStatementSeparator = "\n-- BRILELIN-STATEMENT\n";

    private readonly IRelationalConnectionFactory _connectionFactory;
    private readonly DatabaseOptions _options;
    /// <summary>
    /// Used only to hash the initial admin password.
    /// </summary>
    private readonly PasswordCompatibilityService _passwords;

    public DatabaseInitializer(
        IRelationalConnectionFactory connectionFactory,
        DatabaseOptions options,
        PasswordCompatibilityService passwords)
    {
        _connectionFactory = connectionFactory;
        _options = options;
        _passwords = passwords;
    }

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // The connection is disposed when this method returns, so seeding must finish on it first.
        await using var connection = await _connectionFactory.OpenAsync(cancellationToken);

        // With client "sqlite", this loads the single resource whose name ends in
        // "Schema.sqlite.sql".
        var schema = await ReadSchemaAsync(_options.Client, cancellationToken);
        // The sqlite branch sends the whole script as one command; any other client value takes
        // the split path.
        if (_options.Client == "sqlite")
        {
            await ExecuteAsync(connection, schema, cancellationToken);
        }
        else
        {
            // Normalizing CRLF to "\n" lets the separator match. RemoveEmptyEntries and
            // TrimEntries drop blank pieces, so a trailing marker produces no empty command.
            foreach (var statement in schema.ReplaceLineEndings("\n")
                         .Split(MySqlStatementSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                await ExecuteAsync(connection, statement, cancellationToken);
            }
        }

        // With a null transaction, each seed insert commits on its own; a failure midway leaves
        // the earlier rows in place.
        await SeedBaseStateAsync(connection, null, cancellationToken);
    }

    internal async Task SeedBaseStateAsync(
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction? transaction,
        CancellationToken cancellationToken)
    {
        // A single UTC timestamp is shared by every row seeded in this call. The invariant culture
        // and fixed pattern give the same text on any machine, with milliseconds and a literal Z.
        var now = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

        // An empty table means a fresh database, so the metadata row is created with id 1.
        if (!await ExistsAsync(connection, transaction, "schema_metadata", cancellationToken))
        {
            await ExecuteAsync(connection,
                """
                INSERT INTO schema_metadata (id, schema_version, app_version, self_registration_enabled, created_at)
                VALUES (1, @version, @version, 0, @createdAt)
                """,
                new Dictionary<string, object?>
                {
                    ["@version"] = SchemaVersion,
                    ["@createdAt"] = now
                },
                transaction,
                cancellationToken);
        }
        else
        {
            // Only row 1 is read. If no such row exists, ExecuteScalar returns null and
            // Convert.ToInt64 turns it into 0, which is below SchemaVersion and throws.
            var existingVersion = await ScalarLongAsync(connection, "SELECT schema_version FROM schema_metadata WHERE id = 1", transaction, cancellationToken);
            if (existingVersion < SchemaVersion)
            {
                throw new InvalidOperationException($"数据库结构版本为 {existingVersion}，低于 ASP.NET Core 要求的 {SchemaVersion}；请先备份并执行旧版本升级流程");
            }
        }

        // The organization row with id 1 is inserted only when the table has no rows at all.
        if (!await ExistsAsync(connection, transaction, "organization", cancellationToken))
        {
            await ExecuteAsync(connection,
                "INSERT INTO organization (id, name, code, phone, address) VALUES (1, @name, @code, '', '')",
                new Dictionary<string, object?>
                {
                    ["@name"] = "考试服务平台",
                    ["@code"] = "EXAM-SERVICE"
                },
                transaction,
                cancellationToken);
        }

        // The admin is created only when the users table is completely empty. Existing users, even
        // non-admins, suppress it.
        if (await ScalarLongAsync(connection, "SELECT COUNT(*) FROM users", transaction, cancellationToken) == 0)
        {
            // A missing, empty or whitespace-only username falls back to "admin" in the parameters
            // below.
            var adminUsername = Environment.GetEnvironmentVariable("INITIAL_ADMIN_USERNAME")?.Trim();
            // This value is not trimmed. If the variable is set but empty, it is not null, so the
            // empty string is hashed and must_change_password becomes 0.
            var configuredPassword = Environment.GetEnvironmentVariable("INITIAL_ADMIN_PASSWORD");
            // The built-in password must be changed after the first sign-in.
            var adminPassword = configuredPassword ?? "Admin123!";
            // A missing or blank display name falls back to the built-in default name in the
            // parameters below.
            var adminName = Environment.GetEnvironmentVariable("INITIAL_ADMIN_DISPLAY_NAME")?.Trim();
            // The fixed id 'usr_admin' is referenced as created_by and updated_by by the number
            // rule and workflow seeds that follow.
            await ExecuteAsync(connection,
                """
                INSERT INTO users (
                  id, username, password_hash, role, admin_level, active, must_change_password,
                  totp_enabled, totp_recovery_codes, display_name, created_at
                ) VALUES (
                  'usr_admin', @username, @passwordHash, 'admin', 'super', 1, @mustChangePassword, 0, '[]', @displayName, @createdAt
                )
                """,
                new Dictionary<string, object?>
                {
                    ["@username"] = string.IsNullOrWhiteSpace(adminUsername) ? "admin" : adminUsername,
                    ["@passwordHash"] = _passwords.Hash(adminPassword),
                    ["@mustChangePassword"] = configuredPassword is null ? 1 : 0,
                    ["@displayName"] = string.IsNullOrWhiteSpace(adminName) ? "系统管理员" : adminName,
                    ["@createdAt"] = now
                },
                transaction,
                cancellationToken);
        }

        // These run after the admin insert because their rows name 'usr_admin'. Each one checks
        // its own table independently.
        await SeedNumberRuleAsync(connection, transaction, now, cancellationToken);
        await SeedAdmissionNumberRulesAsync(connection, transaction, now, cancellationToken);
        await SeedWorkflowsAsync(connection, transaction, now, cancellationToken);
    }

    private static async Task SeedNumberRuleAsync(
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction? transaction,
        string now,
        CancellationToken cancellationToken)
    {
        // Any existing rule skips the whole step, so segments are only ever inserted together with
        // rule_default.
        if (await ScalarLongAsync(connection, "SELECT COUNT(*) FROM number_rules", transaction, cancellationToken) > 0)
        {
            return;
        }

        await ExecuteAsync(connection,
            """
            INSERT INTO number_rules (id, name, `separator`, active, created_by, updated_at)
            VALUES ('rule_default', @name, '-', 1, 'usr_admin', @updatedAt)
            """,
            new Dictionary<string, object?>
            {
                ["@name"] = "年度学校性别流水号",
                ["@updatedAt"] = now
            },
            transaction,
            cancellationToken);

        // Tuple order is (id, position, type, value, width). Year and sequence carry width 4;
        // school_code and gender carry 0.
        var segments = new[]
        {
            ("segment_year", 1, "year", "", 4),
            ("segment_school", 2, "school_code", "", 0),
            ("segment_gender", 3, "gender", "", 0),
            ("segment_sequence", 4, "sequence", "", 4)
        };

        // Every segment is linked to the 'rule_default' row inserted just above.
        foreach (var segment in segments)
        {
            await ExecuteAsync(connection,
                """
                INSERT INTO number_rule_segments (id, rule_id, position, type, value, width)
                VALUES (@id, 'rule_default', @position, @type, @value, @width)
                """,
                new Dictionary<string, object?>
                {
                    ["@id"] = segment.Item1,
                    ["@position"] = segment.Item2,
                    ["@type"] = segment.Item3,
                    ["@value"] = segment.Item4,
                    ["@width"] = segment.Item5
                },
                transaction,
                cancellationToken);
        }
    }

    private static async Task SeedAdmissionNumberRulesAsync(
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction? transaction,
        string now,
        CancellationToken cancellationToken)
    {
        // Any existing admission rule skips all four seeds, so a partly deleted set is not
        // refilled.
        if (await ScalarLongAsync(connection, "SELECT COUNT(*) FROM admission_number_rules", transaction, cancellationToken) > 0)
        {
            return;
        }

        // Each example's length matches the sum of its fixed widths. For instance, 6 + 3 + 2 = 11
        // characters for the first rule and 6 + 3 + 4 = 13 for the second. School-code segments
        // have a null width.
        var rules = new[]
        {
            new AdmissionRule("admit_rule_district_room_seat", "district_room_seat", "县区编号 + 考场号 + 座位号", "适合县区统一组织，号码直接反映县区、考试考场与座位。", "32070603108", new[]
            {
                new AdmissionSegment("district_code", "县区编号", 6),
                new AdmissionSegment("exam_room_code", "考场号", 3),
                new AdmissionSegment("seat", "座位号", 2)
            }),
            new AdmissionRule("admit_rule_district_room_sequence", "district_room_sequence", "县区号 + 考场号 + 流水号", "以县区为流水边界，适合不希望座位号直接出现在号码中的场景。", "3207060310028", new[]
            {
                new AdmissionSegment("district_code", "县区号", 6),
                new AdmissionSegment("exam_room_code", "考场号", 3),
                new AdmissionSegment("sequence", "流水号", 4)
            }),
            new AdmissionRule("admit_rule_center_school_room_seat", "center_school_room_seat", "考点学校代码 + 考场号 + 座位号", "号码前缀取考点所属学校代码，便于考点现场快速识别。", "HZ0303108", new[]
            {
                new AdmissionSegment("center_school_code", "考点学校代码", null),
                new AdmissionSegment("exam_room_code", "考场号", 3),
                new AdmissionSegment("seat", "座位号", 2)
            }),
            new AdmissionRule("admit_rule_candidate_school_room_seat", "candidate_school_room_seat", "考生学校代码 + 考场号 + 座位号", "号码前缀保留考生学籍学校代码，适合按生源学校归档。", "HZ0103108", new[]
            {
                new AdmissionSegment("candidate_school_code", "考生学校代码", null),
                new AdmissionSegment("exam_room_code", "考场号", 3),
                new AdmissionSegment("seat", "座位号", 2)
            })
        };

        foreach (var rule in rules)
        {
            var segments = JsonSerializer.Serialize(rule.Segments.Select(item => new
            {
                item.Source,
                item.Label,
                item.Width
            }));
            // Admission rules are stored with an empty separator, so segment values are
            // concatenated directly, as in the example strings.
            await ExecuteAsync(connection,
                """
                INSERT INTO admission_number_rules (
                  id, code, name, description, `separator`, segments_json, example, active, created_at
                ) VALUES (
                  @id, @code, @name, @description, '', @segments, @example, 1, @createdAt
                )
                """,
                new Dictionary<string, object?>
                {
                    ["@id"] = rule.Id,
                    ["@code"] = rule.Code,
                    ["@name"] = rule.Name,
                    ["@description"] = rule.Description,
                    ["@segments"] = segments,
                    ["@example"] = rule.Example,
                    ["@createdAt"] = now
                },
                transaction,
                cancellationToken);
        }
    }

    private static async Task SeedWorkflowsAsync(
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction? transaction,
        string now,
        CancellationToken cancellationToken)
    {
        // Any existing workflow definition skips all five seeds, along with their steps.
        if (await ScalarLongAsync(connection, "SELECT COUNT(*) FROM workflow_definitions", transaction, cancellationToken) > 0)
        {
            return;
        }

        // Each step's Level is stored in workflow_steps.admin_level. Step order in each array
        // becomes its position.
        var workflows = new[]
        {
            new Workflow("workflow_profile", "profile_change", "考生信息修改审批", new[]
            {
                new WorkflowStep("workflow_profile_step_1", "学校学籍复核", "school"),
                new WorkflowStep("workflow_profile_step_2", "考试中心终审", "super")
            }),
            new Workflow("workflow_registration", "registration_review", "考试报名审核", new[]
            {
                new WorkflowStep("workflow_registration_step_1", "学校报名初审", "school"),
                new WorkflowStep("workflow_registration_step_2", "考试中心终审", "super")
            }),
            new Workflow("workflow_center", "center_change", "考点考场变更审批", new[]
            {
                new WorkflowStep("workflow_center_step_1", "考试中心考务终审", "super")
            }),
            new Workflow("workflow_account_batch", "candidate_account_batch", "批量报名号申领审批", new[]
            {
                new WorkflowStep("workflow_account_batch_step_1", "考试中心账号终审", "super")
            }),
            new Workflow("workflow_score_appeal", "score_appeal", "考生成绩复议", new[]
            {
                new WorkflowStep("workflow_score_appeal_step_1", "班级情况核验", "class"),
                new WorkflowStep("workflow_score_appeal_step_2", "学校成绩复核", "school"),
                new WorkflowStep("workflow_score_appeal_step_3", "考试中心终审", "super")
            })
        };

        // Each definition is inserted before its steps, and the steps refer back to it through
        // workflowId.
        foreach (var workflow in workflows)
        {
            await ExecuteAsync(connection,
                """
                INSERT INTO workflow_definitions (id, business_type, name, active, updated_by, updated_at)
                VALUES (@id, @type, @name, 1, 'usr_admin', @updatedAt)
                """,
                new Dictionary<string, object?>
                {
                    ["@id"] = workflow.Id,
                    ["@type"] = workflow.Type,
                    ["@name"] = workflow.Name,
                    ["@updatedAt"] = now
                },
                transaction,
                cancellationToken);

            // Positions are 1-based from array order. For example, the score appeal steps get
            // positions 1, 2 and 3.
            for (var index = 0; index < workflow.Steps.Length; index++)
            {
                var step = workflow.Steps[index];
                await ExecuteAsync(connection,
                    """
                    INSERT INTO workflow_steps (id, workflow_id, position, name, admin_level)
                    VALUES (@id, @workflowId, @position, @name, @level)
                    """,
                    new Dictionary<string, object?>
                    {
                        ["@id"] = step.Id,
                        ["@workflowId"] = workflow.Id,
                        ["@position"] = index + 1,
                        ["@name"] = step.Name,
                        ["@level"] = step.Level
                    },
                    transaction,
                    cancellationToken);
            }
        }
    }

    /// <summary>
    /// The table name is interpolated into the SQL, not bound as a parameter. Callers here pass
    /// fixed literals only.
    /// </summary>
    private static async Task<bool> ExistsAsync(
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction? transaction,
        string table,
        CancellationToken cancellationToken)
    {
        return await ScalarLongAsync(connection, $"SELECT COUNT(*) FROM {table}", transaction, cancellationToken) > 0;
    }

    /// <summary>
    /// Convert.ToInt64 accepts whichever numeric type the provider returns for COUNT(*) or an
    /// integer column, and yields 0 for a null result.
    /// </summary>
    private static async Task<long> ScalarLongAsync(
        System.Data.Common.DbConnection connection,
        string sql,
        System.Data.Common.DbTransaction? transaction,
        CancellationToken cancellationToken)
    {
        // The command joins the caller's transaction, if any, so reads see uncommitted seed rows
        // from the same transaction.
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Transaction = transaction;
        var value = await command.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Used for schema statements, which take no parameters and run outside any transaction.
    /// </summary>
    private static Task ExecuteAsync(
        System.Data.Common.DbConnection connection,
        string sql,
        CancellationToken cancellationToken)
        => ExecuteAsync(connection, sql, Array.Empty<KeyValuePair<string, object?>>(), null, cancellationToken);

    /// <summary>
    /// Accepts either a dictionary or an empty array as values. Parameters are matched by name, so
    /// their order does not matter.
    /// </summary>
    private static async Task ExecuteAsync(
        System.Data.Common.DbConnection connection,
        string sql,
        IReadOnlyCollection<KeyValuePair<string, object?>> values,
        System.Data.Common.DbTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Transaction = transaction;
        foreach (var value in values)
        {
            // Each parameter is created by the command itself, so its type matches whichever
            // provider the connection belongs to.
            var parameter = command.CreateParameter();
            parameter.ParameterName = value.Key;
            parameter.Value = value.Value;
            command.Parameters.Add(parameter);
        }

        // The affected-row count is ignored; only provider exceptions signal failure.
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private static async Task<string> ReadSchemaAsync(string client, CancellationToken cancellationToken)
    {
        var assembly = typeof(DatabaseInitializer).Assembly;
        // The match uses this suffix with ordinal comparison, so the client name must match the
        // resource name's case exactly.
        var resourceSuffix = $"Schema.{client}.sql";
        // Single throws if no resource ends with the suffix, or if more than one does, for example
        // when the client name has no bundled script.
        var resourceName = assembly.GetManifestResourceNames()
            .Single(item => item.EndsWith(resourceSuffix, StringComparison.Ordinal));
        // The null check covers a resource name that was listed but cannot be opened as a stream.
        await using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("内置数据库结构资源不存在");

        // The script is read in full into memory before any statement runs.
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync(cancellationToken);
    }

    /// <summary>
    /// Seed definition for a workflow and its ordered steps.
    /// </summary>
    private sealed record Workflow(string Id, string Type, string Name, WorkflowStep[] Steps);

    private sealed record WorkflowStep(string Id, string Name, string Level);

    /// <summary>
    /// Seed definition for an admission number rule; Segments is serialized into segments_json.
    /// </summary>
    private sealed record AdmissionRule(
        string Id,
        string Code,
        string Name,
        string Description,
        string Example,
        AdmissionSegment[] Segments);

    /// <summary>
    /// A null Width is written to JSON as null rather than omitted.
    /// </summary>
    private sealed record AdmissionSegment(string Source, string Label, int? Width);
}
