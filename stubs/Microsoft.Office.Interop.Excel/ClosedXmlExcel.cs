// Stand-in for Excel, which can't be had here (no COM): the interop interfaces implemented over
// ClosedXML on .xlsx files, with only what the exporter and ExcelApplication call.
namespace Microsoft.Office.Interop.Excel
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Linq;
  using System.Reflection;
  using ClosedXML.Excel;

  /// <summary>
  /// Excel itself: what <c>new Application()</c> creates.
  /// </summary>
  public class ApplicationClass : Application, Workbooks
  {
    private readonly List<WorkbookClass> _openWorkbooks = new List<WorkbookClass>();

    /// <summary>
    /// The instances made and not quit yet: the Excel processes that would still be running.
    /// </summary>
    public static int Running;

    public ApplicationClass()
    {
      Running++;
    }

    public Workbooks Workbooks
    {
      get { return this; }
    }

    public Workbook Open(string Filename)
    {
      WorkbookClass workbook = new WorkbookClass(new XLWorkbook(Filename), _openWorkbooks);
      _openWorkbooks.Add(workbook);
      return workbook;
    }

    /// <summary>
    /// Closes the workbooks still open without saving them.
    /// </summary>
    public void Quit()
    {
      foreach (WorkbookClass workbook in _openWorkbooks.ToList())
        workbook.Close(false, Missing.Value);
      Running--;
    }
  }

  /// <summary>
  /// An open workbook and its sheets.
  /// </summary>
  public class WorkbookClass : Workbook, Sheets
  {
    private readonly XLWorkbook _workbook;
    private readonly List<WorkbookClass> _openWorkbooks;

    public WorkbookClass(XLWorkbook workbook, List<WorkbookClass> openWorkbooks)
    {
      _workbook = workbook;
      _openWorkbooks = openWorkbooks;
    }

    public Sheets Worksheets
    {
      get { return this; }
    }

    public object this[object Index]
    {
      get
      {
        IXLWorksheet sheet = Index is string ? _workbook.Worksheet((string)Index) : _workbook.Worksheet(Convert.ToInt32(Index));
        return new WorksheetClass(sheet);
      }
    }

    public IEnumerator GetEnumerator()
    {
      return _workbook.Worksheets.Select(sheet => new WorksheetClass(sheet)).GetEnumerator();
    }

    /// <summary>
    /// Saves the workbook to Filename (to its own file when none is given) if SaveChanges is true.
    /// </summary>
    public void Close(object SaveChanges, object Filename)
    {
      if (SaveChanges is bool && (bool)SaveChanges)
      {
        if (Filename is string)
          _workbook.SaveAs((string)Filename);
        else
          _workbook.Save();
      }
      _workbook.Dispose();
      _openWorkbooks.Remove(this);
    }
  }

  /// <summary>
  /// One worksheet.
  /// </summary>
  public class WorksheetClass : Worksheet
  {
    private readonly IXLWorksheet _sheet;

    public WorksheetClass(IXLWorksheet sheet)
    {
      _sheet = sheet;
    }

    public string Name
    {
      get { return _sheet.Name; }
    }

    public Range Cells
    {
      get { return new RangeClass(_sheet, 0, 0); }
    }

    public Range Rows
    {
      get { return new RangeClass(_sheet, 0, 0); }
    }
  }

  /// <summary>
  /// A cell (row and column set), a whole row (column 0) or the whole sheet (both 0).
  /// </summary>
  public class RangeClass : Range
  {
    private readonly IXLWorksheet _sheet;
    private readonly int _row;
    private readonly int _column;

    public RangeClass(IXLWorksheet sheet, int row, int column)
    {
      _sheet = sheet;
      _row = row;
      _column = column;
    }

    /// <summary>
    /// [row, column] gives a cell; [row] alone gives a whole row, as Rows[row] does.
    /// </summary>
    public dynamic this[object RowIndex, object ColumnIndex]
    {
      get
      {
        bool wholeRow = ColumnIndex == null || ColumnIndex is Missing;
        return new RangeClass(_sheet, Convert.ToInt32(RowIndex), wholeRow ? 0 : Convert.ToInt32(ColumnIndex));
      }
      set { throw new NotSupportedException("The stand-in does not assign ranges."); }
    }

    /// <summary>
    /// A string or a double (a date as its OLE Automation number); null for an empty cell.
    /// </summary>
    public dynamic Value2
    {
      get
      {
        XLCellValue value = GetCell().Value;
        if (value.IsBlank)
          return null;
        if (value.IsNumber)
          return value.GetNumber();
        if (value.IsDateTime)
          return value.GetDateTime().ToOADate();
        if (value.IsBoolean)
          return value.GetBoolean();
        return value.IsText ? value.GetText() : value.ToString();
      }
      set
      {
        GetCell().Value = value == null ? Blank.Value : XLCellValue.FromObject((object)value);
      }
    }

    public Range EntireRow
    {
      get { return new RangeClass(_sheet, _row, 0); }
    }

    /// <summary>
    /// Deletes the row; the rows below move up.
    /// </summary>
    public object Delete(object Shift)
    {
      GetRow().Delete();
      return true;
    }

    /// <summary>
    /// Inserts a blank row above the row; the row and those below move down.
    /// </summary>
    public object Insert(object Shift, object CopyOrigin)
    {
      GetRow().InsertRowsAbove(1);
      return true;
    }

    /// <summary>
    /// Copies the row's values and formatting to the destination row.
    /// </summary>
    public object Copy(object Destination)
    {
      GetRow().CopyTo(((RangeClass)Destination).GetRow());
      return true;
    }

    private IXLCell GetCell()
    {
      if (_row == 0 || _column == 0)
        throw new NotSupportedException("The stand-in reads and writes values of single cells only.");
      return _sheet.Cell(_row, _column);
    }

    private IXLRow GetRow()
    {
      if (_row == 0 || _column != 0)
        throw new NotSupportedException("The stand-in deletes, inserts and copies whole rows only.");
      return _sheet.Row(_row);
    }
  }
}
