/*
 * Backs a products page whose load handler is empty, using two static page methods that return
 * JSON. GetProducts groups every product by part number into Job objects that list the product row
 * for each line. GetLines returns all lines ordered by ID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace ePlanner.Menu_items.Product
{
    public class Products : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }

        [System.Web.Services.WebMethod]
        public static string GetProducts()
        {
            // ORDER BY PartNumber is needed because the grouping below adds a repeated part number
            // to the last job, so same part numbers must arrive together.
            var query = @"
                SELECT *
                FROM
                    ProductInfo
                ORDER BY PartNumber, LineID";
            var dt = Utility.GetItemsWithQuery(query);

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
                    plannedJobs[plannedJobs.Count - 1].NoSubProducts += 1;
                    plannedJobs[plannedJobs.Count - 1].RelatedProducts.Add(prod);
                }

            }
            var json = new JavaScriptSerializer().Serialize(plannedJobs);
            return json;

        }

        [System.Web.Services.WebMethod]
        public static string GetLines()
        {
            var query = @"
                SELECT *
                FROM
                    Line
                ORDER BY ID";
            var dt = Utility.GetItemsWithQuery(query);

            List<Line> data = new List<Line>();
            foreach (DataRow row in dt.Rows)
            {
                // A NULL Status makes Convert.ToBoolean throw, and a NULL ID makes long.Parse
                // reject the empty string.
                var line = new Line
                {
                    ID = long.Parse(Convert.ToString(row["ID"])),
                    Name = Convert.ToString(row["Name"]),
                    Type = Convert.ToString(row["Type"]),
                    Status = Convert.ToBoolean(row["Status"])
                };
                data.Add(line);
            }

            var json = new JavaScriptSerializer().Serialize(data);
            return json;

        }
    }
}
