using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;

namespace DT_3383New
{
    public static class CsvHelper
    {
        /// <summary>
        /// A header line and one comma-separated line per row. False when the file can't be written.
        /// </summary>
        public static bool dt2csv(DataTable dt, string fileName)
        {
            return WriteLines(dt, fileName, ",");
        }

        /// <summary>
        /// UTF-8 with a byte-order mark, so that Excel keeps Chinese headers.
        /// </summary>
        internal static bool WriteLines(DataTable dt, string fileName, string separator)
        {
            try
            {
                using (StreamWriter writer = new StreamWriter(fileName, false, new UTF8Encoding(true)))
                {
                    writer.WriteLine(string.Join(separator, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
                    foreach (DataRow row in dt.Rows)
                    {
                        writer.WriteLine(string.Join(separator, row.ItemArray));
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public static class TxtHelper
    {
        /// <summary>
        /// A header line and one tab-separated line per row. False when the file can't be written.
        /// </summary>
        public static bool dt2txt(DataTable dt, string fileName)
        {
            return CsvHelper.WriteLines(dt, fileName, "\t");
        }
    }
}
