/*
 * Integration checks that drive the administration and candidate services through a shared
 * BackendFixture, filling real spreadsheet templates, saving and importing scores, seating
 * candidates and running admission from matching to notice verification. Each test logs in as the
 * role it needs, calls a service through the fixture, and then asserts on the returned status and
 * body or on rows read back with SQL. The fixture is shared by every test in the class, so a test
 * that changes data either restores it or relies only on counts it creates itself. The spreadsheet
 * helpers download a template, write rows by header name and hand the bytes back to the import.
 */
using System.Text.Json.Nodes;
using Brilelin.Application.Administration;
using Brilelin.Application.Candidate;
using Brilelin.Application.Public;
using ClosedXML.Excel;

namespace Backend.Tests;

using Row = System.Collections.Generic.Dictionary<string, object>;

public class SpreadsheetAndResultTests(BackendFixture backend) : IClassFixture<BackendFixture>
{
    /// <summary>
    /// Short alias so each service call ends in None rather than the full CancellationToken.None.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// Exam id used by most calls below, and also the prefix of subject ids such as Exam +
    /// "_subject_2".
    /// </summary>
    private const string Exam = "exam_demo_2026";

    private Task<AdminEndpointResult> Call<TService>(Func<TService, Task<AdminEndpointResult>> call) where TService : notnull => backend.Call(call);

    /// <summary>
    /// The status is asserted before the content is read, so a failed export stops the test at this
    /// assertion rather than when opening a workbook from error content.
    /// </summary>
    private static XLWorkbook Open(AdminDocumentResult document)
    {
        Assert.Equal(200, document.StatusCode);
        return new XLWorkbook(new MemoryStream(document.Content));
    }

    /// <summary>Fills the downloaded template's rows 3 onward, addressing columns by their header.</summary>
    private static byte[] Fill(AdminDocumentResult template, params Dictionary<string, object>[] rows)
    {
        using var workbook = Open(template);
        var sheet = workbook.Worksheets.First();
        // Column numbers are read from row 2, which is treated as the header row; data is written
        // from row 3.
        var columns = sheet.Row(2).CellsUsed().ToDictionary(cell => cell.GetString().Replace("*", "").Trim(), cell => cell.Address.ColumnNumber);
        var last = sheet.LastRowUsed()!.RowNumber();
        // Any rows the template already holds from row 3 down lose their contents first, so only
        // the rows passed in reach the import. When the last used row is 2 or less there is
        // nothing to clear.
        if (last >= 3) sheet.Rows(3, last).Clear(XLClearOptions.Contents);
        for (var index = 0; index < rows.Length; index++)
            foreach (var (header, value) in rows[index])
                sheet.Cell(index + 3, columns[header]).Value = XLCellValue.FromObject(value);
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Fixed arguments to ExportAsync: true, two empty strings and an empty id set; the result is
    /// then handled as a fillable template.
    /// </summary>
    private Task<AdminDocumentResult> Template(string token, string resource) =>
        backend.Call<IAdminExcelService, AdminDocumentResult>(service => service.ExportAsync(token, resource, true, "", "", new HashSet<string>(), None));

    private Task<AdminEndpointResult> Import(string token, string resource, byte[] content) =>
        Call<IAdminExcelService>(service => service.ImportAsync(token, resource, content, None));

    [Fact]
    public async Task EveryTemplateDownloadsAsAWorkbook()
    {
        var super = await backend.LoginAsync("admin");
        // Each of these six resources must return 200 and have a non-empty first header cell in
        // row 2.
        foreach (var resource in new[] { "classes", "class_admins", "candidates", "payments", "registrations", "centers" })
        {
            using var workbook = Open(await Template(super, resource));
            Assert.NotEmpty(workbook.Worksheets.First().Cell(2, 1).GetString());
        }
        // The quota template is fetched with a school admin account, and Open only asserts that it
        // returns 200.
        using var quotas = Open(await Template(await backend.LoginAsync("hz01admin"), "account_quotas"));
        Assert.Equal(404, (await Template(super, "nonsense")).StatusCode);
    }

    [Fact]
    public async Task ImportsReadTheFilledTemplatesAndReportABadRowByNumber()
    {
        var school = await backend.LoginAsync("hz01admin");
        var classes = await Template(school, "classes");
        // The second row names school code HZ02 while the account is hz01admin, and the whole file
        // is rejected with the row number 4.
        var bad = await Import(school, "classes", Fill(classes,
            new Row { ["学校代码"] = "HZ01", ["年级"] = "九年级", ["班级名称"] = "九年级（7）班", ["状态"] = "启用" },
            new Row { ["学校代码"] = "HZ02", ["年级"] = "九年级", ["班级名称"] = "九年级（8）班", ["状态"] = "启用" }));
        Assert.Equal(400, bad.StatusCode);
        Assert.Contains("第 4 行", BackendFixture.Text(bad.Body["message"]));
        // Re-importing only the first row succeeds, and the count then confirms exactly one class
        // of that name for school_hz1.
        Assert.Equal(200, (await Import(school, "classes", Fill(classes, new Row { ["学校代码"] = "HZ01", ["年级"] = "九年级", ["班级名称"] = "九年级（7）班", ["状态"] = "启用" }))).StatusCode);
        Assert.Equal(1, backend.Scalar("SELECT COUNT(*) FROM school_classes WHERE school_id = 'school_hz1' AND name = '九年级（7）班'"));

        // The imported class admin can then log in with the initial password given in the file,
        // which shows the account was created with it.
        Assert.Equal(200, (await Import(school, "class_admins", Fill(await Template(school, "class_admins"),
            new Row { ["学校代码"] = "HZ01", ["班级名称"] = "九年级（7）班", ["管理员姓名"] = "七班老师", ["登录账号"] = "hz01c7", ["初始密码（新建必填）"] = "Init-pass-7", ["状态"] = "启用" }))).StatusCode);
        await backend.LoginAsync("hz01c7", "Init-pass-7");

        // One quota row for the new class is accepted, so count is 1.
        var quotas = await Import(school, "account_quotas", Fill(await Template(school, "account_quotas"), new Row { ["班级名称"] = "九年级（7）班", ["申领数量"] = 12 }));
        Assert.Equal(1, quotas.Body["count"]!.GetValue<int>());

        var candidate = new Row
        {
            ["报名号"] = "2026-HZ01-M-0020", ["姓名"] = "导入考生", ["性别"] = "男", ["证件号码"] = "330106201101019999", ["手机号"] = "13600000000",
            ["省级代码"] = "330000", ["市级代码"] = "330100", ["区县代码"] = "330106", ["详细住址"] = "导入路 1 号", ["班级"] = "九年级（2）班"
        };
        // The same candidate twice in one file: the second row must not open a second approval flow.
        var candidates = await Import(school, "candidates", Fill(await Template(school, "candidates"), candidate, candidate));
        // The duplicate is reported as row 4, the second data row.
        Assert.Contains("第 4 行", BackendFixture.Text(candidates.Body["message"]));
        // Only one pending profile exists for the imported candidate, so the first row was kept
        // and the duplicate added nothing.
        Assert.Equal(1, backend.Scalar("SELECT COUNT(*) FROM candidate_profiles WHERE user_id = 'usr_bulk_0039' AND name = '导入考生' AND status = 'pending' AND district_name = '西湖区'"));
        Assert.Equal(1, backend.Scalar("SELECT COUNT(*) FROM workflow_instances w JOIN candidate_profiles p ON p.id = w.business_id WHERE p.user_id = 'usr_bulk_0039' AND w.business_type = 'profile_change' AND w.status = 'pending'"));

        var centers = await Import(school, "centers", Fill(await Template(school, "centers"), new Row
        {
            ["学校代码"] = "HZ01", ["考点代码"] = "HZ01-C09", ["考点名称"] = "导入考点", ["省级代码"] = "330000", ["市级代码"] = "330100", ["区县代码"] = "330102",
            ["详细地址"] = "考点路 9 号", ["考点状态"] = "启用", ["考场代码"] = "001", ["考场名称"] = "第 001 考场", ["楼栋"] = "A", ["容量"] = 30
        }));
        // Either 200 or 202 is accepted; the body is printed on failure.
        Assert.True(centers.StatusCode is 200 or 202, centers.Body.ToJsonString());
        // The imported center appears as a pending change request with its code.
        Assert.Equal(1, backend.Scalar("SELECT COUNT(*) FROM center_change_requests WHERE code = 'HZ01-C09' AND status = 'pending'"));

        var super = await backend.LoginAsync("admin");
        // Two result rows for one candidate: the math row scored 110 and the Chinese row scored
        // 500.
        var preview = await Import(super, "results", Fill(await Template(super, "results"),
            new Row { ["报名号"] = "2026-HZ01-M-0001", ["考试代码"] = "ZK2026", ["科目"] = "数学", ["成绩"] = 110, ["发布状态"] = "发布" },
            new Row { ["报名号"] = "2026-HZ01-M-0001", ["考试代码"] = "ZK2026", ["科目"] = "语文", ["成绩"] = 500, ["发布状态"] = "发布" }));
        // One row is valid and the first error points at sheet row 4, the row scored 500.
        Assert.Equal(1, preview.Body["summary"]!["valid"]!.GetValue<int>());
        Assert.Equal(4, preview.Body["errors"]![0]!["row"]!.GetValue<int>());
    }

    [Fact]
    public async Task ResultsAreReadSavedImportedAndExported()
    {
        var super = await backend.LoginAsync("admin");
        var summary = await Call<IAdminResultService>(service => service.GetSummaryAsync(super, Exam, None));
        Assert.Equal(200, summary.StatusCode);
        // Page 1 with size 20 returns a full page of 20 items.
        var list = await Call<IAdminResultService>(service => service.GetAsync(super, Exam, 1, 20, "", "", None));
        Assert.Equal(20, list.Body["items"]!.AsArray().Count);
        var roster = await Call<IAdminResultService>(service => service.GetRosterAsync(super, Exam, Exam + "_subject_2", false, 1, 50, "", "", None));
        Assert.Equal(50, roster.Body["items"]!.AsArray().Count);
        // 1200 scores are recorded for subject 2, while the page holds 50.
        Assert.Equal(1200, roster.Body["counts"]!["recorded"]!.GetValue<int>());
        // An empty subject with the true flag still answers 200.
        Assert.Equal(200, (await Call<IAdminResultService>(service => service.GetRosterAsync(super, Exam, "", true, 1, 50, "", "", None))).StatusCode);

        var one = new JsonObject { ["registrationId"] = "registration_0100", ["subjectId"] = Exam + "_subject_2", ["score"] = 120.5, ["published"] = true };
        // A score of 120.5 is rejected and 119.5 is accepted below, so the allowed limit for this
        // subject lies between them.
        Assert.Equal(400, (await Call<IAdminResultService>(service => service.SaveAsync(super, one, None))).StatusCode);
        one["score"] = 119.5;
        Assert.Equal(200, (await Call<IAdminResultService>(service => service.SaveAsync(super, one, None))).StatusCode);
        // The saved score lands on the existing result id, so no second result row is made.
        Assert.Equal(1, backend.Scalar("SELECT COUNT(*) FROM results WHERE id = 'result_0100_2' AND score = 119.5"));

        // Unpublished bulk save of two rows for subject 3 through SaveBulkAsync.
        var bulk = new JsonObject { ["id"] = Exam, ["subject"] = Exam + "_subject_3", ["published"] = false,
            ["rows"] = new JsonArray(new JsonObject { ["registrationId"] = "registration_0101", ["score"] = 90 }, new JsonObject { ["registrationId"] = "registration_0102", ["score"] = 91 }) };
        Assert.Equal(2, (await Call<IAdminResultService>(service => service.SaveBulkAsync(super, bulk, None))).Body["count"]!.GetValue<int>());
        // Both results keep their stored ids and stay unpublished, because SaveBulkAsync reuses
        // the id of a result that already has that registration and subject.
        Assert.Equal(2, backend.Scalar("SELECT COUNT(*) FROM results WHERE id IN ('result_0101_3', 'result_0102_3') AND published = 0"));
        // A statistics row exists for each saved result, written together with the results by the
        // same save.
        Assert.Equal(2, backend.Scalar("SELECT COUNT(*) FROM result_statistics WHERE result_id IN ('result_0101_3', 'result_0102_3')"));
        // The registration is made pending so the bulk save rejects it, since only approved
        // registrations are accepted; the status is restored afterwards because the fixture is
        // shared with the other tests.
        backend.Scalar("UPDATE registrations SET status = 'pending' WHERE id = 'registration_0105'; SELECT 1");
        bulk["rows"] = new JsonArray(new JsonObject { ["registrationId"] = "registration_0105", ["score"] = 92 });
        Assert.Equal(400, (await Call<IAdminResultService>(service => service.SaveBulkAsync(super, bulk, None))).StatusCode);
        backend.Scalar("UPDATE registrations SET status = 'approved' WHERE id = 'registration_0105'; SELECT 1");

        var row = new JsonObject { ["candidateNumber"] = "2026-HZ01-M-0005", ["examCode"] = "ZK2026", ["subjectName"] = "英语", ["score"] = 101, ["published"] = "发布" };
        // The same row twice in one import is rejected with 400, while the single row is accepted
        // and stored on result_0009_3.
        Assert.Equal(400, (await Call<IAdminResultService>(service => service.ImportAsync(super, new JsonObject { ["rows"] = new JsonArray(row.DeepClone(), row.DeepClone()) }, None))).StatusCode);
        Assert.Equal(1, (await Call<IAdminResultService>(service => service.ImportAsync(super, new JsonObject { ["rows"] = new JsonArray(row.DeepClone()) }, None))).Body["count"]!.GetValue<int>());
        Assert.Equal(1, backend.Scalar("SELECT COUNT(*) FROM results WHERE id = 'result_0009_3' AND score = 101"));

        // A feature score of 1001 is rejected and 45.5 accepted; the bulk feature save then stores
        // 30 on another registration.
        Assert.Equal(400, (await Call<IAdminResultService>(service => service.SaveFeatureAsync(super, "registration_0103", new JsonObject { ["featureScore"] = 1001 }, None))).StatusCode);
        Assert.Equal(200, (await Call<IAdminResultService>(service => service.SaveFeatureAsync(super, "registration_0103", new JsonObject { ["featureScore"] = 45.5 }, None))).StatusCode);
        Assert.Equal(1, (await Call<IAdminResultService>(service => service.SaveFeatureBulkAsync(super, new JsonObject { ["examId"] = Exam,
            ["rows"] = new JsonArray(new JsonObject { ["registrationId"] = "registration_0104", ["featureScore"] = 30 }) }, None))).Body["count"]!.GetValue<int>());
        Assert.Equal(2, backend.Scalar("SELECT COUNT(*) FROM registrations WHERE (id = 'registration_0103' AND feature_score = 45.5) OR (id = 'registration_0104' AND feature_score = 30)"));
        Assert.Equal(200, (await Call<IAdminResultService>(service => service.RefreshCacheAsync(super, None))).StatusCode);

        using var workbook = Open(await backend.Call<IAdminResultService, AdminDocumentResult>(service => service.ExportAsync(super, Exam, new HashSet<string>(), None)));
        // The export for Exam uses 10802 rows, while an exam with no results below uses only 2, so
        // 10800 rows hold results.
        Assert.Equal(10802, workbook.Worksheets.First().LastRowUsed()!.RowNumber());
        using var otherExam = Open(await backend.Call<IAdminResultService, AdminDocumentResult>(service => service.ExportAsync(super, "exam_demo_2027", new HashSet<string>(), None)));
        Assert.Equal(2, otherExam.Worksheets.First().LastRowUsed()!.RowNumber());
    }

    [Fact]
    public async Task AnAppealIsReviewedStepByStepAndRescoresOnTheFinalStep()
    {
        var candidate = await backend.LoginAsync("2026-HZ01-M-0003");
        await backend.Call<ICandidateService, CandidateEndpointResult>(service => service.CreateScoreAppealAsync(candidate, "result_0005_3", new JsonObject { ["reason"] = "复核" }, None));
        var classAdmin = await backend.LoginAsync("hz01c1");
        var school = await backend.LoginAsync("hz01admin");
        var super = await backend.LoginAsync("admin");
        var approve = new JsonObject { ["status"] = "approved" };
        // The school admin gets 403 while the class admin step is still open.
        Assert.Equal(403, (await Call<IAdminResultService>(service => service.ReviewAppealAsync(school, "result_0005_3", approve, None))).StatusCode);
        Assert.Equal(200, (await Call<IAdminResultService>(service => service.ReviewAppealAsync(classAdmin, "result_0005_3", approve, None))).StatusCode);
        Assert.Equal(200, (await Call<IAdminResultService>(service => service.ReviewAppealAsync(school, "result_0005_3", approve, None))).StatusCode);
        // The final step without reviewedScore is rejected; with reviewedScore 118 it succeeds and
        // rewrites the score.
        Assert.Equal(400, (await Call<IAdminResultService>(service => service.ReviewAppealAsync(super, "result_0005_3", approve, None))).StatusCode);
        Assert.Equal(200, (await Call<IAdminResultService>(service => service.ReviewAppealAsync(super, "result_0005_3", new JsonObject { ["status"] = "approved", ["reviewedScore"] = 118 }, None))).StatusCode);
        Assert.Equal(1, backend.Scalar("SELECT COUNT(*) FROM results WHERE id = 'result_0005_3' AND score = 118"));
        var summary = await Call<IAdminResultService>(service => service.GetSummaryAsync(super, Exam, None));
        Assert.Contains(summary.Body["appeals"]!.AsArray(), item => BackendFixture.Text(item!["reason"]) == "复核");
    }

    [Fact]
    public async Task ArrangementPlansSeatsAndExportsAdmitCards()
    {
        var super = await backend.LoginAsync("admin");
        // Preview answers 409 while no test centers exist.
        Assert.Equal(409, (await Call<IAdminArrangementService>(service => service.PreviewAsync(super, Exam, new JsonObject(), None))).StatusCode);
        backend.Scalar("""
            INSERT INTO test_centers (id, school_id, code, name, province_code, province_name, city_code, city_name, district_code, district_name, address, status, updated_at)
            VALUES ('center_a', 'school_hz1', 'C-A', '甲考点', '330000', '浙江省', '330100', '杭州市', '330102', '上城区', '甲路 1 号', 'active', 'x'),
                   ('center_b', 'school_hz2', 'C-B', '乙考点', '330000', '浙江省', '330100', '杭州市', '330105', '拱墅区', '乙路 1 号', 'active', 'x');
            SELECT 1
            """);
        // 40 rooms of 30 seats each, the first 20 in center_a and the rest in center_b, give 1200
        // seats, exactly the 1200 candidates counted by the preview.
        for (var index = 1; index <= 40; index++)
            backend.Scalar($"INSERT INTO test_rooms (id, center_id, code, name, building, capacity, seat_start, seat_end, room_type, status) VALUES ('room_{index}', '{(index <= 20 ? "center_a" : "center_b")}', 'R{index:000}', '{index}', 'A', 30, 1, 30, 'standard', 'active'); SELECT 1");
        // An unknown mixingScope value is rejected with 400.
        Assert.Equal(400, (await Call<IAdminArrangementService>(service => service.PreviewAsync(super, Exam, new JsonObject { ["mixingScope"] = "galaxy" }, None))).StatusCode);
        var body = new JsonObject { ["mixingScope"] = "school", ["numberRuleId"] = "admit_rule_district_room_seat", ["seed"] = "demo" };
        var preview = await Call<IAdminArrangementService>(service => service.PreviewAsync(super, Exam, body, None));
        Assert.Equal(1200, preview.Body["summary"]!["candidateCount"]!.GetValue<int>());
        Assert.Equal(10800, preview.Body["summary"]!["subjectAssignmentCount"]!.GetValue<int>());
        var applied = await Call<IAdminArrangementService>(service => service.ApplyAsync(super, Exam, body, None));
        Assert.Equal(200, applied.StatusCode);
        // With the same body and seed, the first card number applied matches the first preview
        // sample.
        Assert.Equal(BackendFixture.Text(preview.Body["samples"]![0]!["number"]), BackendFixture.Text(applied.Body["cards"]![0]!["number"]));
        Assert.Equal(1200, backend.Scalar("SELECT COUNT(DISTINCT card_number) FROM admit_cards"));
        // No room and seat pair is used twice for subject 1.
        Assert.Equal(0, backend.Scalar("SELECT COUNT(*) FROM (SELECT room_id, seat FROM admit_card_subjects WHERE subject_id = 'exam_demo_2026_subject_1' GROUP BY room_id, seat HAVING COUNT(*) > 1)"));
        // Applying again still leaves 1200 cards, so a second apply replaces the cards rather than
        // adding more.
        Assert.Equal(200, (await Call<IAdminArrangementService>(service => service.ApplyAsync(super, Exam, body, None))).StatusCode);
        Assert.Equal(1200, backend.Scalar("SELECT COUNT(*) FROM admit_cards"));
        using var workbook = Open(await backend.Call<IAdminArrangementService, AdminDocumentResult>(service => service.ExportAsync(super, "info", Exam, new HashSet<string>(), None)));
        Assert.True(workbook.Worksheets.First().LastRowUsed()!.RowNumber() > 1200);
    }

    [Fact]
    public async Task AdmissionRunsFromMatchingToVerifiableNotices()
    {
        var super = await backend.LoginAsync("admin");
        var admissionSchool = await backend.LoginAsync("zshz01");
        // Matching answers 409 until the admission setting is saved as closed and enabled.
        Assert.Equal(409, (await Call<IAdminAdmissionService>(service => service.RunActionAsync(super, Exam, "match", new JsonObject(), None))).StatusCode);
        Assert.Equal(200, (await Call<IAdminAdmissionService>(service => service.SaveSettingAsync(super, Exam, new JsonObject { ["status"] = "closed", ["enabled"] = true }, None))).StatusCode);
        var matched = await Call<IAdminAdmissionService>(service => service.RunActionAsync(super, Exam, "match", new JsonObject(), None));
        Assert.Equal(20, matched.Body["placementCount"]!.GetValue<int>());
        var placements = (await Call<IAdminAdmissionService>(service => service.GetAdmissionSchoolPlacementsAsync(admissionSchool, None))).Body["placements"]!.AsArray();
        Assert.Equal(20, placements.Count);
        // Finalizing answers 409 while the 20 placements are still unreviewed.
        Assert.Equal(409, (await Call<IAdminAdmissionService>(service => service.RunActionAsync(super, Exam, "finalize", new JsonObject(), None))).StatusCode);
        var ids = new JsonArray([.. placements.Select(item => (JsonNode)BackendFixture.Text(item!["id"]))]);
        // A withdraw decision with the one-character note "短" is rejected with 400; accepting all
        // 20 ids needs no note.
        Assert.Equal(400, (await Call<IAdminAdmissionService>(service => service.ReviewAdmissionSchoolPlacementsAsync(admissionSchool, new JsonObject { ["ids"] = ids.DeepClone(), ["decision"] = "withdraw", ["note"] = "短" }, None))).StatusCode);
        Assert.Equal(20, (await Call<IAdminAdmissionService>(service => service.ReviewAdmissionSchoolPlacementsAsync(admissionSchool, new JsonObject { ["ids"] = ids, ["decision"] = "accept" }, None))).Body["count"]!.GetValue<int>());
        Assert.Equal(20, (await Call<IAdminAdmissionService>(service => service.RunActionAsync(super, Exam, "finalize", new JsonObject(), None))).Body["admittedCount"]!.GetValue<int>());

        var candidate = await backend.LoginAsync("2026-HZ01-M-0001");
        var admissions = await backend.Call<ICandidateService, CandidateEndpointResult>(service => service.GetAdmissionsAsync(candidate, "", None));
        // The candidate's first placement carries a verification code that the public verify call
        // resolves as an admission notice.
        var code = BackendFixture.Text(admissions.Body["admissions"]![0]!["placements"]![0]!["verificationCode"]);
        var verified = await backend.Call<IPublicQueryService, JsonObject?>(service => service.VerifyDocumentAsync(code, None));
        Assert.Equal("admission_notice", BackendFixture.Text(verified!["type"]));
        var scan = await Call<IAdminAdmissionService>(service => service.SaveAdmissionSchoolReportingScanAsync(admissionSchool, new JsonObject { ["code"] = code, ["examId"] = Exam, ["status"] = "reported" }, None));
        Assert.Equal(200, scan.StatusCode);
        // A code that resolves to no notice makes the scan preview return 400.
        Assert.Equal(400, (await Call<IAdminAdmissionService>(service => service.PreviewAdmissionSchoolReportingScanAsync(admissionSchool, new JsonObject { ["code"] = "AN-0000", ["examId"] = Exam }, None))).StatusCode);

        using var ledger = Open(await backend.Call<IAdminAdmissionService, AdminDocumentResult>(service => service.ExportAdminLedgerAsync(super, "placements", new Dictionary<string, string> { ["examId"] = Exam }, None)));
        // The ledger for Exam uses 22 rows for the 20 placements, and the search below leaves 3.
        Assert.Equal(22, ledger.Worksheets.First().LastRowUsed()!.RowNumber());
        // FilterLedgerRows splits q into words and keeps a row only if every word occurs in its
        // lowercased JSON, so one candidate number leaves a single placement row.
        using var searched = Open(await backend.Call<IAdminAdmissionService, AdminDocumentResult>(service => service.ExportAdminLedgerAsync(super, "placements", new Dictionary<string, string> { ["examId"] = Exam, ["q"] = "2026-HZ01-M-0001" }, None)));
        Assert.Equal(3, searched.Worksheets.First().LastRowUsed()!.RowNumber());
        // Open asserts only that the school's reporting export returns 200 and can be read as a
        // workbook.
        using var reporting = Open(await backend.Call<IAdminAdmissionService, AdminDocumentResult>(service => service.ExportAdmissionSchoolReportingAsync(admissionSchool, Exam, None)));
    }
}
