using System.Collections.Generic;
using System.Data;
using System.Reflection;

namespace DT_3383New
{
    /// <summary>
    /// Turns a list of models into a DataTable: one column per property of T, in declaration
    /// order, and one row per item.
    /// </summary>
    public class ModelHandler<T>
    {
        public DataTable FillDataTable(List<T> modelList)
        {
            DataTable dt = new DataTable(typeof(T).Name);
            PropertyInfo[] properties = typeof(T).GetProperties();
            foreach (PropertyInfo property in properties)
            {
                dt.Columns.Add(property.Name, property.PropertyType);
            }

            foreach (T model in modelList)
            {
                DataRow row = dt.NewRow();
                foreach (PropertyInfo property in properties)
                {
                    row[property.Name] = property.GetValue(model, null);
                }
                dt.Rows.Add(row);
            }
            return dt;
        }
    }
}
