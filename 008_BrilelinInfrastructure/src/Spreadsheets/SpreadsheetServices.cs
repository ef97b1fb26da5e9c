/*
 * Turns lists of JSON rows into styled .xlsx workbooks and reads uploaded workbooks back into JSON
 * rows, using a fixed table of column specs chosen by resource name. Build writes a merged title
 * banner in row 1, headers in row 2 and data from row 3, then adds dropdown validations and an
 * autofilter. Parse expects that same layout. It matches row 2 headers by text with asterisks
 * stripped and reads data from row 3. Both methods resolve the spec through Get. Each column's Key
 * is the JSON property name that links a sheet column to a row value in both directions.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using ClosedXML.Excel;
namespace Brilelin.Infrastructure.Spreadsheets;
/// <summary>
/// Carries a numeric status beside the message; this file raises 404 for an unknown resource name
/// and 400 for every problem with an uploaded file.
/// </summary>
internal sealed class WorkbookException(int statusCode, string message) : Exception(message) { public int StatusCode { get; } = statusCode; }
internal static class SystemWorkbook
{
    /// <summary>
    /// Keyed by resource name with ordinal comparison; each spec holds a title, a sheet name and
    /// its columns in sheet order. A header containing an asterisk gets a different font colour in
    /// Build and matches the same header without it in Parse.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, WorkbookSpec> Specs = new Dictionary<string, WorkbookSpec>(StringComparer.Ordinal)
    {
        ["classes"] = new("班级台账", "班级", C("schoolCode", "学校代码*", 16, "HZ01"), C("grade", "年级*", 14, "九年级"), C("name", "班级名称*", 22, "九年级（3）班"), C("status", "状态*", 12, "启用", values: ["启用", "停用"])),
        ["class_admins"] = new("班级管理员台账", "班级管理员", C("schoolCode", "学校代码*", 16, "HZ01"), C("className", "班级名称*", 22, "九年级（1）班"), C("displayName", "管理员姓名*", 18, "张老师"), C("username", "登录账号*", 20, "hz01_g901"), C("initialPassword", "初始密码（新建必填）", 24, "ChangeMe123!"), C("status", "状态*", 12, "启用", values: ["启用", "停用"])),
        ["account_quotas"] = new("批量报名号申领配额", "班级配额", C("className", "班级名称*", 24, "九年级（1）班"), C("count", "申领数量*", 16, 30, "0")),
        ["account_results"] = new("报名号下发清单", "账号结果", C("batchId", "批次编号", 30, ""), C("className", "班级", 22, ""), C("candidateNumber", "固定报名号", 26, ""), C("initialPassword", "初始密码", 22, "")),
        ["candidates"] = new("考生资料台账", "考生资料", C("candidateNumber", "报名号*", 26, "2026-HZ01-X-0001"), C("name", "姓名*", 16, "李明"), C("gender", "性别*", 10, "男", values: ["男", "女"]), C("idNumber", "证件号码*", 24, "320101201101011234"), C("phone", "手机号*", 18, "13800138000"), C("email", "邮箱", 24, "student@example.com"), C("nativePlace", "籍贯", 18, "江苏海州"), C("provinceCode", "省级代码*", 14, "320000"), C("provinceName", "省份", 18, "江苏省"), C("cityCode", "市级代码*", 14, "320700"), C("cityName", "城市", 18, "连云港市"), C("districtCode", "区县代码*", 14, "320706"), C("districtName", "区县", 18, "海州区"), C("address", "详细住址*", 32, "示例路 1 号"), C("className", "班级*", 22, "九年级（1）班"), C("ethnicity", "民族", 12, "汉族"), C("birthDate", "出生日期", 16, "2011-01-01"), C("postalCode", "邮编", 14, "222000"), C("guardianName", "监护人", 16, "李家长"), C("guardianPhone", "监护人电话", 18, "13900139000")),
        ["payments"] = new("考试缴费名单", "缴费名单", C("examCode", "考试代码", 18, ""), C("examName", "考试名称", 28, ""), C("schoolName", "学校", 24, ""), C("className", "班级", 20, ""), C("candidateNumber", "报名号", 26, ""), C("candidateName", "考生姓名", 16, ""), C("subjectNames", "报考科目", 34, ""), C("amountDue", "应缴金额（元）", 18, 0, "0.00"), C("paymentStatus", "缴费状态", 14, ""), C("paidAt", "确认时间", 24, ""), C("paidByName", "确认人", 16, "")),
        ["registrations"] = new("考试报名审核台账", "考试报名", C("candidateNumber", "报名号", 26, ""), C("candidateName", "考生姓名", 16, ""), C("schoolName", "学校", 24, ""), C("className", "班级", 20, ""), C("examCode", "考试代码", 18, ""), C("examName", "考试名称", 28, ""), C("subjectNames", "报考科目", 34, ""), C("registrationStatus", "报名状态", 14, ""), C("paymentStatus", "缴费状态", 14, ""), C("reviewNote", "审核意见", 28, "")),
        ["centers"] = new("考点考场档案", "考点考场", C("schoolCode", "学校代码*", 14, "HZ01"), C("centerCode", "考点代码*", 18, "HZ01-C02"), C("centerName", "考点名称*", 24, "第一中学考点"), C("provinceCode", "省级代码*", 14, "320000"), C("provinceName", "省份", 18, "江苏省"), C("cityCode", "市级代码*", 14, "320700"), C("cityName", "城市", 18, "连云港市"), C("districtCode", "区县代码*", 14, "320706"), C("districtName", "区县", 18, "海州区"), C("address", "详细地址*", 30, "示例路 8 号"), C("managerName", "负责人", 16, "王老师"), C("managerPhone", "负责人手机", 18, "13800138000"), C("contact", "值班电话", 18, "0518-86020000"), C("emergencyPhone", "应急电话", 18, "0518-120"), C("gateOpenTime", "开放时间", 14, "07:00"), C("transport", "交通提示", 30, "东门入场"), C("centerStatus", "考点状态*", 14, "启用", values: ["启用", "停用"]), C("centerNotes", "考点备注", 26, ""), C("roomCode", "考场代码*", 16, "001"), C("roomName", "考场名称*", 22, "第 001 考场"), C("building", "楼栋*", 18, "教学楼 A"), C("floor", "楼层", 12, "1 层"), C("capacity", "容量*", 12, 30, "0"), C("seatPlan", "座位编排说明", 28, "按现场座次表编排"), C("roomType", "考场类型*", 16, "标准考场", values: ["标准考场", "机考考场", "无障碍考场", "备用考场"]), C("roomStatus", "考场状态*", 14, "启用", values: ["启用", "停用"]), C("roomNotes", "考场备注", 26, "")),
        ["results"] = new("考试成绩台账", "成绩", C("candidateNumber", "报名号*", 26, "2026-HZ01-X-0001"), C("cardNumber", "准考证号（只读参考）", 24, ""), C("candidateName", "姓名（只读参考）", 16, ""), C("schoolName", "学校（只读参考）", 24, ""), C("className", "班级（只读参考）", 20, ""), C("examCode", "考试代码*", 20, "EX-2026-AUT"), C("examName", "考试名称（只读参考）", 28, ""), C("subjectName", "科目*", 16, "语文"), C("fullScore", "科目满分（只读参考）", 18, 0, "0.00"), C("passRule", "单科及格规则（只读参考）", 26, ""), C("passScore", "实际及格分（只读参考）", 20, 0, "0.00"), C("score", "成绩*", 12, 120, "0.00"), C("rank", "本科排名（导出计算）", 18, 0, "0"), C("rankPercent", "排名百分位（导出计算）", 20, 0, "0.00"), C("qualified", "单科达线（导出计算）", 16, ""), C("grade", "排名等级（自动计算）", 18, ""), C("published", "发布状态*", 14, "发布", values: ["发布", "不发布"]), C("updatedAt", "更新时间（只读参考）", 24, "")),
        ["admission_reporting"] = new("录取考生报到状态维护表", "考生报到", C("noticeNumber", "录取通知书编号*", 34, "AD01-EX-2026-ZK-000001"), C("candidateNumber", "报名号*", 26, "2026-HZ01-F-0001"), C("name", "姓名（只读）", 14, "张同学"), C("examCode", "考试代码（只读）", 20, "EX-2026-ZK"), C("schoolCode", "招生学校代码（只读）", 18, "AD01"), C("categoryName", "录取类别（只读）", 20, "普通生"), C("reportingStatusCode", "报到状态码*（Y/N/P）", 22, "P", values: ["Y", "N", "P"]), C("reportingNote", "报到备注", 36, "")),
        ["admitted_candidates"] = new("录取考生信息表", "录取考生", C("candidateNumber", "报名号", 26, ""), C("name", "姓名", 14, ""), C("gender", "性别", 10, ""), C("idNumber", "证件号码", 24, ""), C("phone", "手机号", 18, ""), C("email", "邮箱", 24, ""), C("birthDate", "出生日期", 14, ""), C("ethnicity", "民族", 12, ""), C("nativePlace", "籍贯", 18, ""), C("sourceSchoolCode", "生源学校代码", 16, ""), C("sourceSchool", "生源学校", 26, ""), C("className", "班级", 18, ""), C("address", "家庭住址", 36, ""), C("guardianName", "监护人", 14, ""), C("guardianPhone", "监护人电话", 18, ""), C("specialty", "特长生资格", 20, ""), C("specialtyCertificate", "特长证明编号", 20, ""), C("policyEligibility", "政策资格说明", 24, ""), C("featureScore", "特征分", 12, 0, "0.00"), C("subjectScores", "各科成绩", 42, ""), C("totalScore", "考生总成绩", 14, 0, "0.00"), C("admittedSchool", "录取学校", 26, ""), C("categoryName", "录取类别", 20, ""), C("preferenceOrder", "志愿序号", 12, 0, "0")),
        ["admission_preferences"] = new("志愿填报实时台账", "志愿填报", C("examCode", "考试代码", 18, ""), C("examName", "考试名称", 28, ""), C("round", "轮次", 10, 1, "0"), C("fillStatus", "填报状态", 14, ""), C("lockStatus", "锁定状态", 14, ""), C("submissionCount", "已提交次数", 14, 0, "0"), C("maxSubmissions", "最多提交次数", 16, 0, "0"), C("candidateNumber", "报名号", 26, ""), C("candidateName", "考生姓名", 16, ""), C("sourceSchoolCode", "生源学校代码", 16, ""), C("sourceSchoolName", "生源学校", 26, ""), C("className", "班级", 18, ""), C("specialty", "特长生资格", 20, ""), C("indicatorStatus", "指标资格", 14, ""), C("preferenceOrder", "志愿序号", 12, ""), C("preferenceType", "志愿类型", 14, ""), C("targetSchoolCode", "目标学校代码", 18, ""), C("targetSchoolName", "目标学校", 26, ""), C("categoryName", "招生类别", 20, ""), C("submittedAt", "提交时间", 24, "")),
        ["admission_placements"] = new("招生录取情况台账", "招生录取", C("examCode", "考试代码", 18, ""), C("examName", "考试名称", 28, ""), C("round", "轮次", 10, 1, "0"), C("candidateNumber", "报名号", 26, ""), C("candidateName", "考生姓名", 16, ""), C("sourceSchoolCode", "生源学校代码", 16, ""), C("sourceSchoolName", "生源学校", 26, ""), C("className", "班级", 18, ""), C("specialty", "特长生资格", 20, ""), C("culturalScore", "文化成绩", 14, 0, "0.00"), C("featureScore", "特征分", 12, 0, "0.00"), C("totalScore", "投档总分", 14, 0, "0.00"), C("preferenceOrder", "志愿序号", 12, 0, "0"), C("admissionSchoolCode", "招生学校代码", 16, ""), C("admissionSchoolName", "招生学校", 26, ""), C("categoryName", "招生类别", 20, ""), C("quotaBucket", "计划类型", 14, ""), C("admissionStatus", "录取状态", 14, ""), C("reportingStatus", "报到状态", 14, ""), C("noticeNumber", "通知书编号", 34, ""), C("withdrawalReason", "退档或未报到原因", 32, ""), C("updatedAt", "更新时间", 24, ""))
    };

    /// <summary>
    /// Lets callers check a resource name first, since Build and Parse throw a 404
    /// WorkbookException for names not in Specs.
    /// </summary>
    public static bool Supports(string resource) => Specs.ContainsKey(resource);
    /// <summary>
    /// Returns the bytes of a saved .xlsx. When rows is empty and template is true, one example row
    /// built from each column's Example is written instead. A non-empty subtitle is appended to the
    /// banner after a separator.
    /// </summary>
    public static byte[] Build(string resource, IReadOnlyList<JsonObject> rows, bool template = false, string subtitle = "")
    {
        var spec = Get(resource);
        // Disposal happens at method exit, after SaveAs has already written the workbook into the
        // memory stream.
        using var workbook = new XLWorkbook();
        workbook.Properties.Author = "衡准考试信息管理系统";
        var worksheet = workbook.Worksheets.Add(spec.Sheet);
        worksheet.ShowGridLines = false;
        // Freezing two rows keeps both the banner and the header row in view while scrolling
        // through data.
        worksheet.SheetView.FreezeRows(2);
        // The banner spans every spec column of row 1; for account_quotas, with two columns, that
        // is A1:B1.
        var banner = worksheet.Range(1, 1, 1, spec.Columns.Length);
        banner.Merge();
        banner.Value = subtitle.Length > 0 ? spec.Title + "｜" + subtitle : spec.Title;
        banner.Style.Fill.BackgroundColor = XLColor.FromHtml("#173F60");
        banner.Style.Font.FontName = "微软雅黑";
        banner.Style.Font.FontSize = 16;
        banner.Style.Font.Bold = true;
        banner.Style.Font.FontColor = XLColor.White;
        banner.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        worksheet.Row(1).Height = 34;
        for (var index = 0; index < spec.Columns.Length; index++)
        {
            var column = spec.Columns[index];
            var cell = worksheet.Cell(2, index + 1);
            cell.Value = column.Header;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#2C7080");
            cell.Style.Font.FontName = "微软雅黑";
            cell.Style.Font.Bold = true;
            // Headers that contain an asterisk are drawn in a pale yellow font, and all others in
            // white.
            cell.Style.Font.FontColor = column.Header.Contains('*') ? XLColor.FromHtml("#FFE7A3") : XLColor.White;
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            cell.Style.Alignment.WrapText = true;
            worksheet.Column(index + 1).Width = column.Width;
            // The default format "@" is Excel's text format, so values typed into these columns
            // later stay text, such as a room code like 001. Columns given "0" or "0.00" show
            // numbers instead.
            worksheet.Column(index + 1).Style.NumberFormat.Format = column.NumberFormat;
        }
        worksheet.Row(2).Height = 25;
        // Real rows always win over the template flag; with no rows and no template, only the
        // banner and headers are written.
        var materialized = rows.Count > 0
            ? rows
            : template
                ? new[] { new JsonObject(spec.Columns.ToDictionary(item => item.Key, item => ToNode(item.Example), StringComparer.Ordinal)) }
                : [];
        foreach (var rowIndex in Enumerable.Range(0, materialized.Count))
        {
            for (var columnIndex = 0; columnIndex < spec.Columns.Length; columnIndex++)
            {
                // The JsonObject indexer yields null for an absent key, and SetValue then writes
                // an empty string, so rows may omit columns.
                var value = materialized[rowIndex][spec.Columns[columnIndex].Key];
                // Data starts at sheet row 3 because rows 1 and 2 hold the banner and the headers.
                var cell = worksheet.Cell(rowIndex + 3, columnIndex + 1);
                SetValue(cell, value);
                cell.Style.Font.FontName = "微软雅黑";
                cell.Style.Font.FontSize = 10;
                cell.Style.Border.BottomBorder = XLBorderStyleValues.Hair;
                cell.Style.Border.BottomBorderColor = XLColor.FromHtml("#D8E2E7");
                cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            }
            worksheet.Row(rowIndex + 3).Height = 23;
        }
        // Validations and shading reach at least row 202, which is 200 data rows, so a blank
        // template still offers dropdowns. Longer data extends the range to its last row; 500 rows
        // give 502.
        var dataLast = Math.Max(202, materialized.Count + 2);
        for (var index = 0; index < spec.Columns.Length; index++)
        {
            var values = spec.Columns[index].Validation;
            if (values is not null)
                worksheet.Range(3, index + 1, dataLast, index + 1).CreateDataValidation().List("\"" + string.Join(',', values) + "\"", true);
        }
        // This resource has its two editable columns shaded yellow. Its banner text is replaced
        // with editing instructions, which discards any subtitle.
        if (resource is "admission_reporting")
        {
            // FindIndex is zero-based while sheet columns start at 1, hence the +1; both keys
            // exist in this spec, so neither result is 0.
            var statusColumn = Array.FindIndex(spec.Columns, item => item.Key == "reportingStatusCode") + 1;
            var noteColumn = Array.FindIndex(spec.Columns, item => item.Key == "reportingNote") + 1;
            worksheet.Range(3, statusColumn, dataLast, statusColumn).Style.Fill.BackgroundColor = XLColor.FromHtml("#FFF3CD");
            worksheet.Range(3, noteColumn, dataLast, noteColumn).Style.Fill.BackgroundColor = XLColor.FromHtml("#FFF3CD");
            banner.Value = spec.Title + "｜仅修改黄色列；Y=已报到，N=未报到，P=待确认";
        }
        // The filter covers the header row through the last written data row; with no data it
        // covers the header row alone.
        worksheet.Range(2, 1, Math.Max(2, materialized.Count + 2), spec.Columns.Length).SetAutoFilter();
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }
    /// <summary>
    /// Returns one JsonObject per non-blank data row, keyed by column Key, plus "__row" holding
    /// that row's sheet row number. Columns not in the spec are ignored, and column order in the
    /// file does not matter because headers are located by text.
    /// </summary>
    public static IReadOnlyList<JsonObject> Parse(string resource, byte[] content)
    {
        var spec = Get(resource);
        XLWorkbook workbook;
        // Any failure while opening the content becomes a 400 with a message asking for the
        // system's .xlsx template.
        try { workbook = new XLWorkbook(new MemoryStream(content)); }
        catch { throw new WorkbookException(400, "无法读取 Excel 文件，请使用系统下载的 .xlsx 模板"); }
        using (workbook)
        {
            // Prefers the sheet whose name matches the spec and otherwise falls back to the first
            // sheet. A workbook with no sheets ends in a 400.
            var worksheet = workbook.Worksheets.FirstOrDefault(item => item.Name == spec.Sheet) ?? workbook.Worksheets.FirstOrDefault() ?? throw new WorkbookException(400, "Excel 文件中没有可读取的工作表");
            // Maps normalised header text to its column number. Two header cells that normalise to
            // the same text make ToDictionary throw an ArgumentException rather than a
            // WorkbookException.
            var headers = worksheet.Row(2).CellsUsed().ToDictionary(item => NormalizeHeader(item.GetString()), item => item.Address.ColumnNumber, StringComparer.Ordinal);
            // Every spec column must be found in row 2, and the error message lists all the
            // headers that are absent.
            var missing = spec.Columns.Where(item => !headers.ContainsKey(NormalizeHeader(item.Header))).ToArray();
            if (missing.Length > 0) throw new WorkbookException(400, "模板列不完整：缺少 " + string.Join('、', missing.Select(item => item.Header)));
            var result = new List<JsonObject>();
            // Iterates rows 3 through the last used row; a last used row of 10 gives a count of 8,
            // covering rows 3 to 10. When only the header row is used, the count is 0.
            foreach (var rowNumber in Enumerable.Range(3, (worksheet.LastRowUsed()?.RowNumber() ?? 2) - 2))
            {
                // The sheet row number is stored with each row so later messages can point at the
                // exact row in the file.
                var row = new JsonObject { ["__row"] = rowNumber };
                var any = false;
                foreach (var column in spec.Columns)
                {
                    var node = CellValue(worksheet.Cell(rowNumber, headers[NormalizeHeader(column.Header)]));
                    row[column.Key] = node;
                    // CellValue returns an empty string for empty cells. A row is kept only if at
                    // least one spec column yields non-empty text, which skips fully blank rows
                    // between data.
                    if (node is not null && node.ToString().Length > 0) any = true;
                }
                if (any) result.Add(row);
            }
            // A file whose data rows are all blank is rejected with a 400 instead of returning an
            // empty list.
            if (result.Count == 0) throw new WorkbookException(400, "Excel 中没有可导入的数据行");
            return result;
        }
    }
    /// <summary>
    /// A resource name missing from Specs becomes a 404 WorkbookException.
    /// </summary>
    private static WorkbookSpec Get(string resource) => Specs.GetValueOrDefault(resource) ?? throw new WorkbookException(404, "不支持的 Excel 数据类型");
    /// <summary>
    /// The default number format "@" means text. A null values argument means the column gets no
    /// dropdown validation in Build.
    /// </summary>
    private static WorkbookColumn C(string key, string header, double width, object example, string numberFormat = "@", string[]? values = null) => new(key, header, width, example, numberFormat, values);
    /// <summary>
    /// Strips every asterisk and surrounding whitespace, so "班级*" and "班级" compare equal when
    /// headers are matched.
    /// </summary>
    private static string NormalizeHeader(string value) => value.Replace("*", "", StringComparison.Ordinal).Trim();
    /// <summary>
    /// Keeps int, double and bool examples as typed JSON values. Anything else, such as the string
    /// examples, goes through invariant-culture Convert.ToString, with null becoming an empty
    /// string.
    /// </summary>
    private static JsonNode ToNode(object value) => value switch { int number => JsonValue.Create(number), double number => JsonValue.Create(number), bool flag => JsonValue.Create(flag), _ => JsonValue.Create(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "") };
    /// <summary>
    /// Date cells come back as "yyyy-MM-dd" text, which drops any time part. All numbers come back
    /// as doubles, so a quota count of 30 is read as 30.0. Remaining cells use their displayed
    /// text, trimmed.
    /// </summary>
    private static JsonNode CellValue(IXLCell cell)
    {
        if (cell.IsEmpty()) return JsonValue.Create("")!;
        if (cell.DataType == XLDataType.DateTime) return JsonValue.Create(cell.GetDateTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))!;
        if (cell.DataType == XLDataType.Number) return JsonValue.Create(cell.GetDouble())!;
        if (cell.DataType == XLDataType.Boolean) return JsonValue.Create(cell.GetBoolean())!;
        return JsonValue.Create(cell.GetFormattedString().Trim())!;
    }
    /// <summary>
    /// Tries a double first, then int, then bool, so numeric JSON values land in the sheet as
    /// numbers. Everything else, including strings and objects, is written via ToString, and null
    /// is written as an empty string.
    /// </summary>
    private static void SetValue(IXLCell cell, JsonNode? value)
    {
        if (value is JsonValue json)
        {
            if (json.TryGetValue<double>(out var number)) { cell.Value = number; return; }
            if (json.TryGetValue<int>(out var integer)) { cell.Value = integer; return; }
            if (json.TryGetValue<bool>(out var flag)) { cell.Value = flag; return; }
        }
        cell.Value = value?.ToString() ?? "";
    }
}
