// A stand-in replacing Syncfusion.XlsIO: workbooks, worksheets, cell ranges and their styles,
// handing on to ClosedXML.
using ClosedXML.Excel;
using Syncfusion.Drawing;

namespace Syncfusion.XlsIO;

public enum ExcelVersion { Xlsx }

public enum ExcelKnownColors { Dark_blue, Dark_green, Grey_25_percent, Red, White }

public class ExcelEngine : IDisposable
{
    public ExcelApplication Excel { get; } = new();
    public void Dispose() => Excel.Workbooks.Dispose();
}

public class ExcelApplication
{
    /// <summary>
    /// Stored but never read in this stub, since ClosedXML always writes xlsx, whereas Syncfusion
    /// saves the workbook in the format this names.
    /// </summary>
    public ExcelVersion DefaultVersion { get; set; }
    public ExcelWorkbooks Workbooks { get; } = new();
}

public class ExcelWorkbooks : IDisposable
{
    private readonly List<XLWorkbook> _opened = [];

    /// <summary>A new workbook with the given number of empty sheets.</summary>
    public ExcelWorkbook Create(int worksheets)
    {
        var workbook = new XLWorkbook();
        for (var i = 1; i <= worksheets; i++)
            workbook.AddWorksheet("Sheet" + i);
        _opened.Add(workbook);
        return new ExcelWorkbook(workbook);
    }

    public void Dispose() => _opened.ForEach(w => w.Dispose());
}

public class ExcelWorkbook
{
    private readonly XLWorkbook _workbook;
    internal ExcelWorkbook(XLWorkbook workbook) => _workbook = workbook;
    public ExcelWorksheets Worksheets => new(_workbook);
    public void SaveAs(Stream stream) => _workbook.SaveAs(stream);
}

public class ExcelWorksheets
{
    private readonly XLWorkbook _workbook;
    internal ExcelWorksheets(XLWorkbook workbook) => _workbook = workbook;
    public ExcelWorksheet this[int index] => new(_workbook.Worksheet(index + 1));
}

public class ExcelWorksheet
{
    private readonly IXLWorksheet _sheet;

    internal ExcelWorksheet(IXLWorksheet sheet)
    {
        _sheet = sheet;
        Range = new ExcelRangeIndexer(sheet);
        AutoFilters = new ExcelAutoFilters();
    }

    public string Name
    {
        get => _sheet.Name;
        set => _sheet.Name = value;
    }

    public ExcelRangeIndexer Range { get; }
    public ExcelRange UsedRange => new(_sheet.RangeUsed() ?? _sheet.Range("A1"));
    public ExcelAutoFilters AutoFilters { get; }
}

public class ExcelRangeIndexer
{
    private readonly IXLWorksheet _sheet;
    internal ExcelRangeIndexer(IXLWorksheet sheet) => _sheet = sheet;
    public ExcelRange this[string address] => new(_sheet.Range(address));
    public ExcelRange this[int row, int column] => new(_sheet.Cell(row, column).AsRange());
    public ExcelRange this[int row, int column, int lastRow, int lastColumn] => new(_sheet.Range(row, column, lastRow, lastColumn));
}

public class ExcelAutoFilters
{
    public ExcelRange? FilterRange
    {
        set => value?.Inner.SetAutoFilter();
    }
}

public class ExcelRange
{
    internal ExcelRange(IXLRange range) => Inner = range;

    internal IXLRange Inner { get; }
    public ExcelStyle CellStyle => new(Inner.Style);

    /// <summary>
    /// Text, Number and DateTime can only be set in this stub, while Syncfusion's range also reads
    /// them back.
    /// </summary>
    public string Text { set => Inner.Value = value; }
    public double Number { set => Inner.Value = value; }
    public DateTime DateTime { set => Inner.Value = value; }
    public string Formula { set => Inner.FormulaA1 = value.StartsWith('=') ? value[1..] : value; }
    public string NumberFormat { set => Inner.Style.NumberFormat.Format = value; }

    public void AutofitColumns() =>
        Inner.Worksheet.Columns(Inner.RangeAddress.FirstAddress.ColumnNumber, Inner.RangeAddress.LastAddress.ColumnNumber).AdjustToContents();
}

public class ExcelStyle
{
    private readonly IXLStyle _style;

    internal ExcelStyle(IXLStyle style) => _style = style;

    public ExcelFont Font => new(_style.Font);
    public Color Color { set => _style.Fill.BackgroundColor = XLColor.FromArgb(value.R, value.G, value.B); }
}

public class ExcelFont
{
    private readonly IXLFont _font;
    internal ExcelFont(IXLFont font) => _font = font;

    public bool Bold { set => _font.Bold = value; }
    public double Size { set => _font.FontSize = value; }

    public ExcelKnownColors Color
    {
        set => _font.FontColor = value switch
        {
            ExcelKnownColors.Dark_blue => XLColor.FromArgb(0, 0, 128),
            ExcelKnownColors.Dark_green => XLColor.FromArgb(0, 51, 0),
            ExcelKnownColors.Grey_25_percent => XLColor.FromArgb(192, 192, 192),
            ExcelKnownColors.Red => XLColor.FromArgb(255, 0, 0),
            _ => XLColor.FromArgb(255, 255, 255)
        };
    }
}
