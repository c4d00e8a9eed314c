/*
 * Calls the static web methods of the Data, PlanPage and Products pages with string arguments and
 * reads the JSON they return through JavaScriptSerializer. Plan rows are then read back straight
 * from [Plan] through Utility.GetItemsWithQuery. Tests that write plans first take a random date
 * from NewShifts, so the shifts they fill are their own. The checks rely on the seeded part
 * numbers A100, B200 and C300 and on the lines each one runs on.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Web.Script.Serialization;
using ePlanner.Menu_items;
using ePlanner.Menu_items.Product;
using Xunit;
using DataPage = ePlanner.Menu_items.Data.Data;

namespace ePlanner.Tests
{
    /// <summary>
    /// The pages' web methods, called as the pages' scripts call them, over the starting data.
    /// </summary>
    public class PageMethodTests
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// A date no other test uses; GetShift gives its shifts, by number.
        /// </summary>
        internal static Dictionary<string, string> NewShifts(out DateTime date)
        {
            // The offset is drawn from a generator seeded by a new GUID, so tests started at the
            // same moment still draw different dates.
            date = new DateTime(2200, 1, 1).AddDays(new Random(Guid.NewGuid().GetHashCode()).Next(1000000));
            // GetShift takes the date as yyyy-MM-dd and returns an object mapping shift number to
            // shift ID, both as strings.
            return Json.Deserialize<Dictionary<string, string>>(DataPage.GetShift(date.ToString("yyyy-MM-dd")));
        }

        private static List<Dictionary<string, object>> Plans(string shiftID)
        {
            // Sorting by line and then by order makes the rows comparable position by position.
            var dt = Utility.GetItemsWithQuery(@"SELECT ProductInfo.PartNumber, ProductInfo.LineID, [Plan].[Order], [Plan].PlanBegin, [Plan].PlanEnd
                FROM [Plan] JOIN ProductInfo ON ProductInfo.ID = [Plan].ProductID WHERE [Plan].ShiftID = @ShiftID ORDER BY ProductInfo.LineID, [Plan].[Order]",
                new SqlParameter("ShiftID", Convert.ToInt64(shiftID)));
            // Turns each row into a column-name-to-value dictionary, so rows compare like the
            // deserialized JSON.
            return dt.Rows.Cast<System.Data.DataRow>().Select(r => dt.Columns.Cast<System.Data.DataColumn>().ToDictionary(c => c.ColumnName, c => r[c])).ToList();
        }

        private static List<Dictionary<string, object>> Jobs(string json)
        {
            return Json.Deserialize<List<Dictionary<string, object>>>(json);
        }

        [Fact]
        public void A_date_gets_three_shifts_once_and_each_gives_its_date()
        {
            DateTime date;
            var shifts = NewShifts(out date);
            Assert.Equal(new[] { "1", "2", "3" }, shifts.Keys);
            // Asking again for the same date returns the same IDs, so shifts are created only once
            // per date.
            Assert.Equal(shifts, Json.Deserialize<Dictionary<string, string>>(DataPage.GetShift(date.ToString("yyyy-MM-dd"))));

            var shift = Json.Deserialize<Dictionary<string, object>>(DataPage.GetShiftDate(shifts["2"]));
            // The serializer returns the time in UTC; converted back to local time, shift 2 starts
            // 14 hours after midnight.
            Assert.Equal(date.AddHours(14), ((DateTime)shift["ShiftDateTime"]).ToLocalTime());
            Assert.Equal("", DataPage.GetShiftDate(""));
            // An empty shift ID gives an empty string, but an empty date cannot be parsed and
            // throws.
            Assert.Throws<FormatException>(() => DataPage.GetShift(""));
        }

        [Fact]
        public void Products_are_added_to_a_shift_line_by_line_and_removed()
        {
            DateTime date;
            var shifts = NewShifts(out date);
            var shiftID = shifts["1"];
            DataPage.AddProductToShift("3", "A100", shiftID);
            DataPage.AddProductToShift("2", "B200", shiftID);

            // A100 takes 10 s a piece on line 1 and 1 s on line 2; B200 1 s and 10 s.
            var start = date.AddHours(6);
            var plans = Plans(shiftID);
            Assert.Equal(new[] { "A100", "B200", "A100", "B200" }, plans.Select(p => p["PartNumber"]));
            Assert.Equal(new object[] { 1, 2, 1, 2 }, plans.Select(p => p["Order"]));
            Assert.Equal(new object[] { start, start.AddSeconds(31), start, start.AddSeconds(4) }, plans.Select(p => p["PlanBegin"]));
            Assert.Equal(new object[] { start.AddSeconds(30), start.AddSeconds(33), start.AddSeconds(3), start.AddSeconds(24) }, plans.Select(p => p["PlanEnd"]));

            var planned = Jobs(DataPage.getProductsForShift(shiftID));
            Assert.Equal(new[] { "A100", "B200" }, planned.Select(j => j["PartNumber"]).OrderBy(p => p));
            // NoSubProducts counts the lines a part number runs on, 2 for both.
            Assert.All(planned, job => Assert.Equal(2, job["NoSubProducts"]));
            // C300, planned in the two other shifts, is still one product on one line; rows of
            // one part number that come apart are still grouped under it.
            DataPage.AddProductToShift("1", "C300", shifts["2"]);
            DataPage.AddProductToShift("1", "C300", shifts["3"]);
            var available = Jobs(DataPage.getAvailableProducts(shiftID));
            Assert.Equal(new[] { "C300" }, available.Select(j => j["PartNumber"]));
            Assert.Equal(1, available[0]["NoSubProducts"]);
            using (var db = new Database())
            {
                foreach (var productID in new[] { 1, 3, 2 })
                {
                    db.Insert("INSERT INTO [Plan] (ProductID, QtyPlanned, QtyDone, StatusID, [Order], ShiftID) VALUES (@ProductID, 1, 0, 1, 1, @ShiftID)",
                        new[] { new SqlParameter("ProductID", productID), new SqlParameter("ShiftID", Convert.ToInt64(shifts["2"])) });
                }
            }
            var grouped = Jobs(DataPage.getProductsForShift(shifts["2"]));
            // The inserted rows and C300 make three groups, with 1, 2 and 1 rows.
            Assert.Equal(new object[] { 1, 2, 1 }, grouped.Select(j => j["NoSubProducts"]));

            // "many" is not a number, so the quantity cannot be parsed.
            Assert.Throws<FormatException>(() => DataPage.AddProductToShift("many", "C300", shiftID));
            // Removing A100 deletes its rows on both lines, leaving the two B200 rows.
            DataPage.RemoveProductFromShift("A100", shiftID);
            Assert.Equal(new[] { "B200", "B200" }, Plans(shiftID).Select(p => p["PartNumber"]));
        }

        [Fact]
        public void The_plan_page_lists_part_numbers_queues_one_and_describes_a_plan()
        {
            Assert.Equal(new[] { "A100", "B200", "C300" }, Json.Deserialize<List<string>>(PlanPage.GetProducts()));

            var lastOrder = Utility.OrderOfLastProductInLine(3);
            PlanPage.AddProductToQueue("5", "C300");
            var queued = Utility.GetItemsWithQuery(@"SELECT [Plan].ID, [Plan].QtyPlanned FROM [Plan] JOIN ProductInfo ON ProductInfo.ID = [Plan].ProductID
                WHERE ProductInfo.LineID = 3 AND [Plan].[Order] = @Order", new SqlParameter("Order", lastOrder + 1));
            Assert.Equal(1, queued.Rows.Count);
            // The queued row carries the quantity passed to AddProductToQueue.
            Assert.Equal(5, queued.Rows[0]["QtyPlanned"]);

            // GetProductInfo takes the plan ID as a string and nests the product under
            // RelatedProduct.
            var plan = Json.Deserialize<Dictionary<string, object>>(PlanPage.GetProductInfo(queued.Rows[0]["ID"].ToString()));
            Assert.Equal(lastOrder + 1, plan["Order"]);
            Assert.Equal("C300", ((Dictionary<string, object>)plan["RelatedProduct"])["PartNumber"]);
        }

        [Fact]
        public void The_products_page_groups_products_by_part_number_and_lists_lines()
        {
            var products = Jobs(Products.GetProducts());
            Assert.Equal(new[] { "A100", "B200", "C300" }, products.Select(j => j["PartNumber"]));
            // JavaScriptSerializer turns nested JSON arrays into ArrayList when the target is
            // object, so the cast is needed.
            var lineIDs = ((System.Collections.ArrayList)products[0]["RelatedProducts"]).Cast<Dictionary<string, object>>().Select(p => p["LineID"]);
            Assert.Equal(new object[] { 1, 2 }, lineIDs);
            Assert.Equal(2, products[0]["NoSubProducts"]);

            var lines = Json.Deserialize<List<Line>>(Products.GetLines());
            // Four lines come back; only the last has Status false.
            Assert.Equal(new[] { true, true, true, false }, lines.Select(l => l.Status));
        }
    }
}
