/*
 * Maps a row of SelectSql, a plan joined to its product, onto a Plan; the string constructor and
 * FromRow both go through Fill.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace ePlanner
{
    /// <summary>
    /// One row of [Plan] with the product it makes.
    /// </summary>
    public class Plan
    {
        /// <summary>
        /// Callers append WHERE and ORDER BY clauses, which the trailing space separates; every
        /// such query keeps the columns that Fill and ProductInfo.FromRow read.
        /// </summary>
        internal const string SelectSql = @"SELECT [Plan].ID, [Plan].ProductID, [Plan].QtyPlanned, [Plan].QtyDone,
                [Plan].CommentProduction, [Plan].[Order], [Plan].PlanEnd,
                ProductInfo.PartNumber, ProductInfo.PartNumberSAP, ProductInfo.LineID, ProductInfo.CycleTime, ProductInfo.Setup
            FROM [Plan] JOIN ProductInfo ON ProductInfo.ID = [Plan].ProductID ";

        public Plan()
        {
        }

        public Plan(string ID)
        {
            // A non-numeric ID throws from Convert.ToInt64; an ID with no row leaves ID 0 and
            // RelatedProduct null.
            var dt = Utility.GetItemsWithQuery(SelectSql + "WHERE [Plan].ID = @ID", new SqlParameter("ID", Convert.ToInt64(ID)));
            if (dt.Rows.Count > 0)
            {
                Fill(dt.Rows[0]);
            }
        }

        public long ID { get; set; }
        public ProductInfo RelatedProduct { get; set; }
        public int QtyPlanned { get; set; }
        public int QtyDone { get; set; }
        public string CommentProduction { get; set; }
        public int Order { get; set; }
        public DateTime PlanEnd { get; set; }

        internal static Plan FromRow(DataRow row)
        {
            var plan = new Plan();
            plan.Fill(row);
            return plan;
        }

        private void Fill(DataRow row)
        {
            ID = Convert.ToInt64(row["ID"]);
            // The product's ID comes from ProductID, since the row's ID column is the plan's.
            RelatedProduct = ProductInfo.FromRow(row, "ProductID");
            QtyPlanned = Database.ConvertToInt(row["QtyPlanned"]);
            QtyDone = Database.ConvertToInt(row["QtyDone"]);
            CommentProduction = Database.ConvertToStr(row["CommentProduction"]);
            Order = Database.ConvertToInt(row["Order"]);
            PlanEnd = Database.ConvertToDateTime(row["PlanEnd"]);
        }
    }
}
