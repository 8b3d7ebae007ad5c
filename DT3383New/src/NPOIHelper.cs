using System;
using System.Data;
using System.IO;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace DT_3383New
{
    public static class NPOIHelper
    {
        /// <summary>
        /// Writes an .xlsx whose first row holds the column names and each later row one record,
        /// every cell as text. The sheet takes sheetName when one is given. False when the file
        /// can't be written.
        /// </summary>
        public static bool ExportDTtoExcel(DataTable dtSource, string sheetName, string fileName)
        {
            try
            {
                IWorkbook workbook = new XSSFWorkbook();
                ISheet sheet = sheetName == null ? workbook.CreateSheet() : workbook.CreateSheet(sheetName);

                IRow headerRow = sheet.CreateRow(0);
                for (int col = 0; col < dtSource.Columns.Count; col++)
                {
                    headerRow.CreateCell(col).SetCellValue(dtSource.Columns[col].ColumnName);
                }

                for (int i = 0; i < dtSource.Rows.Count; i++)
                {
                    IRow dataRow = sheet.CreateRow(i + 1);
                    for (int col = 0; col < dtSource.Columns.Count; col++)
                    {
                        dataRow.CreateCell(col).SetCellValue(dtSource.Rows[i][col].ToString());
                    }
                }

                using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                {
                    workbook.Write(fs);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
