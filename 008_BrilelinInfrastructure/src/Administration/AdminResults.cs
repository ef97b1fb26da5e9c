/*
 * Builds an Excel workbook in memory from result export rows and returns its bytes. Build writes a
 * merged title row, a styled header row, then one row per record. It then freezes the top two
 * rows, adds an autofilter, and sets column widths and a two-decimal number format. The headers,
 * the per-row value array and the width list line up by position. Two small records at the end
 * pair a write outcome with its audit entry.
 */
using ClosedXML.Excel;

namespace Brilelin.Infrastructure.Administration;

sealed record AdminResultExportRow(
    string CandidateNumber,
    string CardNumber,
    string CandidateName,
    string SchoolName,
    string ClassName,
    string ExamCode,
    string ExamName,
    string SubjectName,
    object FullScore,
    string PassRule,
    object PassScore,
    object Score,
    object Rank,
    object RankPercent,
    string Qualified,
    string Grade,
    string Published,
    string UpdatedAt);

static class AdminResultExporter
{
    /// <summary>
    /// Eighteen headers, matching the eighteen record fields and eighteen widths; reordering one
    /// list without the others misaligns columns.
    /// </summary>
    static readonly string[] Headers =
    [
        "报名号*", "准考证号（只读参考）", "姓名（只读参考）", "学校（只读参考）", "班级（只读参考）", "考试代码*", "考试名称（只读参考）", "科目*",
        "科目满分（只读参考）", "单科及格规则（只读参考）", "实际及格分（只读参考）", "成绩*", "本科排名（导出计算）", "排名百分位（导出计算）",
        "单科达线（导出计算）", "排名等级（自动计算）", "发布状态*", "更新时间（只读参考）"
    ];

    public static byte[] Build(IReadOnlyList<AdminResultExportRow> rows)
    {
        using XLWorkbook workbook = new();
        IXLWorksheet sheet = workbook.Worksheets.Add("成绩");
        sheet.Cell(1, 1).Value = "考试成绩台账";
        sheet.Range(1, 1, 1, Headers.Length).Merge();
        sheet.Range(1, 1, 1, Headers.Length).Style.Font.SetBold().Font.SetFontSize(16).Font.SetFontColor(XLColor.White).Fill.SetBackgroundColor(XLColor.FromHtml("#182552"));
        for (int i = 0; i < Headers.Length; i++) sheet.Cell(2, i + 1).Value = Headers[i];
        sheet.Range(2, 1, 2, Headers.Length).Style.Font.SetBold().Font.SetFontColor(XLColor.White).Fill.SetBackgroundColor(XLColor.FromHtml("#245365"));
        for (int r = 0; r < rows.Count; r++)
        {
            AdminResultExportRow row = rows[r];
            // Order must follow Headers, since column c + 1 gets values[c].
            object?[] values = [row.CandidateNumber, row.CardNumber, row.CandidateName, row.SchoolName, row.ClassName, row.ExamCode, row.ExamName, row.SubjectName, row.FullScore, row.PassRule, row.PassScore, row.Score, row.Rank, row.RankPercent, row.Qualified, row.Grade, row.Published, row.UpdatedAt];
            // Data starts at row 3, below the title and header rows.
            for (int c = 0; c < values.Length; c++) sheet.Cell(r + 3, c + 1).Value = XLCellValue.FromObject(values[c]);
        }
        sheet.SheetView.FreezeRows(2);
        // Spans the header through the last data row, e.g. five rows give rows 2 to 7; with no
        // rows it covers only the header.
        sheet.Range(2, 1, rows.Count + 2, Headers.Length).SetAutoFilter();
        double[] widths = [24, 22, 14, 22, 16, 18, 26, 14, 16, 22, 18, 12, 16, 18, 16, 18, 14, 22];
        for (int i = 0; i < widths.Length; i++) sheet.Column(i + 1).Width = widths[i];
        // Columns 9 to 14 are full score through rank percent.
        sheet.Columns(9, 14).Style.NumberFormat.Format = "0.00";
        using MemoryStream stream = new();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }
}

sealed record ResultWrite(AdminWorkflowResult Result, bool IsNew, AdminAuditEntry Audit);
sealed record FeatureScoreWrite(string RegistrationId, double Score, AdminAuditEntry Audit);
