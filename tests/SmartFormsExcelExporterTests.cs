/*
 * Runs SmartFormsExcelExporter on a template workbook saved to a temp file, then reads the result
 * back with ClosedXML to check how placeholders of the form [:table.Column:] are filled. The
 * constructor builds the template with header placeholders for hlavicka and an item row for
 * polozka. Each test passes both tables to the exporter as XML that carries its schema. Dispose
 * restores the culture and deletes the file. The tests cover header filling on two sheets,
 * expansion of the item row, removal of that row when there are no items, and the exception raised
 * for a placeholder with no matching column.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using ClosedXML.Excel;
using Xunit;

namespace Solnovio.FennoBex.Tests
{
    public class SmartFormsExcelExporterTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own GUID-named file,
        /// made in the constructor and deleted in Dispose.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(), "fennobex-" + Guid.NewGuid().ToString("N") + ".xlsx");
        private readonly CultureInfo _culture = CultureInfo.CurrentCulture;

        public SmartFormsExcelExporterTests()
        {
            // Invariant culture fixes the number and date text the assertions expect, for example
            // 1234567.891 read back as 1,234,567.89; the culture saved in _culture is put back in
            // Dispose.
            CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
            using (XLWorkbook workbook = new XLWorkbook())
            {
                IXLWorksheet invoice = workbook.AddWorksheet("Invoice");
                invoice.Cell(1, 2).Value = "[:hlavicka.No:]";
                invoice.Cell(2, 2).Value = "[:HLAVICKA.Total:]";
                invoice.Cell(3, 1).Value = "Items";
                // Row 4 is the item template row: with three items the first test expects rows 4
                // to 6, the Sum row pushed from 5 to 7, and the yellow fill still on the first
                // copy.
                invoice.Cell(4, 1).Value = "[:polozka.Qty:]";
                invoice.Cell(4, 2).Value = "[:polozka.When:]";
                invoice.Cell(4, 3).Value = "[:polozka.Name:]";
                invoice.Cell(4, 1).Style.Fill.BackgroundColor = XLColor.Yellow;
                invoice.Cell(5, 1).Value = "Sum";
                invoice.Cell(5, 2).Value = "[:polozka.Name:]";
                // The first test expects this header placeholder in column 5 to be left as
                // written.
                invoice.Cell(1, 5).Value = "[:hlavicka.No:]";
                workbook.AddWorksheet("Copy").Cell(2, 2).Value = "[:hlavicka.Issued:]";
                workbook.SaveAs(_file);
            }
        }

        public void Dispose()
        {
            CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = _culture;
            File.Delete(_file);
        }

        private static string Xml(DataTable table)
        {
            StringWriter writer = new StringWriter();
            // WriteSchema writes the column types into the XML, so the exporter can tell the long,
            // decimal and DateTime columns apart.
            table.WriteXml(writer, XmlWriteMode.WriteSchema);
            return writer.ToString();
        }

        private static string Master()
        {
            DataTable master = new DataTable("hlavicka");
            master.Columns.Add("No", typeof(long));
            master.Columns.Add("Total", typeof(decimal));
            master.Columns.Add("Issued", typeof(DateTime));
            master.Rows.Add(2026000123L, 1234567.891m, new DateTime(2026, 12, 14, 9, 5, 0));
            return Xml(master);
        }

        private static DataTable Entries()
        {
            DataTable entries = new DataTable("polozka");
            entries.Columns.Add("Qty", typeof(int));
            entries.Columns.Add("When", typeof(DateTime));
            entries.Columns.Add("Name", typeof(string));
            return entries;
        }

        [Fact]
        public void Export_fills_headers_and_expands_the_item_row_on_every_sheet()
        {
            DataTable entries = Entries();
            entries.Rows.Add(3, new DateTime(2026, 1, 2, 3, 4, 0), "Bolt");
            // DBNull in the DateTime column; the test expects cell (5,2) of this item to end up
            // empty.
            entries.Rows.Add(4, DBNull.Value, "Nut");
            entries.Rows.Add(5, new DateTime(2026, 2, 3, 4, 5, 0), "Washer");

            new SmartFormsExcelExporter(_file, 3, 5, Master(), Xml(entries)).Run();

            using (XLWorkbook workbook = new XLWorkbook(_file))
            {
                IXLWorksheet invoice = workbook.Worksheet("Invoice");
                Assert.Equal("2026000123", invoice.Cell(1, 2).GetString());
                // The decimal comes out with grouping and two decimals, and the placeholder
                // written with upper-case HLAVICKA is still filled.
                Assert.Equal("1,234,567.89", invoice.Cell(2, 2).GetString());
                Assert.Equal(new[] { "3", "4", "5" }, new[] { invoice.Cell(4, 1).GetString(), invoice.Cell(5, 1).GetString(), invoice.Cell(6, 1).GetString() });
                Assert.Equal("02.01.2026 03:04", invoice.Cell(4, 2).GetString());
                Assert.True(invoice.Cell(5, 2).IsEmpty());
                Assert.Equal("Washer", invoice.Cell(6, 3).GetString());
                Assert.Equal(XLColor.Yellow, invoice.Cell(4, 1).Style.Fill.BackgroundColor);
                Assert.Equal("Sum", invoice.Cell(7, 1).GetString());
                Assert.Equal("[:polozka.Name:]", invoice.Cell(7, 2).GetString());
                Assert.Equal("[:hlavicka.No:]", invoice.Cell(1, 5).GetString());
                // Issued has no placeholder on the Invoice sheet, but the one on the Copy sheet is
                // filled with the date as dd.MM.yyyy HH:mm.
                Assert.Equal("14.12.2026 09:05", workbook.Worksheet("Copy").Cell(2, 2).GetString());
            }
        }

        [Fact]
        public void Export_with_no_entries_removes_the_item_row()
        {
            // The item table has its columns but no rows.
            new SmartFormsExcelExporter(_file, 3, 5, Master(), Xml(Entries())).Run();

            using (XLWorkbook workbook = new XLWorkbook(_file))
            {
                // The item row is removed rather than left with its placeholders, so Sum moves up
                // from row 5 to row 4 and row 5 is empty.
                Assert.Equal("Sum", workbook.Worksheet("Invoice").Cell(4, 1).GetString());
                Assert.True(workbook.Worksheet("Invoice").Cell(5, 1).IsEmpty());
            }
        }

        [Fact]
        public void Placeholder_of_a_missing_column_stops_the_export()
        {
            DataTable entries = Entries();
            entries.Columns.Remove("Name");
            entries.Rows.Add(1, DateTime.Now);
            // ApplicationClass.Running is read before and after the failing export, and the two
            // values must match.
            int running = Microsoft.Office.Interop.Excel.ApplicationClass.Running;

            Assert.Throws<FenraRenTunnelException>(() => new SmartFormsExcelExporter(_file, 3, 5, Master(), Xml(entries)).Run());
            Assert.Equal(running, Microsoft.Office.Interop.Excel.ApplicationClass.Running);
        }
    }
}
