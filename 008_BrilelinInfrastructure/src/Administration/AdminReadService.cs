/*
 * Answers the read-only administration endpoints, turning a session token into JSON bodies paired
 * with HTTP-style status codes. Each public method follows the same order. ResolveAsync checks the
 * token and user, any error is returned at once, some methods then gate on admin level, and only
 * then is a snapshot loaded and projected into JsonObject trees. The level comes from the user's
 * AdminLevel, with null read as "super". InScope and WorkflowScope narrow the data for "school"
 * and "class" admins. The static name and permission tables are shared by all requests.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using ClosedXML.Excel;
using Brilelin.Application.Administration;
using Brilelin.Infrastructure.Authentication;

namespace Brilelin.Infrastructure.Administration;

internal sealed class AdminReadService : IAdminReadService {
  /// <summary>
  /// Keyed by admin level. Indexing with any level other than these three throws
  /// KeyNotFoundException, so callers pass the result of Level or an AdminLevel defaulted to
  /// "super".
  /// </summary>
  private static readonly IReadOnlyDictionary<string, string> LevelNames = new Dictionary<string, string>(StringComparer.Ordinal) {
    ["super"] = "超级管理员", ["school"] = "校级管理员", ["class"] = "班级管理员"
  };
  /// <summary>
  /// The permission list sent to clients for each level. "super" gets the single "*" entry.
  /// "school" differs from "class" only by adding candidates.write, centers.read and centers.write.
  /// </summary>
  private static readonly IReadOnlyDictionary<string, string[]> Permissions = new Dictionary<string, string[]>(StringComparer.Ordinal) {
    ["super"] = new[] { "*" },
    ["school"] = new[] { "dashboard.read", "candidates.read", "candidates.write", "candidates.review", "registrations.read", "registrations.review", "payments.read", "payments.write", "results.read", "centers.read", "centers.write", "workflows.inbox" },
    ["class"] = new[] { "dashboard.read", "candidates.read", "candidates.review", "registrations.read", "registrations.review", "payments.read", "payments.write", "results.read", "workflows.inbox" }
  };
  private readonly IAuthenticationStateStore _auth;
  private readonly AuthenticationRepository _repo;
  /// <summary>
  /// Every endpoint calls LoadAsync only after ResolveAsync and any level gate succeed, so a
  /// rejected request never loads a snapshot.
  /// </summary>
  private readonly AdminReadSnapshotLoader _snapshotLoader;

  public AdminReadService(IAuthenticationStateStore authenticationState, AuthenticationRepository authenticationRepository, AdminReadSnapshotLoader snapshotLoader) {
    _auth = authenticationState;
    _repo = authenticationRepository;
    _snapshotLoader = snapshotLoader;
  }

  /// <summary>
  /// Returns the caller's user object, level name, permissions and scope label. It also returns all
  /// schools and classes from the snapshot, with no scope filtering.
  /// </summary>
  public async Task<AdminEndpointResult> GetContextAsync(string sessionToken, CancellationToken cancellationToken) {
    var context = await ResolveAsync(sessionToken, cancellationToken);
    if (context.Error is not null) return context.Error;
    var snapshot = await _snapshotLoader.LoadAsync(cancellationToken);
    var level = Level(context.User!);
    return Success(new JsonObject {
      ["ok"] = true,
      ["admin"] = SafeUser(context.User!),
      ["adminLevelName"] = LevelNames[level],
      ["permissions"] = StringArray(Permissions[level]),
      ["scopeLabel"] = ScopeLabel(snapshot, context.User!),
      ["schools"] = new JsonArray(snapshot.Schools.Select(SchoolJson).ToArray()),
      ["classes"] = new JsonArray(snapshot.Classes.Select(ClassJson).ToArray())
    });
  }

  /// <summary>
  /// Computes metrics only over data the admin may see: in-scope profiles, the registrations of
  /// those profiles' users, and workflow instances whose business record resolves to an in-scope
  /// school or class.
  /// </summary>
  public async Task<AdminEndpointResult> GetDashboardAsync(string sessionToken, CancellationToken cancellationToken) {
    var context = await ResolveAsync(sessionToken, cancellationToken);
    if (context.Error is not null) return context.Error;
    var user = context.User!;
    var snapshot = await _snapshotLoader.LoadAsync(cancellationToken);
    var profiles = snapshot.Profiles.Where(item => InScope(user, item.SchoolId, item.ClassId)).ToArray();
    // A set of in-scope user ids lets registrations be filtered by membership instead of running
    // InScope again for each registration.
    var userIds = profiles.Select(item => item.UserId).ToHashSet(StringComparer.Ordinal);
    var registrations = snapshot.Registrations.Where(item => userIds.Contains(item.UserId)).ToArray();
    var instances = snapshot.WorkflowInstances.Where(instance => {
      if (Level(user) == "super") return true;
      var scope = WorkflowScope(snapshot, instance);
      // A non-super admin sees an instance only if its owning record is found, it lies in their
      // scope, and it is either assigned to them or no longer pending. A pending instance assigned
      // to someone else is hidden, so pendingFlows counts only the admin's own pending items.
      return scope is not null && InScope(user, scope.Value.SchoolId, scope.Value.ClassId) && (instance.AssigneeId == user.Id || instance.Status != "pending");
    }).ToArray();
    // Super admins see every audit log and others see only their own. The first eight in the
    // snapshot's order are kept.
    var logs = snapshot.AuditLogs.Where(item => Level(user) == "super" || item.ActorId == user.Id).Take(8).Select(LogJson).ToArray();
    // A registration counts as a pending payment only when it is "approved" and still "unpaid". An
    // approved, paid registration is not counted. publishedExams and notices are not
    // scope-filtered, so every level sees the same totals.
    return Success(new JsonObject {
      ["ok"] = true, ["admin"] = SafeUser(user), ["scopeLabel"] = ScopeLabel(snapshot, user),
      ["permissions"] = StringArray(Permissions[Level(user)]),
      ["metrics"] = new JsonObject {
        ["candidates"] = profiles.Length,
        ["pendingCandidates"] = profiles.Count(item => item.Status == "pending"),
        ["registrations"] = registrations.Length,
        ["pendingRegistrations"] = registrations.Count(item => item.Status == "pending"),
        ["pendingPayments"] = registrations.Count(item => item.Status == "approved" && item.PaymentStatus == "unpaid"),
        ["pendingFlows"] = instances.Count(item => item.Status == "pending"),
        ["publishedExams"] = snapshot.Exams.Count(item => item.Status == "published"),
        ["notices"] = snapshot.PublishedNoticeCount
      },
      ["logs"] = new JsonArray(logs)
    });
  }

  /// <summary>
  /// Super-only list of every school. Each count is found by scanning the matching snapshot
  /// collection once per school.
  /// </summary>
  public async Task<AdminEndpointResult> GetSchoolsAsync(string sessionToken, CancellationToken cancellationToken) {
    var context = await ResolveAsync(sessionToken, cancellationToken);
    if (context.Error is not null) return context.Error;
    if (Level(context.User!) != "super") return Error(403, "只有超级管理员可以管理学校");
    var snapshot = await _snapshotLoader.LoadAsync(cancellationToken);
    var schools = snapshot.Schools.Select(school => {
      var item = SchoolJson(school);
      item["classCount"] = snapshot.Classes.Count(entry => entry.SchoolId == school.Id);
      item["adminCount"] = snapshot.Users.Count(entry => entry.Role == "admin" && entry.SchoolId == school.Id);
      item["candidateCount"] = snapshot.Profiles.Count(entry => entry.SchoolId == school.Id);
      // Counts every occurrence of the school id in CenterSchoolIds, so a school listed twice
      // contributes 2.
      item["centerCount"] = snapshot.CenterSchoolIds.Count(id => id == school.Id);
      return item;
    }).ToArray<JsonNode?>();
    return Success(new JsonObject { ["ok"] = true, ["schools"] = new JsonArray(schools) });
  }

  /// <summary>
  /// Restricted to the "school" level. The school is looked up by the admin's own SchoolId and sent
  /// as null when not found, while classes are still filtered by that id.
  /// </summary>
  public async Task<AdminEndpointResult> GetSchoolOrganizationAsync(string sessionToken, CancellationToken cancellationToken) {
    var context = await ResolveAsync(sessionToken, cancellationToken);
    if (context.Error is not null) return context.Error;
    var user = context.User!;
    if (Level(user) != "school") return Error(403, "只有校级管理员可以维护本校组织");
    var snapshot = await _snapshotLoader.LoadAsync(cancellationToken);
    var school = snapshot.Schools.FirstOrDefault(item => item.Id == user.SchoolId);
    var classes = snapshot.Classes.Where(item => item.SchoolId == user.SchoolId).Select(item => {
      var json = ClassJson(item);
      json["candidateCount"] = snapshot.Profiles.Count(profile => profile.ClassId == item.Id);
      // Each class lists only its "class"-level admins, inactive ones included. The added active
      // flag lets callers tell them apart.
      json["admins"] = new JsonArray(snapshot.Users.Where(admin => admin.Role == "admin" && admin.AdminLevel == "class" && admin.ClassId == item.Id)
        .Select(admin => { var adminJson = SafeUser(admin); adminJson["active"] = admin.Active; return adminJson; }).ToArray());
      return json;
    }).ToArray();
    return Success(new JsonObject { ["ok"] = true, ["school"] = school is null ? null : SchoolJson(school), ["classes"] = new JsonArray(classes) });
  }

  /// <summary>
  /// Super admins get every admin. School admins get only class-level admins of their own school,
  /// so they never see peers or super admins.
  /// </summary>
  public async Task<AdminEndpointResult> GetAdminsAsync(string sessionToken, CancellationToken cancellationToken) {
    var context = await ResolveAsync(sessionToken, cancellationToken);
    if (context.Error is not null) return context.Error;
    var user = context.User!;
    if (Level(user) is not "super" and not "school") return Error(403, "当前账号不能管理管理员");
    var snapshot = await _snapshotLoader.LoadAsync(cancellationToken);
    var admins = snapshot.Users.Where(item => item.Role == "admin" && (Level(user) == "super" || (item.AdminLevel == "class" && item.SchoolId == user.SchoolId))).Select(item => {
      var json = SafeUser(item);
      json["active"] = item.Active;
      // An admin with a null AdminLevel is labelled as super, matching Level.
      json["levelName"] = LevelNames[item.AdminLevel ?? "super"];
      // A school id with no match yields an empty string rather than null. The class name on the
      // next line follows the same rule.
      json["schoolName"] = snapshot.Schools.FirstOrDefault(school => school.Id == item.SchoolId)?.Name ?? string.Empty;
      json["className"] = snapshot.Classes.FirstOrDefault(schoolClass => schoolClass.Id == item.ClassId)?.Name ?? string.Empty;
      return json;
    }).ToArray();
    // Only schools flagged IsSourceSchool are offered, while classes are returned in full.
    return Success(new JsonObject {
      ["ok"] = true, ["admins"] = new JsonArray(admins),
      ["schools"] = new JsonArray(snapshot.Schools.Where(item => item.IsSourceSchool).Select(SchoolJson).ToArray()),
      ["classes"] = new JsonArray(snapshot.Classes.Select(ClassJson).ToArray()),
      ["selfRegistrationEnabled"] = snapshot.SelfRegistrationEnabled
    });
  }

  public async Task<AdminEndpointResult> GetExamsAsync(string sessionToken, CancellationToken cancellationToken) {
    var context = await ResolveAsync(sessionToken, cancellationToken);
    if (context.Error is not null) return context.Error;
    // Exams are super-only. Each exam gets a registrationCount taken across all registrations for
    // that exam.
    if (Level(context.User!) != "super") return Error(403, "当前管理员层级无权执行此操作");
    var snapshot = await _snapshotLoader.LoadAsync(cancellationToken);
    var exams = snapshot.Exams.Select(exam => {
      var json = PublicExamJson(exam);
      json["registrationCount"] = snapshot.Registrations.Count(item => item.ExamId == exam.Id);
      return json;
    }).ToArray();
    return Success(new JsonObject { ["ok"] = true, ["exams"] = new JsonArray(exams) });
  }

  /// <summary>
  /// Rejects requests in this order: empty token, unknown session, then a user who is missing,
  /// inactive or archived, all with the same 401 message. An active non-admin gets 403. The
  /// empty-token check returns before any session-store call.
  /// </summary>
  private async Task<ResolvedAdmin> ResolveAsync(string sessionToken, CancellationToken cancellationToken) {
    if (sessionToken.Length == 0) return ResolvedAdmin.Failed(Error(401, "请先登录"));
    var userId = await _auth.GetSessionUserIdAsync(sessionToken);
    if (userId is null) return ResolvedAdmin.Failed(Error(401, "请先登录"));
    var user = await _repo.FindUserByIdAsync(userId, cancellationToken);
    if (user is null || !user.Active || user.ArchivedAt is not null) return ResolvedAdmin.Failed(Error(401, "请先登录"));
    return user.Role == "admin" ? new ResolvedAdmin(user, null) : ResolvedAdmin.Failed(Error(403, "当前账号无权执行此操作"));
  }

  /// <summary>
  /// Finds the school and class that own a workflow instance by following its business record.
  /// Profile changes use the profile directly, registration reviews go through the registration's
  /// user, and score appeals go result, then registration, then profile. Center changes and account
  /// batches carry only a school, so class is null and a class admin never matches them. Unknown
  /// business types or missing records give null, which the dashboard treats as out of scope.
  /// </summary>
  private static (string SchoolId, string ClassId)? WorkflowScope(AdminReadSnapshot snapshot, AdminWorkflowInstance instance) {
    if (instance.BusinessType == "profile_change") {
      var profile = snapshot.Profiles.FirstOrDefault(item => item.Id == instance.BusinessId);
      return profile is null ? null : (profile.SchoolId, profile.ClassId);
    }
    if (instance.BusinessType == "registration_review") {
      var registration = snapshot.Registrations.FirstOrDefault(item => item.Id == instance.BusinessId);
      var profile = snapshot.Profiles.FirstOrDefault(item => item.UserId == registration?.UserId);
      return profile is null ? null : (profile.SchoolId, profile.ClassId);
    }
    if (instance.BusinessType == "center_change") {
      var change = snapshot.CenterChanges.FirstOrDefault(item => item.Id == instance.BusinessId);
      return change is null ? null : (change.SchoolId, null);
    }
    if (instance.BusinessType == "candidate_account_batch") {
      var batch = snapshot.AccountBatches.FirstOrDefault(item => item.Id == instance.BusinessId);
      return batch is null ? null : (batch.SchoolId, null);
    }
    if (instance.BusinessType == "score_appeal") {
      var result = snapshot.Results.FirstOrDefault(item => item.Id == instance.BusinessId);
      var registration = snapshot.Registrations.FirstOrDefault(item => item.Id == result?.RegistrationId);
      var profile = snapshot.Profiles.FirstOrDefault(item => item.UserId == registration?.UserId);
      return profile is null ? null : (profile.SchoolId, profile.ClassId);
    }
    return null;
  }

  /// <summary>
  /// A school or class admin with no bound SchoolId or ClassId matches nothing. For a school admin
  /// with SchoolId "s1", a record in school "s1" matches whatever its class. Any level other than
  /// "super" or "school" falls to the exact class-id rule.
  /// </summary>
  private static bool InScope(AuthenticationUser user, string? schoolId, string? classId) => Level(user) switch {
    "super" => true,
    "school" => user.SchoolId is not null && schoolId == user.SchoolId,
    _ => user.ClassId is not null && classId == user.ClassId
  };

  /// <summary>
  /// Example: a class admin whose school is named "A" and class "B" gets "A · B". Ids with no match
  /// fall back to placeholder names instead of failing.
  /// </summary>
  private static string ScopeLabel(AdminReadSnapshot snapshot, AuthenticationUser user) {
    if (Level(user) == "super") return "全部学校与班级";
    var school = snapshot.Schools.FirstOrDefault(item => item.Id == user.SchoolId)?.Name ?? "未绑定学校";
    if (Level(user) == "school") return school;
    var schoolClass = snapshot.Classes.FirstOrDefault(item => item.Id == user.ClassId)?.Name ?? "未绑定班级";
    return $"{school} · {schoolClass}";
  }

  private static JsonObject PublicExamJson(AdminExam item) {
    var json = ExamJson(item);
    // Sums every subject's FullScore, so an exam with no subjects gets 0.
    json["totalScore"] = item.Subjects.Sum(subject => subject.FullScore);
    // Archival takes priority over dates. Otherwise the current UTC time is compared with the
    // parsed window. ParseDate returns MinValue on failure, so an unparseable start never yields
    // "upcoming" and an unparseable end always yields "closed".
    json["registrationState"] = item.ArchivedAt is not null ? "archived"
      : DateTimeOffset.UtcNow < ParseDate(item.RegistrationStart) ? "upcoming"
      : DateTimeOffset.UtcNow > ParseDate(item.RegistrationEnd) ? "closed" : "open";
    return json;
  }

  private static JsonObject ExamJson(AdminExam item) {
    var json = new JsonObject {
      ["id"] = item.Id, ["code"] = item.Code, ["name"] = item.Name, ["description"] = item.Description,
      ["registrationStart"] = item.RegistrationStart, ["registrationEnd"] = item.RegistrationEnd,
      ["examStart"] = item.ExamStart, ["examEnd"] = item.ExamEnd, ["admitDownloadStart"] = item.AdmitDownloadStart,
      ["admitDownloadEnd"] = item.AdmitDownloadEnd, ["location"] = item.Location, ["passPolicy"] = item.PassPolicy,
      ["passValue"] = item.PassValue, ["status"] = item.Status, ["archivedAt"] = JsonValue.Create(item.ArchivedAt),
      ["archivedBy"] = JsonValue.Create(item.ArchivedBy), ["createdAt"] = item.CreatedAt
    }; json["subjects"] = new JsonArray(item.Subjects.Select(SubjectJson).ToArray()); return json;
  }
  private static JsonObject SubjectJson(AdminSubject item) => new() {
    ["id"] = item.Id, ["name"] = item.Name, ["date"] = item.Date, ["start"] = item.Start, ["end"] = item.End,
    ["fee"] = item.Fee, ["fullScore"] = item.FullScore, ["passRule"] = item.PassRule, ["passValue"] = item.PassValue, ["passScore"] = JsonValue.Create(item.PassScore), ["order"] = item.Order
  };
  private static JsonObject SchoolJson(AdminSchool item) => new() { ["id"] = item.Id, ["name"] = item.Name, ["code"] = item.Code, ["address"] = item.Address, ["isSourceSchool"] = item.IsSourceSchool, ["isAdmissionSchool"] = item.IsAdmissionSchool, ["active"] = item.Active };
  private static JsonObject ClassJson(AdminClass item) => new() { ["id"] = item.Id, ["schoolId"] = item.SchoolId, ["name"] = item.Name, ["grade"] = item.Grade, ["active"] = item.Active };
  /// <summary>
  /// Builds the client-facing user object from an explicit field list. adminLevel is reported only
  /// for admins, defaulting to "super", and archive state is reduced to a boolean.
  /// </summary>
  private static JsonObject SafeUser(AuthenticationUser item) => new() {
    ["id"] = item.Id, ["username"] = item.Username, ["role"] = item.Role, ["adminLevel"] = item.Role == "admin" ? item.AdminLevel ?? "super" : null,
    ["schoolId"] = item.SchoolId, ["classId"] = item.ClassId, ["displayName"] = item.DisplayName, ["candidateNumber"] = item.CandidateNumber,
    ["mustChangePassword"] = item.MustChangePassword, ["totpEnabled"] = item.TotpEnabled, ["archived"] = item.ArchivedAt is not null
  };
  /// <summary>
  /// Uses the same shape for snapshot AdminUser records, so both user types serialise identically.
  /// </summary>
  private static JsonObject SafeUser(AdminUser item) => new() {
    ["id"] = item.Id, ["username"] = item.Username, ["role"] = item.Role, ["adminLevel"] = item.Role == "admin" ? item.AdminLevel ?? "super" : null,
    ["schoolId"] = item.SchoolId, ["classId"] = item.ClassId, ["displayName"] = item.DisplayName, ["candidateNumber"] = item.CandidateNumber,
    ["mustChangePassword"] = item.MustChangePassword, ["totpEnabled"] = item.TotpEnabled, ["archived"] = item.ArchivedAt is not null
  };
  private static JsonObject LogJson(AdminAuditLog item) => new() { ["id"] = item.Id, ["actorId"] = JsonValue.Create(item.ActorId), ["action"] = item.Action, ["detail"] = item.Detail, ["createdAt"] = item.CreatedAt };
  private static JsonArray StringArray(IEnumerable<string> values) => new(values.Select(value => (JsonNode?)JsonValue.Create(value)).ToArray());
  /// <summary>
  /// A null AdminLevel means super, so every level check gives an admin without a level full
  /// access.
  /// </summary>
  private static string Level(AuthenticationUser user) => user.AdminLevel ?? "super";
  /// <summary>
  /// Uses the invariant culture, and AssumeUniversal makes strings without an offset read as UTC.
  /// </summary>
  private static DateTimeOffset ParseDate(string value) => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var result) ? result : DateTimeOffset.MinValue;
  private static AdminEndpointResult Success(JsonObject body) => new(200, body);
  /// <summary>
  /// Error bodies always carry ok false and a message, with the status chosen by the caller.
  /// </summary>
  private static AdminEndpointResult Error(int status, string message) => new(status, new JsonObject { ["ok"] = false, ["message"] = message });

  /// <summary>
  /// Holds either a user or an error. Failed leaves User null, so callers check Error first and
  /// only then use User with the null-forgiving operator.
  /// </summary>
  private sealed record ResolvedAdmin(AuthenticationUser? User, AdminEndpointResult? Error) {
    public static ResolvedAdmin Failed(AdminEndpointResult error) => new(null, error);
  }
}
