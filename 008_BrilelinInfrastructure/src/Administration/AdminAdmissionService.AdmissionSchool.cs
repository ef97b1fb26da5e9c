/*
 * Serves the endpoints for an admission-school account, plus one administrator ledger export:
 * importing per-candidate reporting status from a workbook, listing the school's placements,
 * downloading its final admitted list, and exporting preference or placement ledgers. Each school
 * endpoint first resolves the session to an active user with the admission_school role. It then
 * loads the admission data and binds the user to an active admission school, and a missing binding
 * returns 403. The import checks every row against the batch's expected rows and saves one updated
 * reporting record only when something changed. The exports shape records into JSON rows and pass
 * them to SystemWorkbook.Build with a subtitle and a file name.
 */
using System.Text.Json.Nodes;
using Brilelin.Application.Administration;
using Brilelin.Infrastructure.Authentication;
using Brilelin.Infrastructure.Candidate;
using Brilelin.Infrastructure.Spreadsheets;

namespace Brilelin.Infrastructure.Administration;

internal sealed partial class AdminAdmissionService
{
    /// <summary>
    /// Works all-or-nothing: any invalid row returns an error before anything is saved, because the
    /// single save happens after the loop. It needs an approved plan for this school and exam, and
    /// a reporting record in draft or rejected status.
    /// </summary>
    public async Task<AdminEndpointResult> ImportAdmissionSchoolReportingAsync(
        string sessionToken,
        string examId,
        byte[] content,
        CancellationToken cancellationToken)
    {
        var resolved = await ResolveAdmissionSchoolAsync(sessionToken, cancellationToken);
        if (resolved.Error is not null)
        {
            return resolved.Error;
        }

        var user = resolved.User!;
        var data = await LoadAsync(cancellationToken);
        var school = AdmissionSchool(data, user);
        if (school is null)
        {
            return Error(403, "招生学校账号未绑定有效学校");
        }

        var cleanExamId = Clean(examId, 64);
        // Only the first approved plan belonging to this school for the cleaned exam id is used.
        var plan = Records(data, "plan", cleanExamId).FirstOrDefault(item =>
            item.SchoolId == school.Id && item.Status == "approved");
        // The reporting record is looked up only when a plan exists, so a missing plan and an
        // uneditable record both end in the same 409.
        var reporting = plan is null ? null : EditableReportingRecord(data, plan.ExamId, school.Id);
        if (plan is null || reporting is null || reporting.Status is not ("draft" or "rejected"))
        {
            return Error(409, "当前报到批次不能导入暂存数据");
        }

        IReadOnlyList<JsonObject> imported;
        try
        {
            // Parse failures keep the status code and message carried by the WorkbookException.
            imported = SystemWorkbook.Parse("admission_reporting", content);
        }
        catch (WorkbookException exception)
        {
            return Error(exception.StatusCode, exception.Message);
        }

        var rows = ReportingRows(data, plan, reporting);
        // Both lookups expect notice numbers and candidate numbers to be unique among the batch
        // rows, since ToDictionary throws on a duplicate key.
        var byNoticeNumber = rows.ToDictionary(
            item => Text(item["noticeNumber"]),
            StringComparer.Ordinal);
        var byCandidateNumber = rows.ToDictionary(
            item => Text(item["candidateNumber"]),
            StringComparer.Ordinal);
        // Records placements already matched in this workbook, so the same candidate cannot be
        // filled twice.
        var seenPlacements = new HashSet<string>(StringComparer.Ordinal);
        var changes = new JsonArray();
        // Stored rows are deep-cloned and keyed by placementId. An imported change replaces that
        // placement's stored row, while placements not touched by the workbook keep their stored
        // rows, and the original payload stays unmodified until the record is rebuilt.
        var existingRows = reporting.Payload["rows"] as JsonArray ?? [];
        var updatedRows = existingRows.OfType<JsonObject>().ToDictionary(
            item => Text(item["placementId"]),
            item => item.DeepClone().AsObject(),
            StringComparer.Ordinal);
        var changedCount = 0;
        var unchangedCount = 0;
        // One timestamp is shared by every changed row, the record's UpdatedAt and lastImportedAt.
        var reportingTime = NowIso();

        foreach (var row in imported)
        {
            // __row is the spreadsheet row number used in error messages; it falls back to 0.
            var rowNumber = Integer(row["__row"], 0);
            var noticeNumber = Clean(Text(row["noticeNumber"]), 100);
            var candidateNumber = Clean(Text(row["candidateNumber"]), 100);
            // The row must match the batch by both numbers, and both must point to the same
            // placement. For example, candidate A's notice number paired with candidate B's
            // registration number fails here, even though each number exists on its own.
            if (!byNoticeNumber.TryGetValue(noticeNumber, out var expected) ||
                !byCandidateNumber.TryGetValue(candidateNumber, out var sameCandidate) ||
                Text(sameCandidate["placementId"]) != Text(expected["placementId"]))
            {
                return Error(
                    400,
                    $"Excel 第 {rowNumber} 行的通知书编号与报名号不属于本校当前报到批次");
            }

            var placementId = Text(expected["placementId"]);
            if (!seenPlacements.Add(placementId))
            {
                return Error(400, $"Excel 第 {rowNumber} 行重复填写同一考生");
            }

            // Codes are trimmed and upper-cased, so " y " maps to reported; anything other than Y,
            // N or P is rejected below.
            var statusCode = Text(row["reportingStatusCode"]).Trim().ToUpperInvariant();
            var status = statusCode switch
            {
                "Y" => "reported",
                "N" => "not_reported",
                "P" => "pending",
                _ => "",
            };
            if (status.Length == 0)
            {
                return Error(400, $"Excel 第 {rowNumber} 行报到状态码只能填写 Y、N 或 P");
            }

            var note = Clean(Text(row["reportingNote"]), 300);
            // A row whose status and cleaned note already equal the expected values is counted as
            // unchanged and produces neither a stored row nor a change entry.
            if (Text(expected["status"]) == status && Text(expected["note"]) == note)
            {
                unchangedCount += 1;
                continue;
            }

            // The whole stored row for the placement is replaced, tagged with the import time and
            // the excel source.
            updatedRows[placementId] = new JsonObject
            {
                ["placementId"] = placementId,
                ["status"] = status,
                ["note"] = note,
                ["updatedAt"] = reportingTime,
                ["source"] = "excel",
            };
            // Each change entry keeps the before and after status and code for the response, and
            // flags whether the note differed.
            changes.Add(new JsonObject
            {
                ["placementId"] = placementId,
                ["name"] = expected["name"]?.DeepClone(),
                ["candidateNumber"] = candidateNumber,
                ["noticeNumber"] = noticeNumber,
                ["from"] = expected["status"]?.DeepClone(),
                ["to"] = status,
                ["fromCode"] = expected["statusCode"]?.DeepClone(),
                ["toCode"] = statusCode,
                ["noteChanged"] = Text(expected["note"]) != note,
            });
            changedCount += 1;
        }

        var updated = reporting;
        // Nothing is written when every row was unchanged. Otherwise the record goes back to
        // draft, which also turns a rejected batch into a draft, and is saved with an audit entry
        // naming the school and the number of people updated.
        if (changedCount > 0)
        {
            var nextPayload = reporting.Payload.DeepClone().AsObject();
            nextPayload["rows"] = new JsonArray(updatedRows.Values.Select(item => (JsonNode?)item).ToArray());
            nextPayload["lastImportedAt"] = reportingTime;
            nextPayload["lastImportedBy"] = user.DisplayName;
            updated = reporting with
            {
                Status = "draft",
                UpdatedAt = reportingTime,
                Payload = nextPayload,
            };
            await repository.SaveRecordsAsync(
                [updated],
                Audit(user, "Excel 暂存考生报到状态", $"{school.Name} · 实际更新 {changedCount} 人"),
                cancellationToken);
            // The in-memory data is refreshed so that ReportingBatch below reflects the saved
            // record.
            data = ReplaceRecord(data, updated);
        }

        // count is the number of workbook rows. On success it equals changedCount plus
        // unchangedCount, e.g. 10 rows with 3 edits give 3 and 7.
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["count"] = imported.Count,
            ["changedCount"] = changedCount,
            ["unchangedCount"] = unchangedCount,
            ["changes"] = changes,
            ["batch"] = ReportingBatch(data, plan, updated),
        });
    }

    /// <summary>
    /// Returns every placement of the bound school across all exams, plus the exams it may
    /// download.
    /// </summary>
    public async Task<AdminEndpointResult> GetAdmissionSchoolPlacementsAsync(
        string sessionToken,
        CancellationToken cancellationToken)
    {
        var resolved = await ResolveAdmissionSchoolAsync(sessionToken, cancellationToken);
        if (resolved.Error is not null)
        {
            return resolved.Error;
        }

        var data = await LoadAsync(cancellationToken);
        var school = AdmissionSchool(data, resolved.User!);
        if (school is null)
        {
            return Error(403, "招生学校账号未绑定有效学校");
        }

        var placements = Records(data, "placement")
            .Where(item => item.SchoolId == school.Id)
            .Select(item => AdmissionSchoolPlacement(data, item))
            .ToArray();
        // An exam is listed as completed only when one of its setting records is completed and
        // this school has at least one final placement in it.
        var completed = data.Operational.Exams.Where(exam =>
            Records(data, "setting", exam.Id).Any(setting => setting.Status == "completed") &&
            placements.Any(item => Text(item["examId"]) == exam.Id && Text(item["status"]) == "final"))
            .Select(item => (JsonNode)item.Data.DeepClone())
            .ToArray();
        return Success(new JsonObject
        {
            ["ok"] = true,
            ["school"] = SchoolJson(school),
            ["placements"] = new JsonArray(placements),
            ["completedExams"] = new JsonArray(completed),
        });
    }

    /// <summary>
    /// The download is allowed only after the exam's admission work is completed, and it lists only
    /// this school's final placements.
    /// </summary>
    public async Task<AdminDocumentResult> ExportAdmissionSchoolPlacementsAsync(
        string sessionToken,
        string examId,
        CancellationToken cancellationToken)
    {
        var resolved = await ResolveAdmissionSchoolDocumentAsync(sessionToken, cancellationToken);
        if (resolved.Error is not null)
        {
            return resolved.Error;
        }

        var data = await LoadAsync(cancellationToken);
        var school = AdmissionSchool(data, resolved.User!);
        if (school is null)
        {
            return DocumentError(Error(403, "招生学校账号未绑定有效学校"));
        }

        var cleanExamId = Clean(examId, 64);
        var exam = data.Operational.Exams.FirstOrDefault(item => item.Id == cleanExamId);
        // Only the first setting record for the exam is checked for completed status.
        var setting = Records(data, "setting", cleanExamId).FirstOrDefault();
        if (exam is null || setting?.Status != "completed")
        {
            return DocumentError(Error(409, "录取工作结束后才能下载正式录取名单"));
        }

        var rows = Records(data, "placement", cleanExamId)
            .Where(item => item.SchoolId == school.Id && item.Status == "final")
            .Select(item => AdmittedCandidateRow(data, exam, school, item))
            .ToArray();
        var examName = Text(exam.Data["name"]);
        return new AdminDocumentResult(
            StatusCode: 200,
            Content: SystemWorkbook.Build("admitted_candidates", rows, subtitle: $"{examName}｜{school.Name}"),
            ContentType: WorkbookContentType,
            FileName: $"{examName}-{school.Name}-录取考生信息.xlsx");
    }

    /// <summary>
    /// Restricted by ResolveAsync to the role named in its message. kind selects the preference
    /// ledger or the placement ledger, and any other kind returns 404.
    /// </summary>
    public async Task<AdminDocumentResult> ExportAdminLedgerAsync(
        string sessionToken,
        string kind,
        IReadOnlyDictionary<string, string> filters,
        CancellationToken cancellationToken)
    {
        var resolved = await ResolveAsync(sessionToken, "只有超级管理员可以导出志愿与录取台账", cancellationToken);
        if (resolved.Error is not null)
        {
            return DocumentError(resolved.Error);
        }

        if (kind is not ("preferences" or "placements"))
        {
            return DocumentError(Error(404, "招生台账类型不存在"));
        }

        var data = await LoadAsync(cancellationToken);
        var exam = data.Operational.Exams.FirstOrDefault(item =>
            item.Id == filters.GetValueOrDefault("examId"));
        // The subtitle names the filtered exam, or a generic label when no exam matches the examId
        // filter, and uses local time. The file names below use the UTC date.
        var title = $"{(exam is null ? "全部考试" : Text(exam.Data["name"]))}｜按当前筛选条件导出｜生成时间 {DateTime.Now:yyyy/M/d HH:mm:ss}";
        if (kind == "preferences")
        {
            // Each filtered candidate snapshot expands into one row per choice. A snapshot with
            // three choices gives three rows, and one with no choices still gives a single row
            // with empty choice columns. A missing order falls back to the 1-based position in the
            // choice list.
            var rows = FilterLedgerRows(PreferenceSnapshotRows(data), filters)
                .SelectMany(item =>
                {
                    var choices = item["choices"] as JsonArray ?? [];
                    var choiceRows = choices.OfType<JsonObject>().ToArray();
                    if (choiceRows.Length == 0)
                    {
                        choiceRows = [new JsonObject()];
                    }

                    return choiceRows.Select((choice, index) => new JsonObject
                    {
                        ["examCode"] = item["examCode"]?.DeepClone(),
                        ["examName"] = item["examName"]?.DeepClone(),
                        ["round"] = item["round"]?.DeepClone(),
                        ["fillStatus"] = item["fillStatus"]?.DeepClone(),
                        ["lockStatus"] = item["lockStatus"]?.DeepClone(),
                        ["submissionCount"] = item["submissionCount"]?.DeepClone(),
                        ["maxSubmissions"] = item["maxSubmissions"]?.DeepClone(),
                        ["candidateNumber"] = item["candidate"]?["registrationNumber"]?.DeepClone(),
                        ["candidateName"] = item["candidate"]?["name"]?.DeepClone(),
                        ["sourceSchoolCode"] = item["sourceSchoolCode"]?.DeepClone(),
                        ["sourceSchoolName"] = item["sourceSchoolName"]?.DeepClone(),
                        ["className"] = item["className"]?.DeepClone(),
                        ["specialty"] = item["specialty"]?.DeepClone(),
                        ["indicatorStatus"] = item["indicatorStatus"]?.DeepClone(),
                        ["preferenceOrder"] = choice.Count == 0 ? (JsonNode)"" : (JsonNode)Integer(choice["order"], index + 1),
                        ["preferenceType"] = choice.Count == 0 ? "" : Text(choice["preferenceType"]) == "indicator" ? "指标志愿" : "普通志愿",
                        ["targetSchoolCode"] = Text(choice["schoolCode"]),
                        ["targetSchoolName"] = Text(choice["schoolName"]),
                        ["categoryName"] = Text(choice["categoryName"]) is { Length: > 0 } categoryName
                            ? categoryName
                            : Text(choice["categoryCode"]),
                        ["submittedAt"] = item["submittedAt"]?.DeepClone(),
                    });
                })
                .ToArray();
            var fileName = $"志愿填报实时台账-{DateTime.UtcNow:yyyy-MM-dd}.xlsx";
            return new AdminDocumentResult(
                200,
                SystemWorkbook.Build("admission_preferences", rows, subtitle: title),
                WorkbookContentType,
                fileName);
        }

        var placementRows = FilterLedgerRows(
            Records(data, "placement").Select(item => PlacementJson(data, item)),
            filters)
            .Select(item =>
            {
                // One row per filtered placement. The cultural score falls back to the total score
                // when it is zero. The quota bucket reads as indicator allocation when the stored
                // bucket starts with indicator. The withdrawal reason falls back to the reporting
                // note, and updatedAt falls back to finalizedAt.
                var payload = item["payload"] as JsonObject ?? new JsonObject();
                return new JsonObject
                {
                    ["examCode"] = item["examCode"]?.DeepClone(),
                    ["examName"] = item["examName"]?.DeepClone(),
                    ["round"] = Integer(payload["round"], 1),
                    ["candidateNumber"] = item["candidate"]?["registrationNumber"]?.DeepClone(),
                    ["candidateName"] = item["candidate"]?["name"]?.DeepClone(),
                    ["sourceSchoolCode"] = item["sourceSchoolCode"]?.DeepClone(),
                    ["sourceSchoolName"] = item["sourceSchoolName"]?.DeepClone(),
                    ["className"] = item["className"]?.DeepClone(),
                    ["specialty"] = item["candidate"]?["specialtyLabel"]?.DeepClone(),
                    ["culturalScore"] = Number(payload["culturalScore"]) != 0
                        ? Number(payload["culturalScore"])
                        : Number(payload["totalScore"]),
                    ["featureScore"] = Number(payload["featureScore"]),
                    ["totalScore"] = Number(payload["totalScore"]),
                    ["preferenceOrder"] = Integer(payload["preferenceOrder"], 0),
                    ["admissionSchoolCode"] = item["schoolCode"]?.DeepClone(),
                    ["admissionSchoolName"] = item["schoolName"]?.DeepClone(),
                    ["categoryName"] = payload["categoryName"]?.DeepClone(),
                    ["quotaBucket"] = Text(payload["quotaBucket"]).StartsWith("indicator", StringComparison.Ordinal)
                        ? "指标分配"
                        : "普通计划",
                    ["admissionStatus"] = item["admissionStatusLabel"]?.DeepClone(),
                    ["reportingStatus"] = item["reportingStatusLabel"]?.DeepClone(),
                    ["noticeNumber"] = payload["noticeNumber"]?.DeepClone(),
                    ["withdrawalReason"] = Text(payload["withdrawalReason"]) is { Length: > 0 } reason
                        ? reason
                        : Text(payload["reportingNote"]),
                    ["updatedAt"] = Text(item["updatedAt"]) is { Length: > 0 } updatedAt
                        ? updatedAt
                        : Text(payload["finalizedAt"]),
                };
            })
            .ToArray();
        var placementFileName = $"招生录取情况台账-{DateTime.UtcNow:yyyy-MM-dd}.xlsx";
        return new AdminDocumentResult(
            200,
            SystemWorkbook.Build("admission_placements", placementRows, subtitle: title),
            WorkbookContentType,
            placementFileName);
    }

    /// <summary>
    /// An empty token, an unknown session, and a missing, inactive or archived user all return the
    /// same 401. Only an otherwise valid user with the wrong role gets 403.
    /// </summary>
    private async Task<ResolvedAdmin> ResolveAdmissionSchoolAsync(string token, CancellationToken cancellationToken)
    {
        if (token.Length == 0)
        {
            return ResolvedAdmin.Failed(Error(401, "请先登录"));
        }

        var userId = await authenticationState.GetSessionUserIdAsync(token);
        if (userId is null)
        {
            return ResolvedAdmin.Failed(Error(401, "请先登录"));
        }

        var user = await authenticationRepository.FindUserByIdAsync(userId, cancellationToken);
        if (user is null || user.Active == false || user.ArchivedAt is not null)
        {
            return ResolvedAdmin.Failed(Error(401, "请先登录"));
        }

        return user.Role == "admission_school"
            ? new ResolvedAdmin(user, null)
            : ResolvedAdmin.Failed(Error(403, "当前账号不是招生学校账号"));
    }

    /// <summary>
    /// Adapts the endpoint resolution to document endpoints by wrapping any error with
    /// DocumentError.
    /// </summary>
    private async Task<(AuthenticationUser? User, AdminDocumentResult? Error)> ResolveAdmissionSchoolDocumentAsync(
        string token,
        CancellationToken cancellationToken)
    {
        var resolved = await ResolveAdmissionSchoolAsync(token, cancellationToken);
        return (resolved.User, resolved.Error is null ? null : DocumentError(resolved.Error));
    }

    /// <summary>
    /// Returns null unless the user's SchoolId matches a school that is both active and flagged as
    /// an admission school.
    /// </summary>
    private static AdminSchool? AdmissionSchool(
        AdmissionData data,
        AuthenticationUser user)
    {
        return data.Directory.Schools.FirstOrDefault(item =>
            item.Id == user.SchoolId && item.Active && item.IsAdmissionSchool);
    }

    /// <summary>
    /// Picks the school-wide admission_reporting notification, one with no UserId, with the highest
    /// round, then the latest UpdatedAt compared as ordinal strings. For example, with round 1 and
    /// round 2 records, the round 2 record wins.
    /// </summary>
    private static CandidateAdmissionRecord? LatestReportingRecord(AdmissionData data, string examId, string schoolId)
    {
        return Records(data, "notification", examId)
            .Where(item => item.SchoolId == schoolId &&
                           item.UserId is null &&
                           Text(item.Payload["type"]) == "admission_reporting")
            .OrderByDescending(item => Integer(item.Payload["round"], 1))
            .ThenByDescending(item => item.UpdatedAt, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    /// <summary>
    /// Uses the round from the exam's first setting record, defaulting to 1, and falls back to the
    /// latest reporting record when that round has none.
    /// </summary>
    private static CandidateAdmissionRecord? EditableReportingRecord(AdmissionData data, string examId, string schoolId)
    {
        var setting = Records(data, "setting", examId).FirstOrDefault();
        var round = Integer(setting?.Payload["round"], 1);
        return ReportingRecord(data, examId, schoolId, round) ?? LatestReportingRecord(data, examId, schoolId);
    }
}
