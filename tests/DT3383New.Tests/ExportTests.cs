/*
 * Exports a two-row log, built the way the main window builds it, to xlsx, csv and txt in a fresh
 * temporary directory, then reads the files back. xUnit creates one instance per test, so each
 * test gets its own directory, which Dispose deletes with everything in it. The last test points
 * at a directory that doesn't exist, so every export fails and must return false.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using DT_3383New;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace DT3383New.Tests
{
    public class ExportTests : IDisposable
    {
        static readonly string[] Headers = { "序号", "功能", "读数1", "单位1", "读数2", "单位2", "时间" };

        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>The log as btnReport_Click builds it: FillDataTable, then the localized headers.</summary>
        static DataTable Log()
        {
            // Row 1 has empty Data2 and Unit2. These become an empty xlsx cell and two adjacent
            // commas in the csv.
            var rows = new List<ListData>
            {
                new ListData { No = "1", Fun = "AC", Data1 = "1.2345", Unit1 = "V", Data2 = "", Unit2 = "", Time = "2026/12/13 10:00:00" },
                new ListData { No = "2", Fun = "DC", Data1 = "-0.5", Unit1 = "mV", Data2 = "50.0", Unit2 = "Hz", Time = "2026/12/13 10:00:01" },
            };
            DataTable data = new ModelHandler<ListData>().FillDataTable(rows);
            // Columns are renamed by position, so Headers must follow the column order that
            // FillDataTable gives.
            for (int i = 0; i < Headers.Length; i++)
                data.Columns[i].ColumnName = Headers[i];
            return data;
        }

        [Fact]
        public void AnXlsxExportReadsBackAsOpenFileReadsIt()
        {
            string file = Path.Combine(dir, "log.xlsx");

            Assert.True(NPOIHelper.ExportDTtoExcel(Log(), null, file));

            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                ISheet sheet = new XSSFWorkbook(fs).GetSheetAt(0);
                // LastCellNum is one past the last cell index, so 7 means cells 0 to 6. LastRowNum
                // 2 means the header in row 0 and the records in rows 1 and 2.
                Assert.Equal(7, sheet.GetRow(0).LastCellNum);
                Assert.Equal(2, sheet.LastRowNum);
                IRow row = sheet.GetRow(2);
                Assert.Equal(new[] { "2", "DC", "-0.5", "mV", "50.0", "Hz", "2026/12/13 10:00:01" },
                    Enumerable.Range(0, 7).Select(i => row.GetCell(i).ToString()));
                Assert.Equal("", sheet.GetRow(1).GetCell(4).ToString());
            }
        }

        [Fact]
        public void CsvAndTxtHoldAHeaderLineAndALinePerRowInUtf8WithBom()
        {
            string csv = Path.Combine(dir, "log.csv");
            string txt = Path.Combine(dir, "log.txt");

            Assert.True(CsvHelper.dt2csv(Log(), csv));
            Assert.True(TxtHelper.dt2txt(Log(), txt));

            // The first three bytes are the UTF-8 byte-order mark EF BB BF.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(csv).Take(3));
            Assert.Equal(new[]
            {
                "序号,功能,读数1,单位1,读数2,单位2,时间",
                "1,AC,1.2345,V,,,2026/12/13 10:00:00",
                "2,DC,-0.5,mV,50.0,Hz,2026/12/13 10:00:01",
            }, File.ReadAllLines(csv, Encoding.UTF8));
            Assert.Equal("2\tDC\t-0.5\tmV\t50.0\tHz\t2026/12/13 10:00:01", File.ReadAllLines(txt, Encoding.UTF8)[2]);
        }

        [Fact]
        public void AFileThatCannotBeWrittenGivesFalse()
        {
            // The subdirectory "missing" is never created, so opening any of the three files
            // throws and each helper catches the exception.
            string missing = Path.Combine(dir, "missing", "log");

            Assert.False(NPOIHelper.ExportDTtoExcel(Log(), null, missing + ".xlsx"));
            Assert.False(CsvHelper.dt2csv(Log(), missing + ".csv"));
            Assert.False(TxtHelper.dt2txt(Log(), missing + ".txt"));
        }
    }
}
