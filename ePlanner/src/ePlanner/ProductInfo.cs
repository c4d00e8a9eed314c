/*
 * Holds one product row, read by FromRow from either ProductInfo itself or the Plan join.
 */
using System;
using System.Data;

namespace ePlanner
{
    /// <summary>
    /// One row of ProductInfo: a part number as one line makes it.
    /// </summary>
    public class ProductInfo
    {
        public ProductInfo(Int16 lineID)
        {
            LineID = lineID;
        }

        public long ID { get; set; }
        public string PartNumber { get; set; }
        public string PartNumberSAP { get; set; }
        public string Setup { get; set; }
        public float CycleTime { get; set; }
        public Int16 LineID { get; set; }

        internal static ProductInfo FromRow(DataRow row, string idColumn)
        {
            // idColumn is ID for ProductInfo's own rows and ProductID in the Plan join, whose ID
            // is the plan's. LineID goes through Convert.ToInt16, which throws on a null or on a
            // value above 32767.
            return new ProductInfo(Convert.ToInt16(row["LineID"]))
            {
                ID = Convert.ToInt64(row[idColumn]),
                PartNumber = Database.ConvertToStr(row["PartNumber"]),
                PartNumberSAP = Database.ConvertToStr(row["PartNumberSAP"]),
                Setup = Database.ConvertToStr(row["Setup"]),
                CycleTime = (float)Database.ConvertToFloat(row["CycleTime"])
            };
        }
    }
}
