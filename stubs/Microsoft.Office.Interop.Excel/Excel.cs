// Stand-in for Excel's interop assembly, which can't be had here: the interfaces the exporter and
// ExcelApplication call, with Excel's own GUIDs and dispatch ids, implemented in ClosedXmlExcel.cs.
namespace Microsoft.Office.Interop.Excel
{
  using System.Collections;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;

  /// <summary>
  /// The Excel Application object.
  /// </summary>
  [ComImport, Guid("000208D5-0000-0000-C000-000000000046"), CoClass(typeof(ApplicationClass))]
  public interface Application
  {
    //
    // Summary:
    //     Returns a Workbooks collection that represents all the open workbooks. Read-only.
    [DispId(0x23c)]
    Workbooks Workbooks
    {
      [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(0x23c)]
      [return: MarshalAs(UnmanagedType.Interface)]
      get;
    }
    //
    // Summary:
    //     Quits Microsoft Excel.
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(0x12e)]
    void Quit();
  }

  /// <summary>
  /// The Excel Workbooks collection.
  /// </summary>
  [ComImport, Guid("000208DB-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  public interface Workbooks
  {
    //
    // Summary:
    //     Opens a workbook.
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(0x783)]
    [return: MarshalAs(UnmanagedType.Interface)]
    Workbook Open([In, MarshalAs(UnmanagedType.BStr)] string Filename);
  }

  /// <summary>
  /// The Excel Workbook object.
  /// </summary>
  [ComImport, Guid("000208DA-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  public interface Workbook
  {
    //
    // Summary:
    //     Returns a Sheets collection that represents all the worksheets in the workbook.
    //     Read-only.
    [DispId(0x1ee)]
    Sheets Worksheets
    {
      [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(0x1ee)]
      [return: MarshalAs(UnmanagedType.Interface)]
      get;
    }
    //
    // Summary:
    //     Closes the workbook, saving it to Filename when SaveChanges is true.
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(0x115)]
    void Close([In, Optional, MarshalAs(UnmanagedType.Struct)] object SaveChanges, [In, Optional, MarshalAs(UnmanagedType.Struct)] object Filename);
  }

  /// <summary>
  /// The Excel Sheets collection.
  /// </summary>
  [ComImport, Guid("000208D7-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  public interface Sheets : IEnumerable
  {
    //
    // Summary:
    //     Returns a sheet by its name or its 1-based position.
    [DispId(0)]
    object this[[In, MarshalAs(UnmanagedType.Struct)] object Index]
    {
      [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(0)]
      [return: MarshalAs(UnmanagedType.IDispatch)]
      get;
    }
    //
    // Summary:
    //     Enumerates the sheets in their order in the workbook.
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(-4)]
    new IEnumerator GetEnumerator();
  }

  /// <summary>
  /// The Excel Worksheet object.
  /// </summary>
  [ComImport, Guid("000208D8-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  public interface Worksheet
  {
    //
    // Summary:
    //     Returns the name of the worksheet.
    [DispId(0x6e)]
    string Name
    {
      [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(0x6e)]
      [return: MarshalAs(UnmanagedType.BStr)]
      get;
    }
    //
    // Summary:
    //     Returns a Range object that represents all the cells on the worksheet.
    [DispId(0xee)]
    Range Cells
    {
      [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(0xee)]
      [return: MarshalAs(UnmanagedType.Interface)]
      get;
    }
    //
    // Summary:
    //     Returns a Range object that represents all the rows on the worksheet.
    [DispId(0x102)]
    Range Rows
    {
      [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(0x102)]
      [return: MarshalAs(UnmanagedType.Interface)]
      get;
    }
  }
}
