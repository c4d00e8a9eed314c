/*
 * Loads one shift row by ID in the constructor.
 */
using System;
using System.Data.SqlClient;

namespace ePlanner
{
    /// <summary>
    /// One row of Shift: its number on the day, the day, and when it starts.
    /// </summary>
    public class Shift
    {
        public Shift(long ID)
        {
            var dt = Utility.GetItemsWithQuery("SELECT ID, ShiftNo, ShiftDate, ShiftStart FROM Shift WHERE ID = @ID", new SqlParameter("ID", ID));
            // With no row, every property keeps its default, ID 0 included, and no exception is
            // raised.
            if (dt.Rows.Count > 0)
            {
                var row = dt.Rows[0];
                this.ID = Convert.ToInt64(row["ID"]);
                ShiftNo = Database.ConvertToInt(row["ShiftNo"]);
                ShiftDate = Database.ConvertToDateTime(row["ShiftDate"]);
                // ShiftStart is set by Utility.InsertShift to 06:00 plus eight hours for each
                // shift after the first, so shift 3 starts at 22:00.
                ShiftDateTime = Database.ConvertToDateTime(row["ShiftStart"]);
            }
        }

        public long ID { get; set; }
        public int ShiftNo { get; set; }
        public DateTime ShiftDate { get; set; }
        public DateTime ShiftDateTime { get; set; }
    }
}
