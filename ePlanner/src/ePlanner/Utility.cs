using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web.UI.WebControls;

namespace ePlanner
{
    /// <summary>
    /// Data access that the pages share, through Database.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// Binds the grid to the table's rows whose column holds the value.
        /// </summary>
        public static void AttachDataSource(GridView grid, string table, string column, string value)
        {
            grid.DataSource = GetItemsWithQuery(String.Format("SELECT * FROM [{0}] WHERE [{1}] = @value", table, column), new SqlParameter("value", value));
            grid.DataBind();
        }

        public static DataTable GetItems(string table)
        {
            return GetItemsWithQuery(String.Format("SELECT * FROM [{0}]", table));
        }

        public static DataTable GetItemsWithQuery(string sql, params SqlParameter[] parameters)
        {
            using (var db = new Database())
            {
                return db.Select(sql, parameters);
            }
        }

        /// <summary>
        /// Makes one T a row, filling each property that has a column of the same name.
        /// </summary>
        public static List<T> DataTableToList<T>(DataTable dt) where T : new()
        {
            var list = new List<T>();
            var properties = typeof(T).GetProperties().Where(p => dt.Columns.Contains(p.Name)).ToList();
            foreach (DataRow row in dt.Rows)
            {
                var item = new T();
                foreach (var property in properties)
                {
                    if (!Database.IsNull(row[property.Name]))
                    {
                        property.SetValue(item, Convert.ChangeType(row[property.Name], property.PropertyType));
                    }
                }
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// The lines that have plans in the shift, by ID.
        /// </summary>
        public static List<Line> GetLinesForShift(long shiftID)
        {
            var dt = GetItemsWithQuery(@"SELECT DISTINCT Line.ID, Line.Name, Line.Type, Line.Status
                FROM Line JOIN ProductInfo ON ProductInfo.LineID = Line.ID JOIN [Plan] ON [Plan].ProductID = ProductInfo.ID
                WHERE [Plan].ShiftID = @ShiftID ORDER BY Line.ID", new SqlParameter("ShiftID", shiftID));
            return DataTableToList<Line>(dt);
        }

        /// <summary>
        /// From each line that has plans in the shift to those plans, in their order.
        /// </summary>
        public static Dictionary<long, List<Plan>> GetProductsForShift(long shiftID)
        {
            var plans = new Dictionary<long, List<Plan>>();
            var dt = GetItemsWithQuery(Plan.SelectSql + "WHERE [Plan].ShiftID = @ShiftID ORDER BY [Plan].[Order]", new SqlParameter("ShiftID", shiftID));
            foreach (DataRow row in dt.Rows)
            {
                var plan = Plan.FromRow(row);
                if (!plans.ContainsKey(plan.RelatedProduct.LineID))
                {
                    plans[plan.RelatedProduct.LineID] = new List<Plan>();
                }
                plans[plan.RelatedProduct.LineID].Add(plan);
            }
            return plans;
        }

        /// <summary>
        /// Every product with the part number, one a line.
        /// </summary>
        public static List<ProductInfo> GetSameProducts(string partNumber)
        {
            var dt = GetItemsWithQuery("SELECT * FROM ProductInfo WHERE PartNumber = @PartNumber ORDER BY LineID", new SqlParameter("PartNumber", partNumber));
            return dt.AsEnumerable().Select(row => ProductInfo.FromRow(row, "ID")).ToList();
        }

        /// <summary>
        /// The highest order of the line's plans in any shift, 0 when it has none.
        /// </summary>
        public static int OrderOfLastProductInLine(Int16 lineID)
        {
            using (var db = new Database())
            {
                return db.SelectInt(@"SELECT MAX([Plan].[Order]) FROM [Plan] JOIN ProductInfo ON ProductInfo.ID = [Plan].ProductID
                    WHERE ProductInfo.LineID = @LineID", new[] { new SqlParameter("LineID", lineID) }) ?? 0;
            }
        }

        /// <summary>
        /// The line's last plan in the shift by order; a Plan with ID 0 when there is none.
        /// </summary>
        public static Plan GetLastPlanProduct(Int16 lineID, long shiftID)
        {
            var dt = GetItemsWithQuery(Plan.SelectSql + "WHERE ProductInfo.LineID = @LineID AND [Plan].ShiftID = @ShiftID ORDER BY [Plan].[Order] DESC",
                new SqlParameter("LineID", lineID), new SqlParameter("ShiftID", shiftID));
            return dt.Rows.Count > 0 ? Plan.FromRow(dt.Rows[0]) : new Plan();
        }

        /// <summary>
        /// Adds the date's three shifts of eight hours, the first from 06:00.
        /// </summary>
        public static void InsertShift(DateTime date)
        {
            using (var db = new Database())
            {
                for (int shiftNo = 1; shiftNo <= 3; shiftNo++)
                {
                    db.Insert("INSERT INTO Shift (ShiftNo, ShiftDate, ShiftStart) VALUES (@ShiftNo, @ShiftDate, @ShiftStart)", new[]
                    {
                        new SqlParameter("ShiftNo", shiftNo),
                        new SqlParameter("ShiftDate", date),
                        new SqlParameter("ShiftStart", date.Date.AddHours(6 + 8 * (shiftNo - 1)))
                    });
                }
            }
        }
    }
}
