/*
 * Immutable records describing a spreadsheet template: a titled sheet and its columns with header,
 * width, example, format and validation.
 */
namespace Brilelin.Infrastructure.Spreadsheets;

internal sealed record WorkbookColumn(
    string Key,
    string Header,
    double Width,
    object Example,
    string NumberFormat = "@",
    string[]? Validation = null);

internal sealed record WorkbookSpec(
    string Title,
    string Sheet,
    params WorkbookColumn[] Columns);
