/*
 * Builds Excel workbooks in memory with ClosedXML from arrangement export rows and returns each
 * one as a byte array. One path writes a single admit-card information sheet. The other sorts the
 * rows once and uses that same order for three sheets: desk stickers, per-room door stickers and a
 * signature list. The table sheets share ConfigureTable, which puts a merged title on row 1,
 * headers on row 2 and data from row 3. Save serializes the workbook only after every sheet has
 * been added.
 */
using System.Globalization;
using ClosedXML.Excel;

namespace Brilelin.Infrastructure.Administration;

internal static class AdminArrangementExporter
{
    /// <summary>
    /// Values are matched to these headers by position in InformationValues, so both lists must
    /// change together.
    /// </summary>
    private static readonly string[] InformationHeaders = ["考生学校", "班级", "报名号", "姓名", "证件号码", "考试代码", "考试名称", "准考证号", "考点代码", "考点名称", "考点详细地址", "科目", "日期", "时间", "考试考场序号", "考场通用名称", "物理场地代码", "楼栋", "楼层", "座位号"];

    public static byte[] AdmitCardInformation(IReadOnlyList<ArrangementExportRow> rows, string subtitle)
    {
        using var workbook = new XLWorkbook();
        ConfigureTable(workbook.Worksheets.Add("准考证信息"), $"准考证信息台账｜{subtitle}", InformationHeaders, rows.Select(InformationValues).ToArray());
        return Save(workbook);
    }

    public static byte[] CenterMaterials(IReadOnlyList<ArrangementExportRow> rows, string subtitle)
    {
        using var workbook = new XLWorkbook();
        // The comparison is ordinal on strings, so numeric-looking codes sort by character, not by
        // number; for example, seats "2" and "10" come out as "10", "2". Desk stickers, door rows
        // and the signature list all reuse this one order.
        var ordered = rows.OrderBy(item => item.CenterCode, StringComparer.Ordinal).ThenBy(item => item.SubjectDate, StringComparer.Ordinal).ThenBy(item => item.SubjectTime, StringComparer.Ordinal).ThenBy(item => item.ExamRoomCode, StringComparer.Ordinal).ThenBy(item => item.Seat, StringComparer.Ordinal).ToArray();
        AddDeskStickers(workbook.Worksheets.Add("桌贴"), ordered);

        // GroupBy keeps the order in which groups first appear, so door rows follow the sorted
        // order. Fields outside the key, such as date, time and names, come from the first row of
        // each group, and Count is that room's row total.
        var doorRows = ordered.GroupBy(item => new { item.ExamCode, item.SubjectName, item.CenterCode, item.ExamRoomCode, item.RoomCode }).Select(group => (Row: group.First(), Count: group.Count())).ToArray();
        ConfigureTable(workbook.Worksheets.Add("门贴"), $"考场门贴｜{subtitle}", new[] { "考试", "科目", "日期", "时间", "考点", "考试考场序号", "考场通用名称", "场地代码", "楼栋", "楼层", "人数" }, doorRows.Select(item => new object[] { item.Row.ExamName, item.Row.SubjectName, item.Row.SubjectDate, item.Row.SubjectTime, item.Row.CenterName, item.Row.ExamRoomCode, item.Row.RoomName, item.Row.RoomCode, item.Row.Building, item.Row.Floor, item.Count }).ToArray());

        // The trailing empty string fills the last column, which is left blank for a handwritten
        // signature.
        ConfigureTable(workbook.Worksheets.Add("考场签名单"), $"考场考生签名单｜{subtitle}", new[] { "考试", "科目", "日期", "时间", "考试考场序号", "考场通用名称", "楼栋", "楼层", "座位号", "准考证号", "姓名", "考生学校", "班级", "考生签名" }, ordered.Select(item => new object[] { item.ExamName, item.SubjectName, item.SubjectDate, item.SubjectTime, item.ExamRoomCode, item.RoomName, item.Building, item.Floor, item.Seat, item.CardNumber, item.CandidateName, item.SchoolName, item.ClassName, "" }).ToArray());
        return Save(workbook);
    }

    private static void AddDeskStickers(IXLWorksheet sheet, IReadOnlyList<ArrangementExportRow> rows)
    {
        sheet.ShowGridLines = false;
        // There are seven columns: two stickers three columns wide each, separated by the narrow
        // column 4.
        for (var column = 1; column <= 7; column++) sheet.Column(column).Width = column is 4 ? 3 : 14.5;
        for (var index = 0; index < rows.Count; index++)
        {
            // Stickers go two per band of nine rows: eight value rows plus one spacer. With
            // integer division, index 3 gives side 1 and firstRow 3/2*9+1 = 10, so that sticker
            // fills rows 10 to 17 in columns 5 to 7.
            var row = rows[index]; var side = index % 2; var firstRow = index / 2 * 9 + 1; var firstColumn = side is 0 ? 1 : 5;
            var values = new[] { row.ExamName, $"{row.SubjectName}｜{row.SubjectDate} {row.SubjectTime}", "考试考场序号", row.ExamRoomCode, $"座位号  {row.Seat}", $"{row.RoomName}（场地 {row.RoomCode}）｜{row.Building} {row.Floor}", $"{row.CandidateName}｜{row.SchoolName} {row.ClassName}", $"{row.CenterName}｜准考证号 {row.CardNumber}" };
            for (var offset = 0; offset < values.Length; offset++)
            {
                var cell = sheet.Range(firstRow + offset, firstColumn, firstRow + offset, firstColumn + 2);
                cell.Merge(); cell.Value = values[offset]; cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center; cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center; cell.Style.Alignment.WrapText = true; cell.Style.Border.OutsideBorder = XLBorderStyleValues.Medium; cell.Style.Border.InsideBorder = XLBorderStyleValues.Hair; sheet.Row(firstRow + offset).Height = 28;
            }
            // The styling offsets below depend on the order of values: offset 0 is the exam name,
            // 3 is the exam room code and 4 is the seat line.
            var header = sheet.Range(firstRow, firstColumn, firstRow, firstColumn + 2); header.Style.Fill.BackgroundColor = XLColor.FromHtml("#173F60"); header.Style.Font.FontColor = XLColor.White; header.Style.Font.Bold = true;
            var room = sheet.Range(firstRow + 3, firstColumn, firstRow + 3, firstColumn + 2); room.Style.Font.FontSize = 24; room.Style.Font.Bold = true;
            var seat = sheet.Range(firstRow + 4, firstColumn, firstRow + 4, firstColumn + 2); seat.Style.Fill.BackgroundColor = XLColor.FromHtml("#FFF1C7"); seat.Style.Font.FontColor = XLColor.FromHtml("#8A4B08"); seat.Style.Font.FontSize = 18; seat.Style.Font.Bold = true;
        }
        // FitToPages(1, 0) fits the width to one page and lets the height run over as many pages
        // as needed.
        sheet.PageSetup.PageOrientation = XLPageOrientation.Portrait; sheet.PageSetup.FitToPages(1, 0); sheet.PageSetup.Margins.SetLeft(.25); sheet.PageSetup.Margins.SetRight(.25); sheet.PageSetup.Margins.SetTop(.25); sheet.PageSetup.Margins.SetBottom(.25);
    }

    private static void ConfigureTable(IXLWorksheet sheet, string title, IReadOnlyList<string> headers, IReadOnlyList<object[]> rows)
    {
        sheet.ShowGridLines = false;
        var columns = headers.Count;
        var titleRange = sheet.Range(1, 1, 1, columns);
        titleRange.Merge(); titleRange.Value = title; titleRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#173F60"); titleRange.Style.Font.FontColor = XLColor.White; titleRange.Style.Font.FontSize = 16; titleRange.Style.Font.Bold = true; titleRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center; sheet.Row(1).Height = 28;
        for (var column = 0; column < headers.Count; column++)
        {
            var cell = sheet.Cell(2, column + 1); cell.Value = headers[column]; cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#2C7080"); cell.Style.Font.FontColor = XLColor.White; cell.Style.Font.Bold = true; cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center; cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center; cell.Style.Alignment.WrapText = true;
        }
        for (var row = 0; row < rows.Count; row++) for (var column = 0; column < headers.Count; column++)
        {
            // A short row is padded with empty strings up to the header count. Values past the
            // header count are never written.
            var value = column < rows[row].Length ? rows[row][column] : "";
            var cell = sheet.Cell(row + 3, column + 1);
            // Only int and double stay numeric, so the door-sticker head count sorts and sums as a
            // number. Everything else is written as invariant-culture text, and null becomes "".
            if (value is int integer) cell.Value = integer; else if (value is double number) cell.Value = number; else cell.Value = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center; cell.Style.Alignment.WrapText = true; cell.Style.Border.BottomBorder = XLBorderStyleValues.Hair; cell.Style.Border.BottomBorderColor = XLColor.FromHtml("#D8E2E7");
        }
        sheet.SheetView.FreezeRows(2);
        // The filter spans the header row through the last data row and is added only when there
        // is data.
        if (rows.Count > 0) sheet.Range(2, 1, rows.Count + 2, columns).SetAutoFilter();
        // Column widths are fitted to content but kept between 8 and 40.
        sheet.Columns().AdjustToContents(8, 40);
        // Rows 1 and 2 (the title and headers) repeat on every printed page.
        sheet.PageSetup.PageOrientation = XLPageOrientation.Landscape; sheet.PageSetup.FitToPages(1, 0); sheet.PageSetup.SetRowsToRepeatAtTop(1, 2);
    }

    private static object[] InformationValues(ArrangementExportRow item) =>
        new object[] { item.SchoolName, item.ClassName, item.CandidateNumber, item.CandidateName, item.IdNumber, item.ExamCode, item.ExamName, item.CardNumber, item.CenterCode, item.CenterName, item.CenterAddress, item.SubjectName, item.SubjectDate, item.SubjectTime, item.ExamRoomCode, item.RoomName, item.RoomCode, item.Building, item.Floor, item.Seat };

    private static byte[] Save(XLWorkbook workbook)
    {
        // ToArray copies the buffer, so the returned bytes stay valid after the stream is
        // disposed.
        using var stream = new MemoryStream(); workbook.SaveAs(stream); return stream.ToArray();
    }
}
