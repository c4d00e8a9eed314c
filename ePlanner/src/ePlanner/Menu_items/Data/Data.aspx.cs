/*
 * Serves a page that works on one shift, and static page methods return JSON for it. On first load
 * the page copies the ShiftID query value into a hidden field and starts the client's loadData
 * script. GetShift finds or creates the shifts of a date, and GetShiftDate returns one shift.
 * getProductsForShift and getAvailableProducts split products into those with a Plan row in the
 * shift and those without, and group each set by part number. AddProductToShift and
 * RemoveProductFromShift add or delete Plan rows for every product sharing a part number, so a
 * part made on several lines moves as one unit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Services;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace ePlanner.Menu_items.Data
{
    public class Data : System.Web.UI.Page
    {
        /// <summary>
        /// Carries the shift ID from the query string to the browser, and keeps it across postbacks
        /// through the posted form.
        /// </summary>
        protected HiddenField hidShiftID;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Only the first request copies the query value, because on postback the hidden field
            // already holds it.
            if (!IsPostBack)
            {
                if (Request.QueryString["ShiftID"] != null)
                {
                    var shiftID = Request.QueryString["ShiftID"];
                    // The value is copied as text without parsing, so a non-numeric ID reaches the
                    // client unchanged.
                    hidShiftID.Value = shiftID;
                    // Without a ShiftID in the query string, loadData is not started from here.
                    Page.ClientScript.RegisterStartupScript(GetType(), "loadData", "loadData();", true);
                }
            }
        }

        [System.Web.Services.WebMethod]
        public static string GetShift(string date)
        {

            // Convert.ToDateTime parses with the server's current culture, so the client must send
            // the date in a format that culture accepts.
            var shiftDate = Convert.ToDateTime(date);
            var query = @"
                SELECT ID, ShiftNo
                FROM
                    Shift
                WHERE ShiftDate=@shiftDate";
            var dt = Utility.GetItemsWithQuery(query, new System.Data.SqlClient.SqlParameter("shiftDate", shiftDate));
            // Maps ShiftNo (column 1) to ID (column 0) as strings; ToDictionary throws if two
            // shifts of the date share a ShiftNo.
            var data = dt.AsEnumerable().ToDictionary(row => Convert.ToString(row[1]), row => Convert.ToString(row[0]));
            string json = string.Empty;
            if (data.Count > 0)
            {
                // Gives an object keyed by shift number, for example {"1":"15"} for shift 1 with
                // ID 15.
                json = new JavaScriptSerializer().Serialize(data);
            }
            else
            {
                // With no shift on the date, InsertShift creates them and the method calls itself,
                // returning once the same query finds the inserted rows.
                Utility.InsertShift(shiftDate);
                json = Data.GetShift(date);
            }

            return json;
        }

        [System.Web.Services.WebMethod]
        public static string getProductsForShift(string shiftId)
        {
            // Convert.ToInt32 throws on a shift ID that is not a number.
            var id = Convert.ToInt32(shiftId);
            // The join returns one row per Plan row of the shift, so a product planned twice in
            // the shift appears twice.
            var query = @"SELECT  ProductInfo.ID,
                    ProductInfo.PartNumber,ProductInfo.PartNumberSAP,
                    ProductInfo.LineID,
                    ProductInfo.CycleTime,
                    ProductInfo.Setup
            FROM ProductInfo JOIN [Plan] ON [Plan].ProductID = ProductInfo.ID 
            WHERE [Plan].ShiftID = @shiftId ";
            var dt = Utility.GetItemsWithQuery(query, new System.Data.SqlClient.SqlParameter("shiftId", id));
            List<Job> plannedJobs = new List<Job>();
            // partNumbers runs parallel to plannedJobs: index n in one names the job at index n in
            // the other, which the IndexOf lookups depend on.
            List<string> partNumbers = new List<string>();
            foreach (DataRow row in dt.Rows)
            {
                // A NULL column makes these conversions throw: Convert.ToInt16 rejects DBNull, and
                // Convert.ToString gives an empty string that long.Parse and float.Parse reject.
                var prod = new ProductInfo(Convert.ToInt16(row["LineID"]))
                {
                    ID = long.Parse(Convert.ToString(row["ID"])),
                    PartNumber = Convert.ToString(row["PartNumber"]),
                    PartNumberSAP = Convert.ToString(row["PartNumberSAP"]),
                    Setup = Convert.ToString(row["Setup"]),
                    CycleTime = float.Parse(Convert.ToString(row["CycleTime"])),
                    LineID = Convert.ToInt16(row["LineID"]),
                };
                if (!partNumbers.Contains(prod.PartNumber))
                {
                    Job newJob = new Job
                    {
                        PartNumber = prod.PartNumber,
                        PartNumberSAP = prod.PartNumberSAP,
                        RelatedProducts = new List<ProductInfo> { prod },
                        NoSubProducts = 1
                    };
                    plannedJobs.Add(newJob);
                    partNumbers.Add(prod.PartNumber);
                }
                else
                {
                    // Duplicates are added to the job found by part number, as the query has no
                    // ORDER BY to keep rows with the same part number together.
                    plannedJobs[partNumbers.IndexOf(prod.PartNumber)].NoSubProducts += 1;
                    plannedJobs[partNumbers.IndexOf(prod.PartNumber)].RelatedProducts.Add(prod);
                }

            }
            var json = new JavaScriptSerializer().Serialize(plannedJobs);
            return json;
        }

        [System.Web.Services.WebMethod]
        public static string getAvailableProducts(string shiftId)
        {
            var id = Convert.ToInt32(shiftId);
            // Lists each product with no Plan row in this shift; products planned only in other
            // shifts still appear.
            var query = @"SELECT ProductInfo.PartNumber,ProductInfo.PartNumberSAP,ProductInfo.ID,
                    ProductInfo.LineID,
                    ProductInfo.CycleTime,
                    ProductInfo.Setup
            FROM ProductInfo
            WHERE  ProductInfo.ID NOT IN (
SELECT ProductInfo.ID  FROM ProductInfo JOIN [Plan] ON [Plan].ProductID = ProductInfo.ID 
            WHERE  [Plan].ShiftID = @shiftId)";
            var dt = Utility.GetItemsWithQuery(query, new System.Data.SqlClient.SqlParameter("shiftId", id));
            List<Job> plannedJobs = new List<Job>();
            List<string> partNumbers = new List<string>();
            foreach (DataRow row in dt.Rows)
            {
                var prod = new ProductInfo(Convert.ToInt16(row["LineID"]))
                {
                    ID = long.Parse(Convert.ToString(row["ID"])),
                    PartNumber = Convert.ToString(row["PartNumber"]),
                    PartNumberSAP = Convert.ToString(row["PartNumberSAP"]),
                    Setup = Convert.ToString(row["Setup"]),
                    CycleTime = float.Parse(Convert.ToString(row["CycleTime"])),
                    LineID = Convert.ToInt16(row["LineID"]),
                };
                if (!partNumbers.Contains(prod.PartNumber))
                {
                    Job newJob = new Job
                    {
                        PartNumber = prod.PartNumber,
                        PartNumberSAP = prod.PartNumberSAP,
                        RelatedProducts = new List<ProductInfo> { prod },
                        NoSubProducts = 1
                    };
                    plannedJobs.Add(newJob);
                    partNumbers.Add(prod.PartNumber);
                }
                else
                {
                    // Same parallel-list grouping as getProductsForShift, so same part numbers
                    // need not arrive next to each other.
                    plannedJobs[partNumbers.IndexOf(prod.PartNumber)].NoSubProducts += 1;
                    plannedJobs[partNumbers.IndexOf(prod.PartNumber)].RelatedProducts.Add(prod);
                }

            }
            var json = new JavaScriptSerializer().Serialize(plannedJobs);
            return json;
        }

        [System.Web.Services.WebMethod]
        public static string AddProductToShift(string qtyPlanned, string partNumber, string shiftID)
        {
            Dictionary<string, string> data = new Dictionary<string, string>();

            // GetSameProducts gives every product row sharing the part number, and each gets its
            // own Plan row with the same quantity.
            var prodInfo = new List<ProductInfo>(Utility.GetSameProducts(partNumber));
            foreach (var prod in prodInfo)
            {

                // Looks up the last plan on this product's line in the shift before inserting, so
                // each line's chain is extended separately.
                var lastPlan = Utility.GetLastPlanProduct(prod.LineID, Convert.ToInt64(shiftID));
                var shift = new Shift(Convert.ToInt64(shiftID));
                var query = @"INSERT INTO [Plan] (ProductID
                           ,QtyPlanned
                           ,QtyDone
                           ,StatusID
                           ,CommentPlanner
                           ,CommentProduction
                           ,[Order],
                            PlanBegin,
                            PlanEnd,
                            ShiftID)
                     VALUES	(@ProductID,@QtyPlanned,@QtyDone,@Status,@CommentPlanner,@CommentProduction,@Order,@PlanBegin, @PlanEnd, @ShiftID)
                ";
                var pr = new System.Data.SqlClient.SqlParameter("ProductID", prod.ID);
                var qp = new System.Data.SqlClient.SqlParameter("QtyPlanned", qtyPlanned);
                var qd = new System.Data.SqlClient.SqlParameter("QtyDone", "0");
                var st = new System.Data.SqlClient.SqlParameter("Status", "1");
                var cp = new System.Data.SqlClient.SqlParameter("CommentPlanner", "comment planner");
                var cprod = new System.Data.SqlClient.SqlParameter("CommentProduction", "comment production");
                var sIDParam = new System.Data.SqlClient.SqlParameter("ShiftID", shiftID);
                DateTime planBegin = shift.ShiftDateTime;
                var order = 0;
                // The first plan on a line in the shift starts at the shift's start time with
                // order 1, and later ones follow that line's last plan with its order plus one.
                if (lastPlan.ID > 0)
                {
                    order = lastPlan.Order;
                    // Starting one second after the previous end keeps consecutive plans on a line
                    // from sharing a timestamp.
                    planBegin = lastPlan.PlanEnd.AddSeconds(1);
                }
                // Duration in seconds is quantity × cycle time: 100 pieces at 2.5 s starting
                // 08:00:00 end at 08:04:10, and the next plan added starts at 08:04:11.
                DateTime planEnd = planBegin.AddSeconds(Convert.ToDouble(qtyPlanned) * prod.CycleTime);
                var pB = new System.Data.SqlClient.SqlParameter("PlanBegin", planBegin);
                var pE = new System.Data.SqlClient.SqlParameter("PlanEnd", planEnd);
                var or = new System.Data.SqlClient.SqlParameter("Order", order + 1);


                var parameters = new[]{
                                pr,
                                qp,
                                qd,
                                st,
                                cp,
                                cprod,
                                or,
                                pB,
                                pE,
                                sIDParam
                            };
                // Each product's insert uses its own Database instance, disposed right after.
                using (var db = new Database())
                {
                    db.Insert(query, parameters);
                }

            }
            // The reply is the same fixed object on every call and reports nothing about the
            // inserted rows.
            data.Add("test", "test2");
            var json = new JavaScriptSerializer().Serialize(data);
            return json;
        }

        [System.Web.Services.WebMethod]
        public static string RemoveProductFromShift(string partNumber, string shiftID)
        {
            Dictionary<string, string> data = new Dictionary<string, string>();
            var prodInfo = new List<ProductInfo>(Utility.GetSameProducts(partNumber));
            foreach (var prod in prodInfo)
            {

                // Removes every Plan row of the shift for each product with the part number; the
                // shift's other plans keep their Order, PlanBegin and PlanEnd.
                var query =
                    "DELETE FROM [Plan] WHERE ShiftID = @ShiftID AND ProductID = @ProductID ";
                var prodIdParam = new System.Data.SqlClient.SqlParameter("ProductID", prod.ID);
                var shiftIdParam = new System.Data.SqlClient.SqlParameter("ShiftID", shiftID);
                var parameters = new[]{
                                prodIdParam,shiftIdParam
                            };
                using (var db = new Database())
                {
                    db.Update(query, parameters);
                }


            }
            data.Add("test", "test2");
            var json = new JavaScriptSerializer().Serialize(data);
            return json;
        }

        [System.Web.Services.WebMethod]
        public static string GetShiftDate(string parShiftID)
        {
            // A null or empty ID returns an empty string instead of JSON, which callers must
            // handle.
            if (String.IsNullOrEmpty(parShiftID)) return "";
            var shiftID = Convert.ToInt64(parShiftID);
            var shift = new Shift(shiftID);
            // Serializes the public properties of the Shift built from the ID.
            var json = new JavaScriptSerializer().Serialize(shift);

            return json;
        }
    }
}
