/*
 * Reads the first worksheet of an Excel file into NumberEntry values, each with a required number
 * and optional text. Header names in row 1 locate the number and text columns, and without headers
 * the layout is guessed from the column count. Cells are trimmed, a multi-line cell can be split
 * into text and number, and rows with no number are dropped.
 */
using System.IO;
using OfficeOpenXml;
namespace TorviRo;
public sealed class ExcelNumberReader
{
    private static readonly string[] NumberHeaders={"编号","号码","序号","number","no","id"};
    private static readonly string[] TextHeaders={"文字","文本","内容","说明","text"};

    public IReadOnlyList<NumberEntry> Read(string path)
    {
        ExcelPackage.LicenseContext=LicenseContext.NonCommercial;
        using var package=new ExcelPackage(new FileInfo(path));
        var sheet=package.Workbook.Worksheets.FirstOrDefault() ?? throw new InvalidOperationException("Excel 中没有工作表。");
        if(sheet.Dimension==null) return Array.Empty<NumberEntry>();
        int numberColumn=FindHeaderColumn(sheet,NumberHeaders);
        int textColumn=FindHeaderColumn(sheet,TextHeaders);
        // Any recognised header marks row 1 as a header row, so data starts at row 2.
        bool hasHeader=numberColumn>0 || textColumn>0;

        // With no headers and two or more columns, column 1 is taken as text.
        if(textColumn==0 && !hasHeader && sheet.Dimension.End.Column>=2) textColumn=1;
        // Without a number header, a text column 1, found or guessed, pushes numbers to column 2;
        // otherwise, and on a one-column sheet, numbers are in column 1.
        if(numberColumn==0) numberColumn=textColumn==1 && sheet.Dimension.End.Column>=2 ? 2 : 1;

        var entries=new List<NumberEntry>();
        for(int row=hasHeader?2:1;row<=sheet.Dimension.End.Row;row++)
        {
            var numberText=sheet.Cells[row,numberColumn].Text.Trim();
            var textValue=textColumn>0 ? sheet.Cells[row,textColumn].Text.Trim() : "";
            // 兼容旧四块表格：若文字列和编号列合并在同一单元格里，仍按第一行文字、末行编号拆开。
            if(textColumn==numberColumn || string.IsNullOrWhiteSpace(textValue))
            {
                var combined=ParseCombinedCell(numberText);
                if(combined!=null) { textValue=combined.Value.text; numberText=combined.Value.number; }
            }
            // A row whose number is still blank after trimming and splitting is skipped, and blank
            // text is stored as null.
            if(!string.IsNullOrWhiteSpace(numberText)) entries.Add(new NumberEntry(numberText,string.IsNullOrWhiteSpace(textValue)?null:textValue));
        }
        return entries;
    }

    private static int FindHeaderColumn(ExcelWorksheet sheet,IReadOnlyCollection<string> headers)
    {
        for(int column=1;column<=sheet.Dimension.End.Column;column++)
        {
            string value=sheet.Cells[1,column].Text.Trim();
            // Every listed header has at least two characters, so a cell that merely contains one
            // of them matches; the leftmost matching column wins.
            if(headers.Any(header=>value.Equals(header,StringComparison.OrdinalIgnoreCase) || (header.Length>=2 && value.Contains(header,StringComparison.OrdinalIgnoreCase))))
                return column;
        }
        return 0;
    }
    private static (string text,string number)? ParseCombinedCell(string value)
    {
        var lines=value.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(line=>!string.IsNullOrWhiteSpace(line)).ToArray();
        if(lines.Length<2) return null;
        var label=RemovePrefix(lines[0],"文字","文本","内容");
        // Text comes from the first non-blank line and the number from the last, so
        // "文字：A\n\n编号：12" gives ("A","12"); a single line or a blank part gives null.
        var number=RemovePrefix(lines[^1],"编号","号码","序号");
        return string.IsNullOrWhiteSpace(label) || string.IsNullOrWhiteSpace(number) ? null : (label,number);
    }
    private static string RemovePrefix(string value,params string[] prefixes)
    {
        foreach(var prefix in prefixes)
            if(value.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)) return value[prefix.Length..].TrimStart('：',':',' ','\t');
        return value.Trim();
    }
}
