/*
 * Stores candidate data in a relational database. It looks up a selectable school and class pair,
 * checks for duplicate ID numbers and duplicate exam registrations, and picks the current number
 * rule. It also writes profile updates, new registrations and workflow records. Each public method
 * opens its own connection from the injected factory. The reads run without a transaction, while
 * each write method runs all its statements in one transaction that is committed at the end, or
 * rolled back with the exception rethrown. Every statement goes through CreateCommand, and the
 * duplicate checks are separate calls from the writes, so no lock is held between a check and a
 * later insert or update.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json.Nodes;
using Brilelin.Application.Candidate;
using Brilelin.Infrastructure.Data;

namespace Brilelin.Infrastructure.Candidate;

/// <summary>
/// The connection factory is the only state; no connection, command or transaction outlives a
/// single method call, so instances can be shared across concurrent calls.
/// </summary>
internal sealed class CandidateWriteRepository(
    IRelationalConnectionFactory connectionFactory)
{
    /// <summary>
    /// Returns the pair only when the class belongs to the school, the school is active and marked
    /// as a source school, and the class is active. In every other case, including unknown ids, it
    /// returns null.
    /// </summary>
    public async Task<SchoolClassSelection?> FindSchoolClassAsync(
        string schoolId,
        string classId,
        CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(
            cancellationToken);
        await using var command = CreateCommand(
            connection,
            @"SELECT school.id AS school_id, school.name AS school_name,
  class.id AS class_id, class.name AS class_name
FROM schools school
JOIN school_classes class ON class.school_id = school.id
WHERE school.id = @schoolId AND class.id = @classId
  AND school.active = 1 AND school.is_source_school = 1 AND class.active = 1
LIMIT 1",
            [
                new QueryParameter("@schoolId", schoolId),
                new QueryParameter("@classId", classId)
            ]);
        await using var reader = await command.ExecuteReaderAsync(
            cancellationToken);
        // An empty result covers both unknown ids and inactive or non-source rows, so the caller
        // cannot tell these cases apart.
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        // ReadString turns a NULL name column into an empty string rather than null, so the
        // selection's fields are never null.
        return new SchoolClassSelection(
            ReadString(reader, "school_id"),
            ReadString(reader, "school_name"),
            ReadString(reader, "class_id"),
            ReadString(reader, "class_name"));
    }

    /// <summary>
    /// Counts profiles other than excludedProfileId that carry the same ID number. Excluding the
    /// edited profile means saving an unchanged number is not reported as a duplicate: if profile
    /// p1 holds X and only p1 has X, the count is 0 and the result is false.
    /// </summary>
    public async Task<bool> IdNumberExistsAsync(
        string idNumber,
        string excludedProfileId,
        CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(
            cancellationToken);
        await using var command = CreateCommand(
            connection,
            "SELECT COUNT(*) FROM candidate_profiles WHERE id <> @profileId AND id_number = @idNumber",
            [
                new QueryParameter("@profileId", excludedProfileId),
                new QueryParameter("@idNumber", idNumber)
            ]);
        var count = await command.ExecuteScalarAsync(cancellationToken);
        // Convert.ToInt64 accepts whichever integer type the provider returns for COUNT(*), so the
        // comparison works whether it comes back as int or long.
        return Convert.ToInt64(count, CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>
    /// True when the user already has at least one registration row for this exam, whatever that
    /// row's status.
    /// </summary>
    public async Task<bool> RegistrationExistsAsync(
        string userId,
        string examId,
        CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(
            cancellationToken);
        await using var command = CreateCommand(
            connection,
            "SELECT COUNT(*) FROM registrations WHERE user_id = @userId AND exam_id = @examId",
            [
                new QueryParameter("@userId", userId),
                new QueryParameter("@examId", examId)
            ]);
        var count = await command.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt64(count, CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>
    /// Picks the most recently updated active rule; when two rules share an updated_at, the smaller
    /// id wins, so the choice is stable between calls.
    /// </summary>
    public async Task<string?> GetActiveNumberRuleIdAsync(
        CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(
            cancellationToken);
        await using var command = CreateCommand(
            connection,
            "SELECT id FROM number_rules WHERE active = 1 ORDER BY updated_at DESC, id LIMIT 1",
            []);
        var value = await command.ExecuteScalarAsync(cancellationToken);
        // ExecuteScalar yields null when no active rule exists and DBNull when the id column
        // itself is NULL; both become a null result.
        return value is null or DBNull
            ? null
            : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Writes every column of one candidate profile from its JSON form, updates the owning user's
    /// display name, and optionally starts a workflow, all in one transaction. Missing JSON
    /// properties become empty strings through Text. Optional then turns empty strings into NULL,
    /// while name, idNumber, phone, status, updatedAt, id and userId are stored as empty strings
    /// instead.
    /// </summary>
    public async Task UpdateProfileAsync(
        JsonObject profile,
        string displayName,
        CandidateWorkflowInstance? instance,
        CandidateWorkflowAction? action,
        CancellationToken cancellationToken)
    {
        // The parameters are built before a connection is opened, so a malformed value, such as a
        // non-boolean profileCompleted, throws before any database work starts.
        var parameters = new[]
        {
            new QueryParameter("@name", Text(profile, "name")),
            new QueryParameter("@gender", Optional(Text(profile, "gender"))),
            new QueryParameter("@idNumber", Text(profile, "idNumber")),
            new QueryParameter("@phone", Text(profile, "phone")),
            new QueryParameter("@email", Optional(Text(profile, "email"))),
            new QueryParameter("@school", Optional(Text(profile, "school"))),
            new QueryParameter("@grade", Optional(Text(profile, "grade"))),
            new QueryParameter("@provinceCode", Optional(Text(profile, "provinceCode"))),
            new QueryParameter("@provinceName", Optional(Text(profile, "provinceName"))),
            new QueryParameter("@cityCode", Optional(Text(profile, "cityCode"))),
            new QueryParameter("@cityName", Optional(Text(profile, "cityName"))),
            new QueryParameter("@districtCode", Optional(Text(profile, "districtCode"))),
            new QueryParameter("@districtName", Optional(Text(profile, "districtName"))),
            new QueryParameter("@address", Optional(Text(profile, "address"))),
            new QueryParameter("@schoolId", Optional(Text(profile, "schoolId"))),
            new QueryParameter("@classId", Optional(Text(profile, "classId"))),
            new QueryParameter(
                "@emergencyContact",
                Optional(Text(profile, "emergencyContact"))),
            new QueryParameter(
                "@emergencyPhone",
                Optional(Text(profile, "emergencyPhone"))),
            new QueryParameter("@status", Text(profile, "status")),
            new QueryParameter("@reviewNote", Optional(Text(profile, "reviewNote"))),
            new QueryParameter("@nativePlace", Optional(Text(profile, "nativePlace"))),
            new QueryParameter("@birthDate", Optional(Text(profile, "birthDate"))),
            new QueryParameter("@ethnicity", Optional(Text(profile, "ethnicity"))),
            new QueryParameter("@postalCode", Optional(Text(profile, "postalCode"))),
            new QueryParameter(
                "@guardianName",
                Optional(Text(profile, "guardianName"))),
            new QueryParameter(
                "@guardianPhone",
                Optional(Text(profile, "guardianPhone"))),
            new QueryParameter(
                "@specialtyCategory",
                Optional(Text(profile, "specialtyCategory"))),
            new QueryParameter(
                "@specialtyType",
                Optional(Text(profile, "specialtyType"))),
            new QueryParameter(
                "@specialtyTypes",
                profile["specialtyTypes"]?.ToJsonString() ?? "[]"),
            new QueryParameter(
                "@specialtyCertificate",
                Optional(Text(profile, "specialtyCertificate"))),
            new QueryParameter(
                "@policyEligibility",
                Optional(Text(profile, "policyEligibility"))),
            new QueryParameter(
                "@profileCompleted",
                Boolean(profile, "profileCompleted") ? 1 : 0),
            new QueryParameter("@reviewedAt", Optional(Text(profile, "reviewedAt"))),
            new QueryParameter("@reviewerId", Optional(Text(profile, "reviewerId"))),
            new QueryParameter("@updatedAt", Text(profile, "updatedAt")),
            new QueryParameter("@id", Text(profile, "id"))
        };
        // The connection and transaction are disposed by await using even when the rollback path
        // rethrows.
        await using var connection = await connectionFactory.OpenAsync(
            cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(
            cancellationToken);
        try
        {
            // The affected-row count is not inspected, so an id that matches no row changes
            // nothing here and raises no error; the users update and workflow inserts still run.
            await ExecuteAsync(
                connection,
                transaction,
                @"UPDATE candidate_profiles SET
  name = @name, gender = @gender, id_number = @idNumber, phone = @phone, email = @email,
  school = @school, grade = @grade, province_code = @provinceCode, province_name = @provinceName,
  city_code = @cityCode, city_name = @cityName, district_code = @districtCode,
  district_name = @districtName, address = @address, school_id = @schoolId, class_id = @classId,
  emergency_contact = @emergencyContact, emergency_phone = @emergencyPhone, status = @status,
  review_note = @reviewNote, native_place = @nativePlace, birth_date = @birthDate,
  ethnicity = @ethnicity, postal_code = @postalCode, guardian_name = @guardianName,
  guardian_phone = @guardianPhone, specialty_category = @specialtyCategory,
  specialty_type = @specialtyType, specialty_types = @specialtyTypes,
  specialty_certificate = @specialtyCertificate, policy_eligibility = @policyEligibility,
  profile_completed = @profileCompleted, reviewed_at = @reviewedAt, reviewer_id = @reviewerId,
  updated_at = @updatedAt
WHERE id = @id",
                parameters,
                cancellationToken);
            // The user row is found through the profile's own userId, and sharing the transaction
            // keeps the display name and the profile name changing together or not at all.
            await ExecuteAsync(
                connection,
                transaction,
                "UPDATE users SET display_name = @displayName WHERE id = @userId",
                [
                    new QueryParameter("@displayName", displayName),
                    new QueryParameter("@userId", Text(profile, "userId"))
                ],
                cancellationToken);
            // The workflow rows are written only when both instance and action are given; passing
            // just one of them skips both.
            if (instance is not null && action is not null)
            {
                await InsertWorkflowAsync(
                    connection,
                    transaction,
                    instance,
                    action,
                    cancellationToken);
            }

            // Commit is the last step, so any exception from an earlier statement lands in the
            // catch before anything becomes visible.
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            // The bare throw keeps the original exception and stack trace after the rollback.
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Inserts the registration, one registration_subjects row per subject id and, when both are
    /// given, the workflow instance and action, as one atomic unit. An empty SubjectIds list
    /// inserts no subject rows.
    /// </summary>
    public async Task CreateRegistrationAsync(
        CandidateRegistration registration,
        CandidateWorkflowInstance? instance,
        CandidateWorkflowAction? action,
        CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(
            cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(
            cancellationToken);
        try
        {
            // Only ReviewNote and RegistrationNumber go through Optional, so an empty string there
            // is stored as NULL. Other values are passed as given, and a null becomes DBNull in
            // CreateCommand.
            await ExecuteAsync(
                connection,
                transaction,
                @"INSERT INTO registrations (
  id, user_id, exam_id, status, payment_status, paid_at, paid_by, created_at,
  reviewed_at, review_note, registration_number, number_rule_id, feature_score
) VALUES (
  @id, @userId, @examId, @status, @paymentStatus, @paidAt, @paidBy, @createdAt,
  @reviewedAt, @reviewNote, @registrationNumber, @numberRuleId, @featureScore
)",
                [
                    new QueryParameter("@id", registration.Id),
                    new QueryParameter("@userId", registration.UserId),
                    new QueryParameter("@examId", registration.ExamId),
                    new QueryParameter("@status", registration.Status),
                    new QueryParameter("@paymentStatus", registration.PaymentStatus),
                    new QueryParameter("@paidAt", registration.PaidAt),
                    new QueryParameter("@paidBy", registration.PaidBy),
                    new QueryParameter("@createdAt", registration.CreatedAt),
                    new QueryParameter("@reviewedAt", registration.ReviewedAt),
                    new QueryParameter(
                        "@reviewNote",
                        Optional(registration.ReviewNote)),
                    new QueryParameter(
                        "@registrationNumber",
                        Optional(registration.RegistrationNumber)),
                    new QueryParameter(
                        "@numberRuleId",
                        registration.NumberRuleId),
                    new QueryParameter(
                        "@featureScore",
                        registration.FeatureScore)
                ],
                cancellationToken);
            // Subjects are inserted one statement at a time inside the transaction; if any insert
            // fails, the registration row is rolled back with it.
            foreach (var subjectId in registration.SubjectIds)
            {
                await ExecuteAsync(
                    connection,
                    transaction,
                    "INSERT INTO registration_subjects (registration_id, subject_id) VALUES (@registrationId, @subjectId)",
                    [
                        new QueryParameter(
                            "@registrationId",
                            registration.Id),
                        new QueryParameter("@subjectId", subjectId)
                    ],
                    cancellationToken);
            }

            if (instance is not null && action is not null)
            {
                await InsertWorkflowAsync(
                    connection,
                    transaction,
                    instance,
                    action,
                    cancellationToken);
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
    /// Unlike the other write methods, the workflow here is required. Its instance and action rows
    /// and the audit log entry are written together in one transaction.
    /// </summary>
    public async Task CreateWorkflowAsync(
        CandidateWorkflowInstance instance,
        CandidateWorkflowAction action,
        CandidateAuditLog log,
        CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(
            cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(
            cancellationToken);
        try
        {
            await InsertWorkflowAsync(
                connection,
                transaction,
                instance,
                action,
                cancellationToken);
            // The audit fields are bound without Optional, so an empty Detail is stored as an
            // empty string, not NULL.
            await ExecuteAsync(
                connection,
                transaction,
                "INSERT INTO audit_logs (id, actor_id, action, detail, created_at) VALUES (@id, @actorId, @action, @detail, @createdAt)",
                [
                    new QueryParameter("@id", log.Id),
                    new QueryParameter("@actorId", log.ActorId),
                    new QueryParameter("@action", log.Action),
                    new QueryParameter("@detail", log.Detail),
                    new QueryParameter("@createdAt", log.CreatedAt)
                ],
                cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Inserts the instance row before the action row whose InstanceId refers to it. It relies on
    /// the caller's open transaction and does not commit, so the caller decides whether both rows
    /// persist.
    /// </summary>
    private static async Task InsertWorkflowAsync(
        DbConnection connection,
        DbTransaction transaction,
        CandidateWorkflowInstance instance,
        CandidateWorkflowAction action,
        CancellationToken cancellationToken)
    {
        await ExecuteAsync(
            connection,
            transaction,
            @"INSERT INTO workflow_instances (
  id, workflow_id, business_type, business_id, status, current_step,
  assignee_id, created_at, completed_at
) VALUES (
  @id, @workflowId, @businessType, @businessId, @status, @currentStep,
  @assigneeId, @createdAt, @completedAt
)",
            [
                new QueryParameter("@id", instance.Id),
                new QueryParameter("@workflowId", instance.WorkflowId),
                new QueryParameter("@businessType", instance.BusinessType),
                new QueryParameter("@businessId", instance.BusinessId),
                new QueryParameter("@status", instance.Status),
                new QueryParameter("@currentStep", instance.CurrentStep),
                new QueryParameter("@assigneeId", instance.AssigneeId),
                new QueryParameter("@createdAt", instance.CreatedAt),
                new QueryParameter("@completedAt", instance.CompletedAt)
            ],
            cancellationToken);
        // Only Note is passed through Optional; the assignee ids are bound as given, with null
        // becoming DBNull.
        await ExecuteAsync(
            connection,
            transaction,
            @"INSERT INTO workflow_actions (
  id, instance_id, actor_id, action, note, from_assignee_id, to_assignee_id, created_at
) VALUES (
  @id, @instanceId, @actorId, @action, @note, @fromAssigneeId, @toAssigneeId, @createdAt
)",
            [
                new QueryParameter("@id", action.Id),
                new QueryParameter("@instanceId", action.InstanceId),
                new QueryParameter("@actorId", action.ActorId),
                new QueryParameter("@action", action.Action),
                new QueryParameter("@note", Optional(action.Note)),
                new QueryParameter("@fromAssigneeId", action.FromAssigneeId),
                new QueryParameter("@toAssigneeId", action.ToAssigneeId),
                new QueryParameter("@createdAt", action.CreatedAt)
            ],
            cancellationToken);
    }

    /// <summary>
    /// Runs one statement inside the given transaction and disposes the command afterwards; the
    /// affected-row count is discarded.
    /// </summary>
    private static async Task ExecuteAsync(
        DbConnection connection,
        DbTransaction transaction,
        string sql,
        IReadOnlyList<QueryParameter> parameters,
        CancellationToken cancellationToken)
    {
        await using var command = CreateCommand(
            connection,
            sql,
            parameters,
            transaction);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// The transaction is optional because the read methods run outside one. The returned command
    /// belongs to the caller, who must dispose it.
    /// </summary>
    private static DbCommand CreateCommand(
        DbConnection connection,
        string sql,
        IReadOnlyList<QueryParameter> parameters,
        DbTransaction? transaction = null)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        // Commands on a connection with an open transaction must be enlisted in it explicitly,
        // which is why the write path passes the transaction through.
        command.Transaction = transaction;
        foreach (var parameter in parameters)
        {
            var value = command.CreateParameter();
            value.ParameterName = parameter.Name;
            // ADO.NET providers treat a parameter whose Value is null as not supplied rather than
            // as SQL NULL, so null is replaced with DBNull.Value.
            value.Value = parameter.Value ?? DBNull.Value;
            command.Parameters.Add(value);
        }

        return command;
    }

    /// <summary>
    /// Missing properties and JSON nulls both give an empty string. String values come back without
    /// quotes, and other values as their JSON text, so "grade": 3 yields "3".
    /// </summary>
    private static string Text(JsonObject value, string property) =>
        value[property]?.ToString() ?? string.Empty;

    /// <summary>
    /// A missing or JSON-null property gives false; a value that is not a JSON boolean, such as the
    /// string "true", makes GetValue throw.
    /// </summary>
    private static bool Boolean(JsonObject value, string property) =>
        value[property]?.GetValue<bool>() ?? false;

    /// <summary>
    /// Null or empty strings become null so they are stored as NULL; a string of spaces is not
    /// empty and is kept as it is.
    /// </summary>
    private static object? Optional(string value) =>
        string.IsNullOrEmpty(value) ? null : value;

    /// <summary>
    /// Reads a column by its alias; GetOrdinal throws if the alias is not in the result, and a NULL
    /// value converts to an empty string.
    /// </summary>
    private static string ReadString(DbDataReader reader, string name) =>
        Convert.ToString(
            reader.GetValue(reader.GetOrdinal(name)),
            CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// The Name carries the @ prefix exactly as written in the SQL text, and a null Value is
    /// allowed and becomes DBNull.
    /// </summary>
    private sealed record QueryParameter(string Name, object? Value);
}

/// <summary>
/// Holds code and name pairs for province, city and district, the same three levels the profile
/// update stores in separate code and name columns.
/// </summary>
internal sealed record ResolvedRegion(
    string ProvinceCode,
    string ProvinceName,
    string CityCode,
    string CityName,
    string DistrictCode,
    string DistrictName);
