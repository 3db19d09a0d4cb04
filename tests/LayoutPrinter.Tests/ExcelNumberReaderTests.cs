/*
 * Writes small workbooks with EPPlus and checks how ExcelNumberReader picks its number and text
 * columns and turns rows into NumberEntry values. Read fills a new sheet from row arrays starting
 * at A1, saves it in a fresh temporary folder, and reads it back with the reader.
 */
using OfficeOpenXml;
using Xunit;

namespace TorviRo.Tests;

public class ExcelNumberReaderTests
{
    private static IReadOnlyList<NumberEntry> Read(params object?[][] rows)
    {
        var path = Path.Combine(TestFiles.NewFolder(), "numbers.xlsx");
        // EPPlus needs a license context before a package is created.
        ExcelPackage.LicenseContext = LicenseContext.NonCommercial;
        using (var package = new ExcelPackage())
        {
            var sheet = package.Workbook.Worksheets.Add("Sheet1");
            for (int row = 0; row < rows.Length; row++)
                for (int column = 0; column < rows[row].Length; column++)
                    sheet.Cells[row + 1, column + 1].Value = rows[row][column];
            package.SaveAs(new FileInfo(path));
        }
        return new ExcelNumberReader().Read(path);
    }

    [Fact]
    public void HeaderRowNamesTheNumberAndTextColumns()
    {
        // Three cases are covered here. A row with an empty number is dropped, an empty text gives
        // an entry without text, and the numeric cell 1003 comes back as the string "1003".
        var entries = Read(["文字", "编号"], ["你好", "A001"], ["", "A002"], ["没有编号", ""], [null, 1003]);

        Assert.Equal(new NumberEntry[] { new("A001", "你好"), new("A002"), new("1003") }, entries);
    }

    [Fact]
    public void HeaderlessSheetReadsTextFromColumnOneAndNumbersFromColumnTwo()
    {
        // Without a recognised header the first row is data, with text in column one and the
        // number in column two.
        Assert.Equal(new NumberEntry[] { new("001", "甲"), new("002", "乙") }, Read(["甲", "001"], ["乙", "002"]));
        // A single column yields numbers only, and numeric cells come back as text.
        Assert.Equal(new NumberEntry[] { new("7"), new("8") }, Read([7], [8]));
    }

    [Fact]
    public void HeadersMatchInsideACellAndTextHeaderAlonePushesNumbersToColumnTwo()
    {
        // "Serial No" counts as a number header although the cell holds more words. Without a text
        // header, the 备注 column is ignored.
        Assert.Equal(new NumberEntry[] { new("S1") }, Read(["Serial No", "备注"], ["S1", "x"]));
        // A text header alone in column one makes column two the number column.
        Assert.Equal(new NumberEntry[] { new("B1", "内容一") }, Read(["text", ""], ["内容一", "B1"]));
        // 条码 is taken as the number header, so the columns are used as the headers name them, not
        // by position.
        Assert.Equal(new NumberEntry[] { new("A1", "你好") }, Read(["条码", "文字"], ["A1", "你好"]));
    }

    [Fact]
    public void CombinedCellIsSplitIntoTextAndNumber()
    {
        // A cell with a 文字 line and a 编号 line is split at the line break. A single line, or a
        // combination whose text part is empty, is kept whole as the number.
        var entries = Read(["编号"], ["文字：春天\r\n编号：C-01"], ["只有一行"], ["文字：\n编号：C-03"]);

        Assert.Equal(new NumberEntry[] { new("C-01", "春天"), new("只有一行"), new("文字：\n编号：C-03") }, entries);
    }
}
