namespace Microsoft.Office.Interop.Excel
{
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;

  /// <summary>
  /// The Excel Range object.
  /// </summary>
  [ComImport, Guid("00020846-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  public interface Range
  {
    //
    // Summary:
    //     Copies a range to another range or to the Clipboard.
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(0x227)]
    [return: MarshalAs(UnmanagedType.Struct)]
    object Copy([In, Optional, MarshalAs(UnmanagedType.Struct)] object Destination);
    //
    // Summary:
    //     Returns or sets the indexed element of a collection. Is the default member of the
    //     collection.
    [IndexerName("_Default"), DispId(0)]
    dynamic this[[In, Optional, MarshalAs(UnmanagedType.Struct)] object RowIndex, [In, Optional, MarshalAs(UnmanagedType.Struct)] object ColumnIndex]
    {
      // PreserveSig with InternalCall leaves the call to COM through IDispatch, using DispId 0,
      // the default member.
      [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(0)]
      [return: MarshalAs(UnmanagedType.Struct)]
      get;
      [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(0)]
      [param: In, Optional, MarshalAs(UnmanagedType.Struct)]
      set;
    }
    //
    // Summary:
    //     Deletes a cell or range of cells on a worksheet, shifting the remaining cells
    //     to fill the space.
    //
    // Parameters:
    //   Shift:
    //     Specifies how to shift cells to replace deleted cells. Can be one of
    //     the following XlDeleteShiftDirection constants: xlShiftToLeft or xlShiftUp.
    //     If this argument is omitted, Microsoft Excel decides based on the shape
    //     of the range.
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(0x75)]
    [return: MarshalAs(UnmanagedType.Struct)]
    object Delete([In, Optional, MarshalAs(UnmanagedType.Struct)] object Shift);
    //
    // Summary:
    //     Returns a Range object that represents the entire row (or rows) that
    //     contains the specified range. Read-only.
    [DispId(0xf7)]
    Range EntireRow
    {
      // The dispatch ID must match Excel's EntireRow member, because the interface is bound late
      // through IDispatch.
      [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(0xf7)]
      [return: MarshalAs(UnmanagedType.Interface)]
      get;
    }
    //
    // Summary:
    //     Inserts a range of blank cells, shifting other cells away to make space.
    //     The range then fills the space.
    //
    // Parameters:
    //   Shift:
    //     Specifies which way to shift the cells. Can be one of the following
    //     XlInsertShiftDirection constants: xlShiftDown = -4121 or xlShiftToRight
    //     = -4161. If this argument is omitted, Microsoft Excel decides based
    //     on the shape of the range.
    //
    //   CopyOrigin:
    //     Applies to Lotus 1-2-3 worksheets only, and is not available using Microsoft
    //     Excel on Microsoft Windows. Specifies the origin of the destination
    //     range of the inserted cells, and determines whether the formatting
    //     of other cells is extended to the inserted cells. Can be an XlInsertFormatOrigin
    //     constant.
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(0xfc)]
    [return: MarshalAs(UnmanagedType.Struct)]
    object Insert([In, Optional, MarshalAs(UnmanagedType.Struct)] object Shift, [In, Optional, MarshalAs(UnmanagedType.Struct)] object CopyOrigin);
    //
    // Summary:
    //     Returns or sets the value with no formatting. Read/write.
    [DispId(0x56c)]
    dynamic Value2
    {
      // Value2 returns dates and currency as plain doubles, with no formatting applied.
      [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(0x56c)]
      [return: MarshalAs(UnmanagedType.Struct)]
      get;
      [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(0x56c)]
      [param: In, MarshalAs(UnmanagedType.Struct)]
      set;
    }
  }

  /// <summary>
  /// Excel XlDeleteShiftDirection enumeration from Excel.
  /// </summary>
  public enum XlDeleteShiftDirection
  {
    /// <summary>
    /// These values must match Excel's own constants, because they are passed straight to
    /// Range.Delete.
    /// </summary>
    xlShiftToLeft = -4159,
    xlShiftUp = -4162
  }

  /// <summary>
  /// Excel XlInserShiftDirection enumeration from Excel.
  /// </summary>
  public enum XlInsertShiftDirection
  {
    /// <summary>
    /// These values must match Excel's own constants, because they are passed straight to
    /// Range.Insert.
    /// </summary>
    xlShiftDown = -4121,
    xlShiftToRight = -4161
  }
}
