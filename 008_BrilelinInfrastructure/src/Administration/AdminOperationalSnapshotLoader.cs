/*
 * Loads a full administrative snapshot of users, candidate profiles, exams and registrations from
 * a relational database over one open connection, and turns each row into JSON-shaped data. Child
 * tables are read first and grouped by parent id into dictionaries with ordinal keys. Exams then
 * embed their subjects, admit cards embed their room and seat assignments, and registrations embed
 * their linked subject ids and a copy of their admit card. The query order is required: subjects
 * are grouped before exams are read, assignments before cards, and subject links and cards before
 * registrations. Small reader helpers convert each column with the invariant culture and map
 * database nulls to null, empty strings or numeric defaults.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Brilelin.Infrastructure.Data;

namespace Brilelin.Infrastructure.Administration;

internal sealed class AdminOperationalSnapshotLoader
{
    /// <summary>
    /// Opened once per LoadAsync call; the connection is disposed when that call ends.
    /// </summary>
    private readonly IRelationalConnectionFactory connectionFactory;

    public AdminOperationalSnapshotLoader(IRelationalConnectionFactory connectionFactory)
    {
        this.connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Runs the queries one after another on the same connection. Each QueryAsync reads every row
    /// and disposes its reader before the next query starts, so only one reader is open at a time.
    /// The cancellation token is passed to the open, to each execute and to each row read.
    /// </summary>
    public async Task<AdminOperationalSnapshot> LoadAsync(CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(cancellationToken);
        // A null candidate_number becomes "" while the archive fields stay null. Ordering by
        // created_at and then id keeps the list stable when timestamps tie.
        var users = await QueryAsync(
            connection,
            "SELECT id, username, candidate_number, must_change_password, archived_at, archived_by, display_name FROM users ORDER BY created_at, id",
            reader => new OperationalUser(
                Text(reader, "id"),
                Text(reader, "username"),
                Optional(reader, "candidate_number") ?? "",
                Boolean(reader, "must_change_password"),
                Optional(reader, "archived_at"),
                Optional(reader, "archived_by"),
                Text(reader, "display_name")),
            cancellationToken);
        var profiles = await QueryAsync(
            connection,
            """
            SELECT id, user_id, name, gender, id_number, phone, email, school, grade, school_id, class_id,
              province_code, province_name, city_code, city_name, district_code, district_name, address,
              emergency_contact, emergency_phone, native_place, birth_date, ethnicity, postal_code,
              guardian_name, guardian_phone, specialty_category, specialty_type, specialty_types,
              specialty_certificate, policy_eligibility, profile_completed, status, review_note,
              reviewed_at, reviewer_id, updated_at
            FROM candidate_profiles ORDER BY updated_at, id
            """,
            ReadProfile,
            cancellationToken);
        // Sorted by exam, position and id so the grouping below keeps that order inside each exam.
        var subjectRows = await QueryAsync(
            connection,
            """
            SELECT id, exam_id, name, subject_date, start_time, end_time, fee, full_score, pass_score,
              pass_rule, pass_value, position FROM exam_subjects ORDER BY exam_id, position, id
            """,
            ReadSubject,
            cancellationToken);
        // GroupBy keeps source order within each group, so each exam's subject list follows
        // position. An exam with no subject rows gets no key, and ReadExam falls back to an empty
        // list.
        var subjectsByExam = subjectRows
            .GroupBy(item => item.ExamId)
            .ToDictionary(
                group => group.Key,
                group => (IReadOnlyList<JsonObject>)group.Select(item => item.Data).ToArray(),
                StringComparer.Ordinal);
        // Read only after subjectsByExam exists, because each exam row embeds its subjects as it
        // is mapped.
        var exams = await QueryAsync(
            connection,
            """
            SELECT id, code, name, description, registration_start, registration_end, exam_start, exam_end,
              admit_download_start, admit_download_end, location, pass_policy, pass_value, status,
              archived_at, archived_by, created_at FROM exams ORDER BY created_at, id
            """,
            reader => ReadExam(reader, subjectsByExam),
            cancellationToken);
        var registrationSubjects = await QueryAsync(
            connection,
            "SELECT registration_id, subject_id FROM registration_subjects ORDER BY registration_id, subject_id",
            reader => new RegistrationSubject(Text(reader, "registration_id"), Text(reader, "subject_id")),
            cancellationToken);
        // Subject ids per registration stay in subject_id string order, not subject position,
        // because that is the order the query returns them in.
        var subjectIdsByRegistration = registrationSubjects
            .GroupBy(item => item.RegistrationId)
            .ToDictionary(
                group => group.Key,
                group => (IReadOnlyList<string>)group.Select(item => item.SubjectId).ToArray(),
                StringComparer.Ordinal);
        // Maps each subject id to its position for sorting assignments. ToDictionary throws if two
        // subject rows share an id.
        var subjectOrder = subjectRows.ToDictionary(item => item.Id, item => item.Order, StringComparer.Ordinal);
        var assignmentRows = await QueryAsync(
            connection,
            """
            SELECT registration_id, subject_id, room_id, room, room_code, exam_room_code, building, floor,
              seat, subject_signature FROM admit_card_subjects ORDER BY registration_id, subject_id
            """,
            ReadAssignment,
            cancellationToken);
        // Sorts each registration's assignments by subject position; for example, subject
        // positions A=2 and B=1 yield B then A. A subject id with no known position counts as 0.
        // OrderBy is stable, so ties keep their subject_id order.
        var assignmentsByRegistration = assignmentRows
            .GroupBy(item => item.RegistrationId)
            .ToDictionary(
                group => group.Key,
                group => (IReadOnlyList<JsonObject>)group
                    .OrderBy(item => subjectOrder.GetValueOrDefault(item.SubjectId))
                    .Select(item => item.Data)
                    .ToArray(),
                StringComparer.Ordinal);
        // Read after assignments are grouped, because each card embeds its assignments and takes
        // room and seat from the first one.
        var cardRows = await QueryAsync(
            connection,
            """
            SELECT registration_id, plan_id, card_number, center_id, test_center, center_code,
              center_address, generated_at FROM admit_cards ORDER BY registration_id
            """,
            reader => ReadCard(reader, assignmentsByRegistration),
            cancellationToken);
        // Expects at most one card per registration; a repeated registration_id makes ToDictionary
        // throw.
        var cardsByRegistration = cardRows.ToDictionary(item => item.RegistrationId, item => item.Data, StringComparer.Ordinal);
        // Read last because each registration needs both its subject id list and its card.
        var registrations = await QueryAsync(
            connection,
            """
            SELECT id, user_id, exam_id, status, payment_status, paid_at, paid_by, created_at, reviewed_at,
              review_note, registration_number, number_rule_id, feature_score
            FROM registrations ORDER BY created_at, id
            """,
            reader => ReadRegistration(reader, subjectIdsByRegistration, cardsByRegistration),
            cancellationToken);
        return new AdminOperationalSnapshot(users, profiles, exams, registrations);
    }

    /// <summary>
    /// Keeps the raw id, user, school and class ids beside the JSON so callers can look up without
    /// parsing it. schoolId and classId stay JSON null when missing, while most optional text
    /// becomes "".
    /// </summary>
    private static OperationalProfile ReadProfile(DbDataReader reader)
    {
        var id = Text(reader, "id");
        var userId = Text(reader, "user_id");
        var schoolId = Optional(reader, "school_id");
        var classId = Optional(reader, "class_id");
        // Text also yields "" for a database null, so required columns never produce JSON null
        // here.
        var data = new JsonObject
        {
            ["id"] = id,
            ["userId"] = userId,
            ["name"] = Text(reader, "name"),
            ["gender"] = Optional(reader, "gender") ?? "",
            ["idNumber"] = Text(reader, "id_number"),
            ["phone"] = Text(reader, "phone"),
            ["email"] = Optional(reader, "email") ?? "",
            ["school"] = Optional(reader, "school") ?? "",
            ["grade"] = Optional(reader, "grade") ?? "",
            ["schoolId"] = JsonValue.Create(schoolId),
            ["classId"] = JsonValue.Create(classId),
            ["provinceCode"] = Optional(reader, "province_code") ?? "",
            ["provinceName"] = Optional(reader, "province_name") ?? "",
            ["cityCode"] = Optional(reader, "city_code") ?? "",
            ["cityName"] = Optional(reader, "city_name") ?? "",
            ["districtCode"] = Optional(reader, "district_code") ?? "",
            ["districtName"] = Optional(reader, "district_name") ?? "",
            ["address"] = Optional(reader, "address") ?? "",
            ["emergencyContact"] = Optional(reader, "emergency_contact") ?? "",
            ["emergencyPhone"] = Optional(reader, "emergency_phone") ?? "",
            ["nativePlace"] = Optional(reader, "native_place") ?? "",
            ["birthDate"] = Optional(reader, "birth_date") ?? "",
            ["ethnicity"] = Optional(reader, "ethnicity") ?? "",
            ["postalCode"] = Optional(reader, "postal_code") ?? "",
            ["guardianName"] = Optional(reader, "guardian_name") ?? "",
            ["guardianPhone"] = Optional(reader, "guardian_phone") ?? "",
            ["specialtyCategory"] = Optional(reader, "specialty_category") ?? "",
            ["specialtyType"] = Optional(reader, "specialty_type") ?? "",
            ["specialtyTypes"] = ParseArray(Optional(reader, "specialty_types")),
            ["specialtyCertificate"] = Optional(reader, "specialty_certificate") ?? "",
            ["policyEligibility"] = Optional(reader, "policy_eligibility") ?? "",
            ["profileCompleted"] = Boolean(reader, "profile_completed"),
            ["status"] = Text(reader, "status"),
            ["reviewNote"] = Optional(reader, "review_note") ?? "",
            ["reviewedAt"] = JsonValue.Create(Optional(reader, "reviewed_at")),
            ["reviewerId"] = JsonValue.Create(Optional(reader, "reviewer_id")),
            ["updatedAt"] = Text(reader, "updated_at")
        };
        return new OperationalProfile(id, userId, schoolId, classId, data);
    }

    /// <summary>
    /// Full score defaults to 150, and a stored "score_ratio" rule is reported as "rank_percent".
    /// The pass value comes from pass_value, then pass_score, then 60% of full score; with both
    /// pass columns and full_score null this gives 150 * 0.6 = 90.
    /// </summary>
    private static SubjectRow ReadSubject(DbDataReader reader)
    {
        var fullScore = Number(reader, "full_score", 150);
        var storedRule = Optional(reader, "pass_rule") ?? "fixed_score";
        var rule = storedRule == "score_ratio" ? "rank_percent" : storedRule;
        var passValue = NullableNumber(reader, "pass_value") ?? NullableNumber(reader, "pass_score") ?? fullScore * 0.6;
        // Integer does not check for null, so a null position fails the conversion.
        var order = Integer(reader, "position");
        // passScore is only filled for the fixed_score rule, rounded to two places with midpoint
        // away from zero (72.125 becomes 72.13); other rules get JSON null.
        var data = new JsonObject
        {
            ["id"] = Text(reader, "id"),
            ["name"] = Text(reader, "name"),
            ["date"] = Text(reader, "subject_date"),
            ["start"] = Text(reader, "start_time"),
            ["end"] = Text(reader, "end_time"),
            ["fee"] = Number(reader, "fee", 0),
            ["fullScore"] = fullScore,
            ["passRule"] = rule,
            ["passValue"] = passValue,
            ["passScore"] = rule == "fixed_score" ? Math.Round(passValue, 2, MidpointRounding.AwayFromZero) : null,
            ["order"] = order
        };
        return new SubjectRow(Text(reader, "id"), Text(reader, "exam_id"), order, data);
    }

    /// <summary>
    /// pass_policy defaults to "rank_percent", and "score_ratio" is reported under that same name.
    /// pass_value defaults to 60.
    /// </summary>
    private static OperationalExam ReadExam(
        DbDataReader reader,
        IReadOnlyDictionary<string, IReadOnlyList<JsonObject>> subjectsByExam)
    {
        var id = Text(reader, "id");
        var subjects = subjectsByExam.GetValueOrDefault(id) ?? Array.Empty<JsonObject>();
        var rawPassPolicy = Optional(reader, "pass_policy") ?? "rank_percent";
        var passPolicy = rawPassPolicy == "score_ratio" ? "rank_percent" : rawPassPolicy;
        // Subjects are deep-cloned into the array because a JsonNode can have only one parent. The
        // shared subject objects stay unattached, so they can also be handed to OperationalExam as
        // they are.
        var data = new JsonObject
        {
            ["id"] = id,
            ["code"] = Text(reader, "code"),
            ["name"] = Text(reader, "name"),
            ["description"] = Text(reader, "description"),
            ["registrationStart"] = Text(reader, "registration_start"),
            ["registrationEnd"] = Text(reader, "registration_end"),
            ["examStart"] = Text(reader, "exam_start"),
            ["examEnd"] = Text(reader, "exam_end"),
            ["admitDownloadStart"] = Text(reader, "admit_download_start"),
            ["admitDownloadEnd"] = Text(reader, "admit_download_end"),
            ["location"] = Text(reader, "location"),
            ["passPolicy"] = passPolicy,
            ["passValue"] = Number(reader, "pass_value", 60),
            ["status"] = Text(reader, "status"),
            ["archivedAt"] = JsonValue.Create(Optional(reader, "archived_at")),
            ["archivedBy"] = JsonValue.Create(Optional(reader, "archived_by")),
            ["createdAt"] = Text(reader, "created_at"),
            ["subjects"] = new JsonArray(subjects.Select(item => (JsonNode)item.DeepClone()).ToArray())
        };
        return new OperationalExam(id, data, subjects);
    }

    /// <summary>
    /// The room text is written under both roomName and room; a missing building, floor or
    /// signature becomes "", while a missing room id stays JSON null.
    /// </summary>
    private static AssignmentRow ReadAssignment(DbDataReader reader)
    {
        var subjectId = Text(reader, "subject_id");
        var room = Text(reader, "room");
        var data = new JsonObject
        {
            ["subjectId"] = subjectId,
            ["roomId"] = JsonValue.Create(Optional(reader, "room_id")),
            ["roomName"] = room,
            ["room"] = room,
            ["roomCode"] = Text(reader, "room_code"),
            ["examRoomCode"] = Text(reader, "exam_room_code"),
            ["building"] = Optional(reader, "building") ?? "",
            ["floor"] = Optional(reader, "floor") ?? "",
            ["seat"] = Text(reader, "seat"),
            ["subjectSignature"] = Optional(reader, "subject_signature") ?? ""
        };
        return new AssignmentRow(Text(reader, "registration_id"), subjectId, data);
    }

    /// <summary>
    /// Room and seat come from the first assignment, which is the lowest-position subject after the
    /// earlier sort. With no assignments both are "" and the assignments array is empty.
    /// </summary>
    private static CardRow ReadCard(
        DbDataReader reader,
        IReadOnlyDictionary<string, IReadOnlyList<JsonObject>> assignmentsByRegistration)
    {
        var registrationId = Text(reader, "registration_id");
        var assignments = assignmentsByRegistration.GetValueOrDefault(registrationId) ?? Array.Empty<JsonObject>();
        var first = assignments.FirstOrDefault();
        // Assignments are cloned again for the same single-parent reason as exam subjects.
        var data = new JsonObject
        {
            ["planId"] = JsonValue.Create(Optional(reader, "plan_id")),
            ["number"] = Text(reader, "card_number"),
            ["centerId"] = JsonValue.Create(Optional(reader, "center_id")),
            ["testCenter"] = Text(reader, "test_center"),
            ["centerCode"] = Optional(reader, "center_code") ?? "",
            ["centerAddress"] = Optional(reader, "center_address") ?? "",
            ["room"] = first?["roomName"]?.GetValue<string>() ?? "",
            ["seat"] = first?["seat"]?.GetValue<string>() ?? "",
            ["assignments"] = new JsonArray(assignments.Select(item => (JsonNode)item.DeepClone()).ToArray()),
            ["generatedAt"] = Text(reader, "generated_at")
        };
        return new CardRow(registrationId, data);
    }

    /// <summary>
    /// Registrations with no subject links get an empty subjectIds array. admitCard is a deep clone
    /// of the card or JSON null when no card exists, so the shared card object is never attached to
    /// a parent.
    /// </summary>
    private static OperationalRegistration ReadRegistration(
        DbDataReader reader,
        IReadOnlyDictionary<string, IReadOnlyList<string>> subjectIdsByRegistration,
        IReadOnlyDictionary<string, JsonObject> cardsByRegistration)
    {
        var id = Text(reader, "id");
        var userId = Text(reader, "user_id");
        var examId = Text(reader, "exam_id");
        var status = Text(reader, "status");
        var paymentStatus = Text(reader, "payment_status");
        var paidBy = Optional(reader, "paid_by");
        var createdAt = Text(reader, "created_at");
        var data = new JsonObject
        {
            ["id"] = id,
            ["userId"] = userId,
            ["examId"] = examId,
            ["subjectIds"] = new JsonArray(subjectIdsByRegistration.GetValueOrDefault(id)?.Select(subjectId => (JsonNode)JsonValue.Create(subjectId)!).ToArray() ?? Array.Empty<JsonNode>()),
            ["status"] = status,
            ["paymentStatus"] = paymentStatus,
            ["paidAt"] = JsonValue.Create(Optional(reader, "paid_at")),
            ["paidBy"] = JsonValue.Create(paidBy),
            ["createdAt"] = createdAt,
            ["reviewedAt"] = JsonValue.Create(Optional(reader, "reviewed_at")),
            ["reviewNote"] = Optional(reader, "review_note") ?? "",
            ["registrationNumber"] = Optional(reader, "registration_number") ?? "",
            ["numberRuleId"] = JsonValue.Create(Optional(reader, "number_rule_id")),
            ["featureScore"] = Number(reader, "feature_score", 0),
            ["admitCard"] = cardsByRegistration.TryGetValue(id, out var card) ? card.DeepClone() : null
        };
        return new OperationalRegistration(id, userId, examId, status, paymentStatus, paidBy, createdAt, data);
    }

    /// <summary>
    /// Reads all rows into a list before returning; the map function is called while the reader
    /// sits on the current row. The command and reader are disposed on return, freeing the
    /// connection for the next query.
    /// </summary>
    private static async Task<IReadOnlyList<T>> QueryAsync<T>(
        DbConnection connection,
        string sql,
        Func<DbDataReader, T> map,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var output = new List<T>();
        while (await reader.ReadAsync(cancellationToken))
        {
            output.Add(map(reader));
        }
        return output;
    }

    /// <summary>
    /// A null value gives an empty array. Valid JSON that is not an array, such as an object or a
    /// string, also gives an empty array, and so does malformed text, which the catch absorbs. Each
    /// call returns a new array.
    /// </summary>
    private static JsonArray ParseArray(string? value)
    {
        try
        {
            return JsonNode.Parse(value ?? "[]") as JsonArray ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Converts with the invariant culture, so 3.5 becomes "3.5" rather than "3,5". GetOrdinal
    /// throws if the column is not in the result.
    /// </summary>
    private static string Text(DbDataReader reader, string name)
    {
        return Convert.ToString(reader.GetValue(reader.GetOrdinal(name)), CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>
    /// Unlike Text, keeps null apart from empty so callers can choose between JSON null and "".
    /// </summary>
    private static string? Optional(DbDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal)
            ? null
            : Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Any nonzero value is true, which covers integer flags and boolean columns alike. A null
    /// value fails the conversion.
    /// </summary>
    private static bool Boolean(DbDataReader reader, string name)
    {
        return Convert.ToInt64(reader.GetValue(reader.GetOrdinal(name)), CultureInfo.InvariantCulture) != 0;
    }

    private static int Integer(DbDataReader reader, string name)
    {
        return Convert.ToInt32(reader.GetValue(reader.GetOrdinal(name)), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the fallback only when the column is null; a stored 0 is kept as 0.
    /// </summary>
    private static double Number(DbDataReader reader, string name, double fallback = 0)
    {
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal)
            ? fallback
            : Convert.ToDouble(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns null rather than a default so callers can chain several columns with ?? before a
    /// final fallback.
    /// </summary>
    private static double? NullableNumber(DbDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal)
            ? null
            : Convert.ToDouble(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// These intermediate rows carry the keys used for grouping and sorting beside the JSON
    /// payload, which does not repeat every key.
    /// </summary>
    private sealed record SubjectRow(string Id, string ExamId, int Order, JsonObject Data);
    private sealed record RegistrationSubject(string RegistrationId, string SubjectId);
    private sealed record AssignmentRow(string RegistrationId, string SubjectId, JsonObject Data);
    private sealed record CardRow(string RegistrationId, JsonObject Data);
}
