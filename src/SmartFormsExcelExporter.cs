using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using System.Data;
using System.Globalization;
using Solnovio.ExcelProvider;

namespace Solnovio.FennoBex
{
    public class SmartFormsExcelExporter
    {
        private string _fileName;
        private int _activeRows;
        private int _activeCols;
        private DataTable _masterTable;
        private DataTable _entriesTable;

        /// <summary>
        /// activeCols and activeRows set the size of the scanned area on every sheet.
        /// </summary>
        public SmartFormsExcelExporter(string fileName, int activeCols, int activeRows, string masterTableXml, string entriesTableXml)
        {
            _fileName = fileName;
            _activeCols = activeCols;
            _activeRows = activeRows;

            // konvertovani retezcu XML do DataTable
            _masterTable = GetDataTableByXml(masterTableXml);
            // A null or empty entries XML leaves _entriesTable null, and Run then skips the item
            // section on every sheet.
            if (!String.IsNullOrEmpty(entriesTableXml)) _entriesTable = GetDataTableByXml(entriesTableXml); else _entriesTable = null;
        }

        // metoda pro konvertovani XML do typu DataTable
        private DataTable GetDataTableByXml(string tableXml)
        {
            System.IO.StringReader sr = new System.IO.StringReader(tableXml);
            DataTable dt = new DataTable();
            dt.ReadXml(sr);
            return dt;
        }

        public void Run()
        {
            // otevreni sesitu, zpracovani vsech listu a ulozeni
            ExcelApplication excel = new ExcelApplication();
            try
            {
                excel.OpenWorkbook(_fileName);
                // Every sheet is filled from the same master and entries tables.
                foreach (string sheetName in excel.GetSheetNames())
                {
                    // zpracovani header castu
                    this.FillValuesToExcelSheet_Header((Worksheet)excel.workbook.Worksheets[sheetName], _activeCols, _activeRows);

                    if (_entriesTable != null)
                    {
                        // zpracovani entries castu
                        this.FillValuesToExcelSheet_Entries((Worksheet)excel.workbook.Worksheets[sheetName], _activeCols, _activeRows);
                    }
                }
                // The second argument makes the close save the workbook back to _fileName.
                excel.CloseWorkbook(_fileName, true);
            }
            finally
            {
                // After an error the workbook is closed unsaved; Excel quits either way.
                if (excel.workbook != null)
                    excel.CloseWorkbook(_fileName, false);
                excel.QuitExcel();
            }
        }

        private void FillValuesToExcelSheet_Header(Worksheet sheet, int activeCols, int activeRows)
        {
            // Cells are addressed 1-based. Only the block of activeRows by activeCols is scanned,
            // so placeholders outside it stay untouched.
            for (int iRow = 1; iRow <= activeRows; iRow++)
            {
                for (int iCol = 1; iCol <= activeCols; iCol++)
                {
                    Microsoft.Office.Interop.Excel.Range cell = sheet.Cells[iRow, iCol];
                    if (cell.Value2 != null && cell.Value2 is string && cell.Value2.ToLower().StartsWith("[:hlavicka."))
                    {
                        // pokud 1. slovo v buňce začíná na "hlavička", pak vyhledej a nahraď bloky textu
                        // zpracování textu mezi [: a :], tento text představuje název atributu v datové položce datasetu
                        if (cell.Value2 is string && cell.Value2.EndsWith(":]"))
                        {
                            // odebrani znaku ":]" a "[:hlavicka."
                            string tempValue = cell.Value2.Remove(cell.Value2.Length - 2).Substring(11);

                            // nahrazení obsahu v kolekci excel buňky
                            cell.Value2 = GetDataValueAsString(_masterTable, tempValue);
                        }
                    }
                }
            }
        }

        private void FillValuesToExcelSheet_Entries(Worksheet sheet, int activeCols, int activeRows)
        {
            int firstFoundRowPossition = 0;  // zde se ulozi index 1. nalezene radky s atributem "[:polozka."

            // nalezení 1. řádku s atributem [:polozka.
            for (int iRow = 1; iRow <= activeRows; iRow++)
            {
                // Only the first row holding a complete item placeholder is expanded. Item
                // placeholders in any later row are left as they are.
                if (firstFoundRowPossition != 0) break;
                for (int iCol = 1; iCol <= activeCols; iCol++)
                {
                    Microsoft.Office.Interop.Excel.Range cell = sheet.Cells[iRow, iCol];
                    if (cell.Value2 != null && cell.Value2 is string && cell.Value2.ToLower().StartsWith("[:polozka."))
                    {
                        // pokud 1. slovo v buňce začíná na "polozka", pak vyhledej a nahraď bloky textu
                        // zpracování textu mezi [: a :], tento text představuje název atributu v datové položce datasetu
                        if (cell.Value2 is string && cell.Value2.EndsWith(":]"))
                        {
                            firstFoundRowPossition = iRow;
                            break;
                        }
                    }
                }
            }

            // pokud text nebyl nalezen, ukonci akci
            if (firstFoundRowPossition == 0) return;

            int returnedRows = _entriesTable.Rows.Count;

            // With no items, the placeholder row is removed and the rows below move up one.
            if (returnedRows == 0)
            {
                // pokud datovy set neobsahuje zaznamy, smaz radek s placeholderem
                sheet.Rows[firstFoundRowPossition].EntireRow.Delete(XlDeleteShiftDirection.xlShiftUp);
            }
            else
            {
                // vkladame radky nad radek s placeholderem a kopirujeme do nich jeho obsah i formatovani
                for (int i = 1; i < returnedRows; i++)
                {
                    // Each pass inserts a blank row at the placeholder's position, which pushes
                    // the placeholder down one row. The next line copies it back up into the new
                    // row. After n-1 passes the placeholder fills n rows in a row; for example,
                    // with 3 items and the placeholder in row 5, rows 5, 6 and 7 all hold
                    // placeholders.
                    sheet.Rows[firstFoundRowPossition].EntireRow.Insert(XlInsertShiftDirection.xlShiftDown, Type.Missing);
                    sheet.Rows[firstFoundRowPossition+1].EntireRow.Copy(sheet.Rows[firstFoundRowPossition].EntireRow);
                } // end for

                // vyplni hodnoty do entries sekce
                for (int iRow = firstFoundRowPossition; iRow < (firstFoundRowPossition + returnedRows); iRow++)
                {
                    for (int iCol = 1; iCol <= activeCols; iCol++)
                    {
                        Microsoft.Office.Interop.Excel.Range cell = sheet.Cells[iRow, iCol];
                        if (cell.Value2 != null && cell.Value2 is string && cell.Value2.ToLower().StartsWith("[:polozka."))
                        {
                            // pokud 1. slovo v buňce začíná na "polozka", pak vyhledej a nahraď bloky textu
                            // zpracování textu mezi [: a :], tento text představuje název atributu v datové položce datasetu
                            if (cell.Value2 is string && cell.Value2.EndsWith(":]"))
                            {
                                // odebrani znaku ":]" a "[:polozka."
                                string tempValue = cell.Value2.Remove(cell.Value2.Length - 2).Substring(10);

                                // nahrazení obsahu v kolekci excel buňky
                                cell.Value2 = GetDataValueAsString(_entriesTable, tempValue, (iRow - firstFoundRowPossition));
                            }
                        }
                    }
                } // end for
            } // end if
        }

        // metoda vraci hodnotu odkazovaneho sloupce z datoveho setu a konvertuje vratenou hodnotu dle datoveho formatu
        private string GetDataValueAsString(DataTable datastore, string colName, int rowNumber = 0)
        {
            // A template naming a column the data lacks stops the export with an exception, not a
            // blank cell.
            if (!datastore.Columns.Contains(colName)) throw new FenraRenTunnelException(String.Format("Chyba v šabloně pro export do Excelu: sloupec {0} nebyl nalezen v datastore {1}!", colName, datastore.TableName));

            // A DB null clears the cell, which also removes the placeholder text.
            if (datastore.Rows[rowNumber].IsNull(colName)) return null;
            else if (datastore.Columns[colName].DataType == typeof(decimal)) return ((decimal)datastore.Rows[rowNumber][colName]).ToString("#,###,###,##0.00");
            else if (datastore.Columns[colName].DataType == typeof(DateTime)) return ((DateTime)datastore.Rows[rowNumber][colName]).ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.CurrentUICulture.DateTimeFormat);
            else if (datastore.Columns[colName].DataType == typeof(int)) return ((int)datastore.Rows[rowNumber][colName]).ToString();
            else if (datastore.Columns[colName].DataType == typeof(long)) return ((long)datastore.Rows[rowNumber][colName]).ToString();
            else if (datastore.Columns[colName].DataType == typeof(string)) return (string)datastore.Rows[rowNumber][colName];
            else return datastore.Rows[rowNumber][colName].ToString();
        }
    
    }
}
