using System.Data.Common;
using System.Globalization;
using Brilelin.Infrastructure.Data;
using static Brilelin.Infrastructure.Data.SqlValue;

namespace Brilelin.Infrastructure.Candidate;

/// <summary>
/// Loads what the candidate portal reads for one candidate: every exam with its subjects, the
/// candidate's registrations (subjects and admit card), their results and summaries, the workflow
/// definitions, instances and actions, the users (for assignees and names), the test centres and
/// rooms, and the organization name. All queries share one connection.
/// </summary>
internal sealed class CandidateReadSnapshotLoader(IRelationalConnectionFactory connectionFactory)
{
    /// <summary>
    /// One connection serves every query in turn and is disposed when the method returns or throws.
    /// </summary>
    public async Task<CandidateReadSnapshot> LoadAsync(string userId, CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(cancellationToken);
        // Subjects load first for all exams because each exam row picks its own from this list;
        // the ORDER BY keeps them in position order within an exam. Missing fee, full score and
        // pass value become 0, but a missing pass score stays null.
        var subjects = await QueryAsync(connection,
            "SELECT id, exam_id, name, subject_date, start_time, end_time, fee, full_score, pass_score, pass_rule, pass_value, position FROM exam_subjects ORDER BY exam_id, position, id",
            [], reader => (ExamId: Text(reader, "exam_id"), Subject: new CandidateSubject(Text(reader, "id"), Text(reader, "name"), Text(reader, "subject_date"),
                Text(reader, "start_time"), Text(reader, "end_time"), Number(reader, "fee") ?? 0, Number(reader, "full_score") ?? 0, Text(reader, "pass_rule"),
                Number(reader, "pass_value") ?? 0, Number(reader, "pass_score"), (int)(Number(reader, "position") ?? 0))), cancellationToken);
        // ToArray runs inside the row callback, so Text(reader, "id") reads the exam row in hand;
        // a lazy subject filter would read the reader after it has moved on. The ! on the archive
        // columns only silences nullability checks, and a NULL still yields null.
        var exams = await QueryAsync(connection,
            """
            SELECT id, code, name, description, registration_start, registration_end, exam_start, exam_end, admit_download_start,
              admit_download_end, location, pass_policy, pass_value, status, archived_at, archived_by, created_at
            FROM exams ORDER BY created_at, id
            """,
            [], reader => new CandidateExam(Text(reader, "id"), Text(reader, "code"), Text(reader, "name"), Text(reader, "description"),
                Text(reader, "registration_start"), Text(reader, "registration_end"), Text(reader, "exam_start"), Text(reader, "exam_end"),
                Text(reader, "admit_download_start"), Text(reader, "admit_download_end"), Text(reader, "location"), Text(reader, "pass_policy"),
                Number(reader, "pass_value") ?? 0, Text(reader, "status"), Optional(reader, "archived_at")!, Optional(reader, "archived_by")!, Text(reader, "created_at"),
                subjects.Where(item => item.ExamId == Text(reader, "id")).Select(item => item.Subject).ToArray()), cancellationToken);

        // This one parameter array scopes every candidate-specific query below to the given user.
        SqlValue[] user = [new("@userId", userId)];
        var registrationSubjects = await QueryAsync(connection,
            "SELECT rs.registration_id, rs.subject_id FROM registration_subjects rs JOIN registrations r ON r.id = rs.registration_id WHERE r.user_id = @userId ORDER BY rs.registration_id, rs.subject_id",
            user, reader => (RegistrationId: Text(reader, "registration_id"), SubjectId: Text(reader, "subject_id")), cancellationToken);
        // Assignments must load before admit cards, which copy them per registration.
        var assignments = await QueryAsync(connection,
            """
            SELECT s.registration_id, s.subject_id, s.room_id, s.room, s.room_code, s.exam_room_code, s.building, s.floor, s.seat, s.subject_signature
            FROM admit_card_subjects s JOIN registrations r ON r.id = s.registration_id WHERE r.user_id = @userId ORDER BY s.registration_id, s.subject_id
            """,
            user, reader => (RegistrationId: Text(reader, "registration_id"), Assignment: new CandidateAdmitAssignment(Text(reader, "subject_id"), Optional(reader, "room_id")!,
                Text(reader, "room"), Text(reader, "room_code"), Text(reader, "exam_room_code"), Text(reader, "building"), Text(reader, "floor"), Text(reader, "seat"),
                Text(reader, "subject_signature"))), cancellationToken);
        // The card's room name and seat come from the first assignment in subject_id order, or ""
        // when there is none. ToDictionary throws if one registration has two admit cards.
        var cardByRegistration = (await QueryAsync(connection,
            """
            SELECT c.registration_id, c.plan_id, c.card_number, c.center_id, c.test_center, c.center_code, c.center_address, c.generated_at
            FROM admit_cards c JOIN registrations r ON r.id = c.registration_id WHERE r.user_id = @userId
            """,
            user, reader =>
            {
                var registrationId = Text(reader, "registration_id");
                var cardAssignments = assignments.Where(item => item.RegistrationId == registrationId).Select(item => item.Assignment).ToArray();
                return (RegistrationId: registrationId, Card: new CandidateAdmitCard(Text(reader, "plan_id"), Text(reader, "card_number"), Optional(reader, "center_id")!,
                    Text(reader, "test_center"), Text(reader, "center_code"), Text(reader, "center_address"), cardAssignments.FirstOrDefault()?.RoomName ?? "",
                    cardAssignments.FirstOrDefault()?.Seat ?? "", cardAssignments, Text(reader, "generated_at")));
            }, cancellationToken)).ToDictionary(item => item.RegistrationId, item => item.Card, StringComparer.Ordinal);
        // A registration without an admit card gets null from GetValueOrDefault; the ! does not
        // change that.
        var registrations = await QueryAsync(connection,
            """
            SELECT id, user_id, exam_id, status, payment_status, paid_at, paid_by, created_at, reviewed_at, review_note,
              registration_number, number_rule_id, feature_score
            FROM registrations WHERE user_id = @userId ORDER BY created_at, id
            """,
            user, reader =>
            {
                var id = Text(reader, "id");
                return new CandidateRegistration(id, Text(reader, "user_id"), Text(reader, "exam_id"),
                    registrationSubjects.Where(item => item.RegistrationId == id).Select(item => item.SubjectId).ToArray(),
                    Text(reader, "status"), Text(reader, "payment_status"), Optional(reader, "paid_at")!, Optional(reader, "paid_by")!, Text(reader, "created_at"),
                    Optional(reader, "reviewed_at")!, Text(reader, "review_note"), Text(reader, "registration_number"), Text(reader, "number_rule_id"),
                    Number(reader, "feature_score") ?? 0, cardByRegistration.GetValueOrDefault(id)!);
            }, cancellationToken);
        // The LEFT JOIN keeps results that have no statistics row; for those the grade falls back
        // to the result's own, rank fields stay null and cohort size becomes 0. Published is true
        // only for a non-null, non-zero value.
        var results = await QueryAsync(connection,
            """
            SELECT result.id, result.registration_id, result.subject_id, result.score, COALESCE(statistic.grade, result.grade) AS grade,
              result.published, result.updated_at, result.published_at, statistic.subject_rank, statistic.cohort_size,
              statistic.rank_percent, statistic.qualified, statistic.pass_score, statistic.cutoff_rank
            FROM results result
            JOIN registrations registration ON registration.id = result.registration_id
            LEFT JOIN result_statistics statistic ON statistic.result_id = result.id
            WHERE registration.user_id = @userId ORDER BY result.id
            """,
            user, reader => new CandidateResult(Text(reader, "id"), Text(reader, "registration_id"), Text(reader, "subject_id"), Number(reader, "score") ?? 0,
                Text(reader, "grade"), Boolean(reader, "published") == true, Text(reader, "updated_at"), Optional(reader, "published_at")!,
                (int?)Number(reader, "subject_rank"), (int)(Number(reader, "cohort_size") ?? 0), Number(reader, "rank_percent"), Boolean(reader, "qualified"),
                Number(reader, "pass_score"), (int?)Number(reader, "cutoff_rank")), cancellationToken);
        var summaries = await QueryAsync(connection,
            """
            SELECT s.registration_id, s.published_subject_count, s.subject_count, s.complete, s.total_score, s.full_score, s.score_ratio,
              s.total_rank, s.cohort_size, s.rank_percent, s.qualified, s.cutoff_rank
            FROM registration_result_summaries s JOIN registrations r ON r.id = s.registration_id WHERE r.user_id = @userId
            """,
            user, reader => new CandidateResultSummary(Text(reader, "registration_id"), (int)(Number(reader, "published_subject_count") ?? 0),
                (int)(Number(reader, "subject_count") ?? 0), Boolean(reader, "complete") == true, Number(reader, "total_score") ?? 0, Number(reader, "full_score") ?? 0,
                Number(reader, "score_ratio") ?? 0, (int?)Number(reader, "total_rank"), (int)(Number(reader, "cohort_size") ?? 0), Number(reader, "rank_percent"),
                Boolean(reader, "qualified"), (int?)Number(reader, "cutoff_rank")), cancellationToken);

        // Steps load before definitions so each definition can take its own, ordered by position.
        var steps = await QueryAsync(connection, "SELECT id, workflow_id, name, admin_level, position FROM workflow_steps ORDER BY workflow_id, position, id",
            [], reader => (WorkflowId: Text(reader, "workflow_id"), Step: new CandidateWorkflowStep(Text(reader, "id"), Text(reader, "name"), Text(reader, "admin_level"),
                (int)(Number(reader, "position") ?? 0))), cancellationToken);
        var workflows = await QueryAsync(connection, "SELECT id, business_type, name, active, updated_by, updated_at FROM workflow_definitions ORDER BY business_type, id",
            [], reader => new CandidateWorkflow(Text(reader, "id"), Text(reader, "business_type"), Text(reader, "name"), Boolean(reader, "active") == true,
                Text(reader, "updated_by"), Text(reader, "updated_at"), steps.Where(item => item.WorkflowId == Text(reader, "id")).Select(item => item.Step).ToArray()), cancellationToken);
        // Workflow instances, actions, users, centres and rooms are read in full, not filtered by
        // the candidate. Instances come newest first.
        var instances = await QueryAsync(connection,
            "SELECT id, workflow_id, business_type, business_id, status, current_step, assignee_id, created_at, completed_at FROM workflow_instances ORDER BY created_at DESC, id",
            [], reader => new CandidateWorkflowInstance(Text(reader, "id"), Text(reader, "workflow_id"), Text(reader, "business_type"), Text(reader, "business_id"),
                Text(reader, "status"), (int)(Number(reader, "current_step") ?? 0), Optional(reader, "assignee_id"), Text(reader, "created_at"), Optional(reader, "completed_at")),
            cancellationToken);
        var actions = await QueryAsync(connection,
            "SELECT id, instance_id, actor_id, action, note, from_assignee_id, to_assignee_id, created_at FROM workflow_actions ORDER BY created_at, id",
            [], reader => new CandidateWorkflowAction(Text(reader, "id"), Text(reader, "instance_id"), Text(reader, "actor_id"), Text(reader, "action"), Text(reader, "note"),
                Optional(reader, "from_assignee_id"), Optional(reader, "to_assignee_id"), Text(reader, "created_at")), cancellationToken);
        var users = await QueryAsync(connection,
            "SELECT id, username, role, admin_level, school_id, class_id, display_name, candidate_number, active, must_change_password, totp_enabled, archived_at, created_at FROM users ORDER BY created_at, id",
            [], reader => new CandidateUserSummary(Text(reader, "id"), Text(reader, "username"), Text(reader, "role"), Optional(reader, "admin_level"),
                Optional(reader, "school_id")!, Optional(reader, "class_id"), Optional(reader, "display_name"), Optional(reader, "candidate_number"),
                Boolean(reader, "active") == true, Boolean(reader, "must_change_password") == true, Boolean(reader, "totp_enabled") == true,
                Optional(reader, "archived_at"), Text(reader, "created_at")), cancellationToken);
        var centers = await QueryAsync(connection, "SELECT id, code, name, province_name, city_name, district_name, address FROM test_centers",
            [], reader => new CandidateTestCenter(Text(reader, "id"), Text(reader, "code"), Text(reader, "name"), Text(reader, "province_name"),
                Text(reader, "city_name"), Text(reader, "district_name"), Text(reader, "address")), cancellationToken);
        var rooms = await QueryAsync(connection, "SELECT id, code, name, building, floor FROM test_rooms",
            [], reader => new CandidateTestRoom(Text(reader, "id"), Text(reader, "code"), Text(reader, "name"), Text(reader, "building"), Text(reader, "floor")), cancellationToken);
        // Only the row with id 1 is read; if it is absent the name becomes "".
        var organization = await QueryAsync(connection, "SELECT name FROM organization WHERE id = 1", [], reader => Text(reader, "name"), cancellationToken);

        // Users, centres and rooms are keyed by id with ordinal comparison; a duplicate id throws.
        return new CandidateReadSnapshot(exams, registrations, results, summaries, workflows, instances, actions,
            users.ToDictionary(item => item.Id, StringComparer.Ordinal),
            centers.ToDictionary(item => item.Id, StringComparer.Ordinal),
            rooms.ToDictionary(item => item.Id, StringComparer.Ordinal),
            organization.FirstOrDefault() ?? "");
    }

    /// <summary>
    /// DBNull becomes null; any other value is turned into text with the invariant culture, so
    /// numbers and dates do not follow the server locale.
    /// </summary>
    private static string? Optional(DbDataReader reader, string name)
    {
        var value = reader.GetValue(reader.GetOrdinal(name));
        return value is DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    private static string Text(DbDataReader reader, string name) => Optional(reader, name) ?? "";

    /// <summary>
    /// Any numeric column comes back as double; callers cast with (int), which truncates, so 2.9
    /// gives 2.
    /// </summary>
    private static double? Number(DbDataReader reader, string name)
    {
        var value = reader.GetValue(reader.GetOrdinal(name));
        return value is DBNull ? null : Convert.ToDouble(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Zero is false and any other number true, while NULL stays null; callers that compare with ==
    /// true treat NULL as false.
    /// </summary>
    private static bool? Boolean(DbDataReader reader, string name) => Number(reader, name) is { } number ? number != 0 : null;
}
