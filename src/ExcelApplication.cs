using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;

namespace Solnovio.ExcelProvider
{
    /// <summary>
    /// Wrapper of the Excel application with one open workbook.
    /// </summary>
    public class ExcelApplication
    {
        private Application _application;

        /// <summary>
        /// The workbook opened by OpenWorkbook.
        /// </summary>
        public Workbook workbook;

        public ExcelApplication()
        {
            _application = new Application();
        }

        public void OpenWorkbook(string fileName)
        {
            workbook = _application.Workbooks.Open(fileName);
        }

        /// <summary>
        /// Names of the workbook's sheets in their order.
        /// </summary>
        public List<string> GetSheetNames()
        {
            List<string> names = new List<string>();
            foreach (Worksheet sheet in workbook.Worksheets)
                names.Add(sheet.Name);
            return names;
        }

        /// <summary>
        /// Closes the workbook, saving it to fileName when saveChanges is true.
        /// </summary>
        public void CloseWorkbook(string fileName, bool saveChanges)
        {
            workbook.Close(saveChanges, fileName);
            workbook = null;
        }

        public void QuitExcel()
        {
            _application.Quit();
        }
    }
}
