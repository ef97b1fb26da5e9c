/*
 * Reads and writes login, registration and profile data through connections opened by an injected
 * factory, one connection per public call. User lookups share one column list and one row mapper.
 * Self-registration and the password and TOTP updates each run inside a single transaction, which
 * commits only when every statement in it has succeeded and rolls back on an early return or an
 * exception. Profile, organization and admin-scope reads return JSON or display text, with
 * fallback labels when a value is absent. Private static helpers build parameterized commands and
 * turn raw column values into strings, booleans, longs and arrays, mapping DBNull to null or a
 * default.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Brilelin.Infrastructure.Data;

namespace Brilelin.Infrastructure.Authentication;

/// <summary>
/// Holds no state besides the read-only connection factory, and every connection, command and
/// reader it opens is disposed before the method returns.
/// </summary>
internal sealed class AuthenticationRepository
{
    private readonly IRelationalConnectionFactory connectionFactory;
    /// <summary>
    /// ReadUser looks up each of these columns by name, so a column removed from this list makes
    /// that lookup fail for both user queries.
    /// </summary>
    private const string UserColumns = """
id, username, candidate_number, password_hash, role, admin_level, school_id, class_id, active,
must_change_password, totp_enabled, totp_secret_encrypted, totp_recovery_codes,
totp_last_used_step, archived_at, display_name
""";

    public AuthenticationRepository(IRelationalConnectionFactory connectionFactory)
    {
        this.connectionFactory = connectionFactory;
    }

    /// <summary>
    /// The columns are lowered but the parameter is not, so the caller must pass the account
    /// already in lower case to match. With no ORDER BY, LIMIT 1 lets the database pick when more
    /// than one row matches.
    /// </summary>
    public Task<AuthenticationUser?> FindUserByAccountAsync(string account, CancellationToken cancellationToken) =>
        QueryUserAsync(
            $"SELECT {UserColumns} FROM users WHERE LOWER(username) = @account OR LOWER(COALESCE(candidate_number, '')) = @account LIMIT 1",
            [new SqlParameterValue("@account", account)],
            cancellationToken);

    /// <summary>
    /// Exact id match; QueryUserAsync returns null when no row is found.
    /// </summary>
    public Task<AuthenticationUser?> FindUserByIdAsync(string id, CancellationToken cancellationToken) =>
        QueryUserAsync(
            $"SELECT {UserColumns} FROM users WHERE id = @id LIMIT 1",
            [new SqlParameterValue("@id", id)],
            cancellationToken);

    /// <summary>
    /// Returns 403 when self-registration is off, 400 for an invalid school or class, 409 when no
    /// usable numbering rule exists, and 201 with the generated number on success. Each early
    /// return rolls back first, so nothing is written unless both inserts succeed.
    /// </summary>
    public async Task<RegistrationCreationResult> CreateSelfRegisteredCandidateAsync(
        string name,
        string gender,
        string schoolId,
        string classId,
        string passwordHash,
        CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            var enabledValue = await ScalarAsync(
                connection,
                transaction,
                "SELECT self_registration_enabled FROM schema_metadata WHERE id = 1",
                [],
                cancellationToken);
            // A missing settings row and a NULL column both count as disabled, and
            // Convert.ToBoolean also accepts numeric 0 and 1.
            if (enabledValue == null || !Convert.ToBoolean(enabledValue, CultureInfo.InvariantCulture))
            {
                await transaction.RollbackAsync(cancellationToken);
                return new RegistrationCreationResult(403, null, "当前未开放自主注册，请使用学校下发的报名号和初始密码登录");
            }

            // The school must be active and flagged as a source school, and the class must be
            // active and belong to that same school, so a class id from another school yields 400.
            var schoolName = await ScalarAsync(
                connection,
                transaction,
                "SELECT name FROM schools WHERE id = @schoolId AND active = 1 AND is_source_school = 1",
                [new SqlParameterValue("@schoolId", schoolId)],
                cancellationToken);
            var className = await ScalarAsync(
                connection,
                transaction,
                "SELECT name FROM school_classes WHERE id = @classId AND school_id = @schoolId AND active = 1",
                [new SqlParameterValue("@classId", classId), new SqlParameterValue("@schoolId", schoolId)],
                cancellationToken);
            if (schoolName == null || className == null)
            {
                await transaction.RollbackAsync(cancellationToken);
                return new RegistrationCreationResult(400, null, "请选择有效的学校和班级");
            }

            // ruleId stays null when no active rule exists, which the check below turns into 409.
            string? ruleId = null;
            var separator = string.Empty;
            // Takes the most recently updated active rule, with id as the tie-breaker. The
            // separator column name is quoted as an identifier.
            await using (var ruleCommand = CreateCommand(connection, """
SELECT id, `separator` FROM number_rules
WHERE active = 1 ORDER BY updated_at DESC, id LIMIT 1
""", [], transaction))
            await using (var reader = await ruleCommand.ExecuteReaderAsync(cancellationToken))
            {
                if (await reader.ReadAsync(cancellationToken))
                {
                    ruleId = ReadString(reader, "id");
                    separator = ReadString(reader, "separator");
                }
            }
            if (ruleId == null)
            {
                await transaction.RollbackAsync(cancellationToken);
                return new RegistrationCreationResult(409, null, "尚未配置可用的报名号生成规则");
            }

            // Segments are kept in position order, with id breaking ties. A NULL value becomes
            // empty, and width goes through Convert so any numeric column type is accepted.
            var segments = new List<NumberRuleSegment>();
            await using (var segmentsCommand = CreateCommand(connection, """
SELECT type, value, width FROM number_rule_segments
WHERE rule_id = @ruleId ORDER BY position, id
""", [new SqlParameterValue("@ruleId", ruleId)], transaction))
            await using (var reader = await segmentsCommand.ExecuteReaderAsync(cancellationToken))
            {
                while (await reader.ReadAsync(cancellationToken))
                {
                    segments.Add(new NumberRuleSegment(
                        ReadString(reader, "type"),
                        ReadOptionalString(reader, "value") ?? string.Empty,
                        Convert.ToInt32(reader.GetValue(reader.GetOrdinal("width")), CultureInfo.InvariantCulture)));
                }
            }
            // A rule without segments would join to an empty number, so it is rejected the same
            // way as a missing rule.
            if (segments.Count == 0)
            {
                await transaction.RollbackAsync(cancellationToken);
                return new RegistrationCreationResult(409, null, "尚未配置可用的报名号生成规则");
            }

            // The year comes from the local clock, while the stored timestamps below use UTC.
            var year = DateTime.Now.Year.ToString(CultureInfo.InvariantCulture);
            // The code is read without the active filter, and a missing or NULL code becomes an
            // empty string.
            var schoolCodeValue = await ScalarAsync(
                connection,
                transaction,
                "SELECT code FROM schools WHERE id = @schoolId",
                [new SqlParameterValue("@schoolId", schoolId)],
                cancellationToken);
            var schoolCode = Convert.ToString(schoolCodeValue, CultureInfo.InvariantCulture) ?? string.Empty;
            // The prefix joins only the year and school code as their segments write them, with
            // empty values dropped. It is matched against stored numbers, so it only lines up with
            // them when the rule puts those segments first.
            var prefix = string.Join(separator,
                segments.Where(segment => segment.Type != "sequence")
                    .Select(segment => segment.Type switch
                    {
                        "year" => LastCharacters(year, Math.Max(2, segment.Width == 0 ? 4 : segment.Width)),
                        "school_code" => schoolCode,
                        _ => string.Empty
                    })
                    .Where(value => value.Length > 0));
            // Every stored candidate number is loaded, and matching against the prefix happens in
            // memory.
            var existingNumbers = new List<string>();
            await using (var command = CreateCommand(connection, """
SELECT candidate_number FROM users WHERE role = 'candidate' AND candidate_number IS NOT NULL
""", [], transaction))
            await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
            {
                while (await reader.ReadAsync(cancellationToken))
                {
                    existingNumbers.Add(ReadString(reader, "candidate_number"));
                }
            }
            // The sequence is one more than the count of stored numbers starting with the prefix.
            // An empty prefix counts all candidate numbers. For example, with segments school_code
            // "S01", gender and sequence and separator "-", the prefix is "S01", and three stored
            // numbers beginning "S01" give sequence 4.
            var sequence = existingNumbers.LongCount(number => prefix.Length == 0 || number.StartsWith(prefix, StringComparison.Ordinal)) + 1;
            // Continuing that example, a male registrant gets "S01-M-0004". A width of 0 means 4.
            // The year keeps at least its last 2 characters. The sequence is left-padded with
            // zeros but never shortened. Any other segment type emits its own value, trimmed, cut
            // to 20 characters and upper-cased.
            var generated = segments.Select(segment => segment.Type switch
            {
                "year" => LastCharacters(year, Math.Max(2, segment.Width == 0 ? 4 : segment.Width)),
                "school_code" => schoolCode.Length == 0 ? "NOSCHOOL" : schoolCode,
                "gender" => gender == "男" ? "M" : gender == "女" ? "F" : "X",
                "sequence" => sequence.ToString(CultureInfo.InvariantCulture).PadLeft(Math.Max(1, segment.Width == 0 ? 4 : segment.Width), '0'),
                _ => Clean(segment.Value, 20).ToUpperInvariant()
            });
            var registrationNumber = string.Join(separator, generated);

            // Ids take the form prefix_base36-milliseconds_eight-hex-characters, for example
            // "usr_<time>_<hex>".
            var userId = Uid("usr");
            var profileId = Uid("profile");
            // The "O" format writes a round-trip ISO 8601 timestamp. The same value is used as
            // both the user's created_at and the profile's updated_at.
            var now = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            // The generated number serves as both username and candidate number, so either account
            // lookup finds it. School and class stay NULL on the user row and live on the profile.
            // must_change_password is 0 because the registrant chose the password.
            await using (var command = CreateCommand(connection, """
INSERT INTO users (
  id, username, candidate_number, password_hash, role, admin_level, school_id, class_id,
  active, must_change_password, archived_at, archived_by, display_name, created_at
) VALUES (
  @id, @username, @candidateNumber, @passwordHash, 'candidate', NULL, NULL, NULL,
  1, 0, NULL, NULL, @displayName, @createdAt
)
""",
                [
                    new SqlParameterValue("@id", userId),
                    new SqlParameterValue("@username", registrationNumber),
                    new SqlParameterValue("@candidateNumber", registrationNumber),
                    new SqlParameterValue("@passwordHash", passwordHash),
                    new SqlParameterValue("@displayName", name),
                    new SqlParameterValue("@createdAt", now)
                ],
                transaction))
            {
                await command.ExecuteNonQueryAsync(cancellationToken);
            }
            // The profile keeps school and class names as text beside their ids, starts as
            // 'pending' with profile_completed 0, and gets a placeholder id number derived from
            // the user id.
            await using (var command = CreateCommand(connection, """
INSERT INTO candidate_profiles (
  id, user_id, name, gender, id_number, phone, email, school, grade, school_id, class_id,
  address, emergency_contact, emergency_phone, native_place, birth_date, ethnicity,
  postal_code, guardian_name, guardian_phone, profile_completed, status, review_note, updated_at
) VALUES (
  @id, @userId, @name, @gender, @idNumber, '', NULL, @school, @grade, @schoolId, @classId,
  NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, 0, 'pending', NULL, @updatedAt
)
""",
                [
                    new SqlParameterValue("@id", profileId),
                    new SqlParameterValue("@userId", userId),
                    new SqlParameterValue("@name", name),
                    new SqlParameterValue("@gender", gender),
                    new SqlParameterValue("@idNumber", $"PENDING-{userId}"),
                    new SqlParameterValue("@school", Convert.ToString(schoolName, CultureInfo.InvariantCulture)),
                    new SqlParameterValue("@grade", Convert.ToString(className, CultureInfo.InvariantCulture)),
                    new SqlParameterValue("@schoolId", schoolId),
                    new SqlParameterValue("@classId", classId),
                    new SqlParameterValue("@updatedAt", now)
                ],
                transaction))
            {
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            // Commits only after both inserts, so a user row never exists without its profile from
            // this path.
            await transaction.CommitAsync(cancellationToken);
            return new RegistrationCreationResult(201, registrationNumber, null);
        }
        catch
        {
            // Covers exceptions from any step. The early returns above have already rolled back on
            // their own.
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Returns null when the user has no profile row. Most optional text columns become empty
    /// strings, while schoolId, classId, reviewedAt and reviewerId keep null. specialty_types is
    /// stored JSON text turned back into an array.
    /// </summary>
    public async Task<JsonObject?> GetCandidateProfileAsync(string userId, CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(cancellationToken);
        await using var command = CreateCommand(connection, """
SELECT id, user_id, name, gender, id_number, phone, email, school, grade, school_id, class_id,
  province_code, province_name, city_code, city_name, district_code, district_name, address,
  emergency_contact, emergency_phone, native_place, birth_date, ethnicity, postal_code,
  guardian_name, guardian_phone, specialty_category, specialty_type, specialty_types,
  specialty_certificate, policy_eligibility, profile_completed, status, review_note,
  reviewed_at, reviewer_id, updated_at
FROM candidate_profiles WHERE user_id = @userId LIMIT 1
""", [new SqlParameterValue("@userId", userId)]);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        // Keys are camelCase versions of the column names.
        return new JsonObject
        {
            ["id"] = ReadString(reader, "id"),
            ["userId"] = ReadString(reader, "user_id"),
            ["name"] = ReadString(reader, "name"),
            ["gender"] = ReadOptionalString(reader, "gender") ?? string.Empty,
            ["idNumber"] = ReadString(reader, "id_number"),
            ["phone"] = ReadString(reader, "phone"),
            ["email"] = ReadOptionalString(reader, "email") ?? string.Empty,
            ["school"] = ReadOptionalString(reader, "school") ?? string.Empty,
            ["grade"] = ReadOptionalString(reader, "grade") ?? string.Empty,
            ["schoolId"] = ReadOptionalString(reader, "school_id"),
            ["classId"] = ReadOptionalString(reader, "class_id"),
            ["provinceCode"] = ReadOptionalString(reader, "province_code") ?? string.Empty,
            ["provinceName"] = ReadOptionalString(reader, "province_name") ?? string.Empty,
            ["cityCode"] = ReadOptionalString(reader, "city_code") ?? string.Empty,
            ["cityName"] = ReadOptionalString(reader, "city_name") ?? string.Empty,
            ["districtCode"] = ReadOptionalString(reader, "district_code") ?? string.Empty,
            ["districtName"] = ReadOptionalString(reader, "district_name") ?? string.Empty,
            ["address"] = ReadOptionalString(reader, "address") ?? string.Empty,
            ["emergencyContact"] = ReadOptionalString(reader, "emergency_contact") ?? string.Empty,
            ["emergencyPhone"] = ReadOptionalString(reader, "emergency_phone") ?? string.Empty,
            ["nativePlace"] = ReadOptionalString(reader, "native_place") ?? string.Empty,
            ["birthDate"] = ReadOptionalString(reader, "birth_date") ?? string.Empty,
            ["ethnicity"] = ReadOptionalString(reader, "ethnicity") ?? string.Empty,
            ["postalCode"] = ReadOptionalString(reader, "postal_code") ?? string.Empty,
            ["guardianName"] = ReadOptionalString(reader, "guardian_name") ?? string.Empty,
            ["guardianPhone"] = ReadOptionalString(reader, "guardian_phone") ?? string.Empty,
            ["specialtyCategory"] = ReadOptionalString(reader, "specialty_category") ?? string.Empty,
            ["specialtyType"] = ReadOptionalString(reader, "specialty_type") ?? string.Empty,
            ["specialtyTypes"] = ParseArray(ReadOptionalString(reader, "specialty_types")),
            ["specialtyCertificate"] = ReadOptionalString(reader, "specialty_certificate") ?? string.Empty,
            ["policyEligibility"] = ReadOptionalString(reader, "policy_eligibility") ?? string.Empty,
            ["profileCompleted"] = ReadBoolean(reader, "profile_completed"),
            ["status"] = ReadString(reader, "status"),
            ["reviewNote"] = ReadOptionalString(reader, "review_note") ?? string.Empty,
            ["reviewedAt"] = JsonValue.Create(ReadOptionalString(reader, "reviewed_at")),
            ["reviewerId"] = JsonValue.Create(ReadOptionalString(reader, "reviewer_id")),
            ["updatedAt"] = ReadString(reader, "updated_at")
        };
    }

    /// <summary>
    /// The organization is the fixed row with id 1. A missing row or NULL name gives the built-in
    /// default label; otherwise the name is trimmed and cut to 80 characters.
    /// </summary>
    public async Task<string> GetOrganizationNameAsync(CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(cancellationToken);
        await using var command = CreateCommand(connection, "SELECT name FROM organization WHERE id = 1", []);
        var value = await command.ExecuteScalarAsync(cancellationToken);
        return value == null || value is DBNull ? "考试服务平台" : Clean(Convert.ToString(value, CultureInfo.InvariantCulture), 80);
    }

    /// <summary>
    /// A null admin level counts as super and gets the all-schools label without touching the
    /// database. School-level admins get the school name, and any other level gets "school ·
    /// class". A missing id or row falls back to a placeholder label.
    /// </summary>
    public async Task<string> GetAdminScopeLabelAsync(AuthenticationUser user, CancellationToken cancellationToken)
    {
        if ((user.AdminLevel ?? "super") == "super")
        {
            return "全部学校与班级";
        }

        await using var connection = await connectionFactory.OpenAsync(cancellationToken);
        var school = await ScalarStringAsync(connection, "SELECT name FROM schools WHERE id = @id", user.SchoolId, cancellationToken) ?? "未绑定学校";
        if (user.AdminLevel == "school")
        {
            return school;
        }

        var className = await ScalarStringAsync(connection, "SELECT name FROM school_classes WHERE id = @id", user.ClassId, cancellationToken) ?? "未绑定班级";
        return $"{school} · {className}";
    }

    /// <summary>
    /// Writes the hash and flag already set on the user object. An audit row is added only when
    /// logId, action and detail are all non-null.
    /// </summary>
    public Task UpdatePasswordAsync(
        AuthenticationUser user,
        string? logId,
        string? action,
        string? detail,
        CancellationToken cancellationToken)
        => ExecuteUserUpdateWithAuditAsync(
            "UPDATE users SET password_hash = @passwordHash, must_change_password = @mustChangePassword WHERE id = @id",
            [
                new SqlParameterValue("@passwordHash", user.PasswordHash),
                new SqlParameterValue("@mustChangePassword", user.MustChangePassword == true ? 1 : 0),
                new SqlParameterValue("@id", user.Id)
            ],
            user,
            logId,
            action,
            detail,
            cancellationToken);

    /// <summary>
    /// Recovery codes are stored as JSON array text, the form ParseStringArray reads back. A null
    /// list serializes to "null", which reads back as empty. A null last-used step is stored as
    /// NULL through CreateCommand.
    /// </summary>
    public Task UpdateTotpSecurityAsync(
        AuthenticationUser user,
        string? logId,
        string? action,
        string? detail,
        CancellationToken cancellationToken)
        => ExecuteUserUpdateWithAuditAsync(
            """
UPDATE users SET totp_enabled = @enabled, totp_secret_encrypted = @secret,
  totp_recovery_codes = @recoveryCodes, totp_last_used_step = @lastUsedStep
WHERE id = @id
""",
            [
                new SqlParameterValue("@enabled", user.TotpEnabled == true ? 1 : 0),
                new SqlParameterValue("@secret", user.TotpSecretEncrypted),
                new SqlParameterValue("@recoveryCodes", JsonSerializer.Serialize(user.TotpRecoveryCodes)),
                new SqlParameterValue("@lastUsedStep", user.TotpLastUsedStep),
                new SqlParameterValue("@id", user.Id)
            ],
            user,
            logId,
            action,
            detail,
            cancellationToken);

    /// <summary>
    /// Reads at most one row and maps it with ReadUser, or returns null when the query finds
    /// nothing.
    /// </summary>
    private async Task<AuthenticationUser?> QueryUserAsync(
        string sql,
        IReadOnlyList<SqlParameterValue> parameters,
        CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(cancellationToken);
        await using var command = CreateCommand(connection, sql, parameters);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadUser(reader) : null;
    }

    /// <summary>
    /// The update and the optional audit insert share one transaction, so either both are committed
    /// or neither is.
    /// </summary>
    private async Task ExecuteUserUpdateWithAuditAsync(
        string updateSql,
        IReadOnlyList<SqlParameterValue> updateParameters,
        AuthenticationUser user,
        string? logId,
        string? action,
        string? detail,
        CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            await using (var update = CreateCommand(connection, updateSql, updateParameters, transaction))
            {
                await update.ExecuteNonQueryAsync(cancellationToken);
            }
            // A partial set of audit values skips the audit row without an error, and the update
            // still commits.
            if (logId != null && action != null && detail != null)
            {
                await using var audit = CreateCommand(connection, """
INSERT INTO audit_logs (id, actor_id, action, detail, created_at)
VALUES (@id, @actorId, @action, @detail, @createdAt)
""",
                    [
                        new SqlParameterValue("@id", logId),
                        new SqlParameterValue("@actorId", user.Id),
                        new SqlParameterValue("@action", action),
                        new SqlParameterValue("@detail", detail),
                        new SqlParameterValue("@createdAt", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture))
                    ],
                    transaction);
                await audit.ExecuteNonQueryAsync(cancellationToken);
            }
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Maps a row selected with UserColumns. A NULL admin_level becomes "super" only for the admin
    /// role and stays null for other roles. Unreadable recovery-code JSON becomes an empty list.
    /// </summary>
    private static AuthenticationUser ReadUser(DbDataReader reader) => new()
    {
        Id = ReadString(reader, "id"),
        Username = ReadString(reader, "username"),
        CandidateNumber = ReadOptionalString(reader, "candidate_number"),
        PasswordHash = ReadString(reader, "password_hash"),
        Role = ReadString(reader, "role"),
        AdminLevel = ReadOptionalString(reader, "admin_level") ?? (ReadString(reader, "role") == "admin" ? "super" : null),
        SchoolId = ReadOptionalString(reader, "school_id"),
        ClassId = ReadOptionalString(reader, "class_id"),
        Active = ReadBoolean(reader, "active"),
        MustChangePassword = ReadBoolean(reader, "must_change_password"),
        TotpEnabled = ReadBoolean(reader, "totp_enabled"),
        TotpSecretEncrypted = ReadOptionalString(reader, "totp_secret_encrypted"),
        TotpRecoveryCodes = ParseStringArray(ReadOptionalString(reader, "totp_recovery_codes")),
        TotpLastUsedStep = ReadNullableInt64(reader, "totp_last_used_step"),
        ArchivedAt = ReadOptionalString(reader, "archived_at"),
        DisplayName = ReadString(reader, "display_name")
    };

    private static async Task<string?> ScalarStringAsync(DbConnection connection, string sql, string? id, CancellationToken cancellationToken)
    {
        if (id == null)
        {
            return null;
        }
        await using var command = CreateCommand(connection, sql, [new SqlParameterValue("@id", id)]);
        var value = await command.ExecuteScalarAsync(cancellationToken);
        return value == null || value is DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Runs inside the caller's transaction. ExecuteScalarAsync already gives null for no row, and
    /// DBNull is mapped to null as well, so callers test only for null.
    /// </summary>
    private static async Task<object?> ScalarAsync(
        DbConnection connection,
        DbTransaction transaction,
        string sql,
        IReadOnlyList<SqlParameterValue> parameters,
        CancellationToken cancellationToken)
    {
        await using var command = CreateCommand(connection, sql, parameters, transaction);
        var value = await command.ExecuteScalarAsync(cancellationToken);
        return value is DBNull ? null : value;
    }

    /// <summary>
    /// The caller owns the returned command and must dispose it. A null value becomes DBNull.Value
    /// because ADO.NET parameters need that to send SQL NULL. A null transaction leaves the command
    /// outside any transaction.
    /// </summary>
    private static DbCommand CreateCommand(
        DbConnection connection,
        string sql,
        IReadOnlyList<SqlParameterValue> parameters,
        DbTransaction? transaction = null)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Transaction = transaction;
        foreach (var parameter in parameters)
        {
            var dbParameter = command.CreateParameter();
            dbParameter.ParameterName = parameter.Name;
            dbParameter.Value = parameter.Value ?? DBNull.Value;
            command.Parameters.Add(dbParameter);
        }
        return command;
    }

    /// <summary>
    /// Convert.ToString of DBNull yields an empty string, so a NULL column reads as "" here rather
    /// than failing.
    /// </summary>
    private static string ReadString(DbDataReader reader, string name) =>
        Convert.ToString(reader.GetValue(reader.GetOrdinal(name)), CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// Unlike ReadString, this keeps NULL apart from an empty string, which lets callers choose
    /// their own default.
    /// </summary>
    private static string? ReadOptionalString(DbDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        var value = reader.IsDBNull(ordinal) ? null : Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
        return value;
    }

    /// <summary>
    /// Providers may return a boolean column as bool or as several integer widths; any non-zero
    /// integer is true. Other types go through Convert, so a NULL column throws there instead of
    /// reading as false.
    /// </summary>
    private static bool ReadBoolean(DbDataReader reader, string name)
    {
        var value = reader.GetValue(reader.GetOrdinal(name));
        return value switch
        {
            bool boolean => boolean,
            byte byteValue => byteValue != 0,
            short shortValue => shortValue != 0,
            int intValue => intValue != 0,
            long longValue => longValue != 0,
            _ => Convert.ToBoolean(value, CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// NULL becomes null, and any other numeric type is widened to long.
    /// </summary>
    private static long? ReadNullableInt64(DbDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? null : Convert.ToInt64(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Null text parses as "[]". JSON null and malformed or non-array text also yield an empty
    /// list, so callers never get null.
    /// </summary>
    private static IReadOnlyList<string> ParseStringArray(string? value)
    {
        try { return JsonSerializer.Deserialize<string[]>(value ?? "[]") ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// Null text and JSON null give an empty array, and malformed text is caught and gives an empty
    /// array too.
    /// </summary>
    private static JsonArray ParseArray(string? value)
    {
        try { return JsonNode.Parse(value ?? "[]")?.AsArray() ?? new JsonArray(); }
        catch (JsonException) { return new JsonArray(); }
    }

    /// <summary>
    /// Null becomes "". Trimming happens before the cut, so at most maximum characters remain, for
    /// example ("  abc ", 2) gives "ab".
    /// </summary>
    private static string Clean(string? value, int maximum)
    {
        var trimmed = (value ?? string.Empty).Trim();
        return trimmed[..Math.Min(trimmed.Length, maximum)];
    }

    /// <summary>
    /// Returns the whole string when it is shorter than count, for example ("ABCD", 2) gives "CD"
    /// and ("AB", 4) gives "AB".
    /// </summary>
    private static string LastCharacters(string value, int count) =>
        value[Math.Max(0, value.Length - count)..];

    /// <summary>
    /// The time part is the current Unix milliseconds in base 36, and the random part is 4 bytes
    /// written as 8 lowercase hex characters.
    /// </summary>
    private static string Uid(string prefix) =>
        $"{prefix}_{ToBase36(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())}_{Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4))}";

    /// <summary>
    /// Fills the buffer from the end, one base-36 digit per step. The do-while makes 0 come out as
    /// "0", and 36 comes out as "10". Sixteen characters are more than enough for any positive
    /// long.
    /// </summary>
    private static string ToBase36(long value)
    {
        const string digits = "0123456789abcdefghijklmnopqrstuvwxyz";
        Span<char> characters = stackalloc char[16];
        var index = characters.Length;
        do
        {
            characters[--index] = digits[(int)(value % 36)];
            value /= 36;
        } while (value > 0);
        return new string(characters[index..]);
    }

    /// <summary>
    /// Name and value for one command parameter; a null value is sent as SQL NULL.
    /// </summary>
    private sealed record SqlParameterValue(string Name, object? Value);
    /// <summary>
    /// One segment of a numbering rule. Type selects how the segment is rendered, and Width 0 means
    /// the default width of 4.
    /// </summary>
    private sealed record NumberRuleSegment(string Type, string Value, int Width);
}
