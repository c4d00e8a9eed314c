/*
 * Builds and shows one shift's production plan as a job-shop graph. Each line of the shift becomes
 * a machine, and each Plan row becomes an operation costing quantity times cycle time, grouped
 * into jobs before CPM timing is computed. The computed graph is kept in Session with a copy taken
 * before AddDisjunctiveEdges runs. DisplayPlan draws each machine as a vertical table in which 5
 * pixels stand for one time unit. The optimize button runs a Hive search on both graphs, redraws
 * the result and writes each operation's order back to the Plan table, while static page methods
 * return product data and queue plan rows.
 */
using ePlanner.BCO;
using ePlanner.JobShop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Services;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;

namespace ePlanner.Menu_items
{
    public class PlanPage : System.Web.UI.Page
    {
        /// <summary>
        /// Set from the query string on first load only; each request gets a new page object, so it
        /// is zero on postbacks.
        /// </summary>
        public long shiftID;
        /// <summary>
        /// Carries the shift ID across postbacks so btnOptimize_Click can rebuild the graph.
        /// </summary>
        protected HiddenField hidShiftID;
        protected HiddenField hidComputedGraph;
        protected HiddenField hidBasicGraph;
        protected Button btnOptimize;
        protected Calendar cal;
        protected PlaceHolder plcLines;
        protected Label lblInfo;
        protected Button btnAddProduct;

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                if (Request.QueryString["ShiftID"] != null)
                {
                    shiftID = Convert.ToInt64(Request.QueryString["ShiftID"]);
                    hidShiftID.Value = Convert.ToString(shiftID);
                    // Both label texts are set in the same request, so only "Plan loaded!" reaches
                    // the browser.
                    lblInfo.Text = "Loading plan...";
                    CreateJobShop(shiftID);
                    lblInfo.Text = "Plan loaded!";
                }
                else
                {
                    // Without a ShiftID the page loads a fixed shift ID and leaves lblInfo
                    // unchanged.
                    CreateJobShop(10133);
                    hidShiftID.Value = Convert.ToString(10133);
                }
            }
        }

        private void CreateJobShop(long shiftID)
        {
            var graph = new Graph();

            //creates data structure from entered jobs and machines
            var productsForShift = new Dictionary<long, List<Plan>>(Utility.GetProductsForShift(shiftID));
            var linesForShift = new List<Line>(Utility.GetLinesForShift(shiftID));
            var jobs = new List<JobShop.Job>();

            var machines = new List<Machine>();

            foreach (var line in linesForShift)
            {
                var machine = new Machine(line.ID, line.Name);
                machines.Add(machine);
                graph.machines.Add(machine);

                // Every line from GetLinesForShift needs a key in productsForShift, or the indexer
                // throws KeyNotFoundException.
                foreach (var plan in productsForShift[line.ID])
                {
                    // The cost is the planned quantity times the cycle time, rounded to a whole
                    // number as the chart draws whole units.
                    var cost = Convert.ToInt32(plan.RelatedProduct.CycleTime * plan.QtyPlanned);

                    // The operation's ID is the Plan row ID, which UpdatePlanInDB later uses as
                    // the row key.
                    var operation = new Operation(plan.ID, plan.RelatedProduct.PartNumber, machine, cost)
                    {
                        PlanID = Convert.ToInt32(plan.ID),
                        Setup = plan.RelatedProduct.Setup,
                        CommentProduction = plan.CommentProduction,
                        QtyPlanned = plan.QtyPlanned,
                        QtyDone = plan.QtyDone
                    };
                    var job = operation.GetJobForOperation(jobs);

                    job.AddOperation(operation);
                    // Jobs already in the list hold at least one operation, so a count of one
                    // marks a job that was just created and must be listed once.
                    if (job.operations.Count == 1)
                    {
                        jobs.Add(job);
                    }
                }
            }
            //adds jobs to graph
            foreach (var job in jobs)
            {
                graph.AddJob(job);
            }
            // Cloning before AddDisjunctiveEdges gives the optimizer a graph with job order only,
            // free of the same-machine links added next.
            var basicGraph = graph.DeepClone();
            //called only once after creating the graph, same-machine operations are noted
            graph.machines.ForEach(m => graph.AddDisjunctiveEdges(m));

            //calculates the shortest plan using CPM Critical Path Method algorithm
            graph.ComputeCPM();
            graph.WriteGraph();
            graph.WriteCriticalPath();

            foreach (var machine in graph.machines)
            {
                graph.WriteMachineOperations(machine);
            }
            // Both graphs are kept in Session for btnOptimize_Click, which builds them again if
            // the session has expired.
            Session["BasicGraph"] = basicGraph;
            Session["ComputedGraph"] = graph;
            DisplayPlan(graph);
        }

        public void DisplayPlan(Graph graph)
        {
            // One time unit is drawn as 5 pixels in the timer and in every machine column.
            int scaleFactor = 5;
            Panel panel = new Panel();
            Table timer = new Table();
            panel.Controls.Add(timer);
            timer.CssClass = "productionTimeHeader";
            var headerRow = new TableHeaderRow();
            var headerCell = new TableHeaderCell();
            headerCell.Text = String.Format("<h5>Timer</h5>");
            headerRow.Cells.Add(headerCell);
            timer.Rows.Add(headerRow);

            // Only every tenth row is added, each 10 × 5 = 50 px high, so labels fall on 0, 10, 20
            // units; for MakeSpan 42 the loop runs to 56 and adds rows 0 to 50.
            for (int i = 0; i < graph.MakeSpan + 15; i++)
            {
                var draw = new TableRow();
                draw.CssClass = "tblOsaY";
                draw.Height = Unit.Parse(10 * scaleFactor + "px");

                draw.Controls.Add(new TableCell
                {
                    Text = String.Format("<strong>{0}</strong>", i),
                    CssClass = "tdStartTime bigger right"
                });

                if (i % 10 == 0)
                {
                    timer.Rows.Add(draw);
                }
            }
            plcLines.Controls.Add(panel);
            foreach (var machine in graph.machines)
            {
                var panelLine = new Panel();
                Table line = new Table();
                panelLine.Controls.Add(line);
                line.CssClass = "line";

                var rowHeader = new TableHeaderRow();
                var lineHeaderCell = new TableHeaderCell();
                lineHeaderCell.Text = String.Format("<h5>{0}</h5>", HttpUtility.HtmlEncode(machine.Name));
                rowHeader.Cells.Add(lineHeaderCell);
                line.Rows.Add(rowHeader);

                // Counts consecutive idle pixels since the last operation and becomes the height
                // of the next pause row.
                var lastFinishing = 0;

                // Walks the column pixel by pixel from 0 to MakeSpan × 5 − 1, so idle time after a
                // line's last operation is never drawn.
                for (int i = 0; i < graph.MakeSpan * scaleFactor; i++)
                {
                    var found = false;
                    // A pause row is built at every pixel but added only when an operation starts
                    // after idle pixels.
                    var pauseRow = new TableRow();
                    var pauseCell = new TableCell();
                    pauseCell.Text = String.Format("<small>Pause<small>");
                    pauseCell.CssClass = "tdPause";
                    pauseRow.BorderStyle = BorderStyle.Solid;
                    pauseRow.BorderColor = System.Drawing.Color.Gray;
                    pauseRow.BorderWidth = Unit.Parse("1px");
                    pauseRow.Height = Unit.Parse(lastFinishing + "px");

                    pauseRow.Cells.Add(pauseCell);

                    for (int j = 0; j < machine.operations.Count; j++)
                    {
                        var operation = machine.operations[j];

                        // Trace for A (Est 0, Eet 10) and B (Est 14): A starts at pixel 0, pixels
                        // 1–49 are inside A, 50–69 are idle, and at 70 a 20 px pause is added
                        // before B.
                        if (operation.Est * scaleFactor == i)
                        {
                            if (pauseRow.Height.Value > 0)
                            {
                                line.Rows.Add(pauseRow);
                                lastFinishing = 0;
                            }

                            var productRow = new TableRow();
                            // Exposes the Plan row ID on the rendered row.
                            productRow.Attributes.Add("planID", operation.ID.ToString());
                            productRow.CssClass = "plannedProduct";
                            var productCell = new TableCell();
                            var productTable = new Table();
                            productTable.CssClass = "tblPlannedProduct";
                            // The control ID uses PlanID, the Plan ID converted to int.
                            productTable.ID = String.Format("PlanID-{0}", operation.PlanID);

                            var r_time_st = new TableRow();
                            r_time_st.Controls.Add(new TableCell
                            {
                                Text = String.Format("<strong>{0}</strong>", operation.Est),
                                CssClass = "tdStartTime bigger"
                            });
                            productTable.Controls.Add(r_time_st);

                            var detailRow = new TableRow();
                            detailRow.Controls.Add(new TableCell
                            {
                                CssClass = "tdDetail",
                                Text = string.Format("<img src='/Images/circle_detail.png'/><h4>{0}<br/><small>{1}</small></h4>", HttpUtility.HtmlEncode(operation.Name), HttpUtility.HtmlEncode(operation.Setup))
                            });
                            productTable.Controls.Add(detailRow);

                            var r_time_end = new TableRow();
                            r_time_end.Controls.Add(new TableCell
                            {
                                Text = String.Format("<strong>{0}</strong>", operation.Eet),
                                CssClass = "tdEndTime bigger"
                            });
                            productTable.Controls.Add(r_time_end);

                            productCell.Controls.Add(productTable);

                            productRow.BorderStyle = BorderStyle.Solid;
                            productRow.BorderColor = System.Drawing.Color.Gray;
                            productRow.BorderWidth = Unit.Parse("1px");
                            var cost = Convert.ToInt32(operation.Cost);
                            // The height is cost × 5 px, so an operation costing 50 is 250 px
                            // tall.
                            productCell.Height = Unit.Parse((cost * scaleFactor) + "px");

                            productRow.Cells.Add(productCell);

                            line.Rows.Add(productRow);

                            found = true;
                            // Stops at the first operation that starts here, so two operations
                            // starting on the same pixel draw only one.
                            break;
                        }
                        else if (operation.Est * scaleFactor < i && operation.Eet * scaleFactor > i)
                        {
                            lastFinishing = 0;
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        lastFinishing++;
                    }
                }
                plcLines.Controls.Add(panelLine);
            }
        }

        public Graph OptimizePlan(Graph computedPlan, Graph basicGraph)
        {
            int nrEmployees = 20; //numarul de agenti
            int maxTrialsPerEmployee = 4;
            int maxRecruits = 10; //numarul de agenti noi
            int maxK = 6;
            int maxGlobalIter = 20;
            int maxLocalIter = 20;
            // Hive gets the search settings and both graphs, and after Solve its bestMemoryMatrix
            // is returned as the optimized graph.
            Hive hive = new Hive(nrEmployees, maxTrialsPerEmployee, maxRecruits, maxK, maxGlobalIter, maxLocalIter, computedPlan, basicGraph);
            // Console output does not reach the rendered page.
            Console.WriteLine("\nInitial random hive");
            Console.WriteLine(hive.ToString());
            bool doHeuristics = true;
            hive.Solve(doHeuristics);
            return hive.bestMemoryMatrix;
        }

        protected void btnOptimize_Click(object sender, EventArgs e)
        {
            if (Session["ComputedGraph"] == null)
            {
                // After the session expires, CreateJobShop stores both graphs again but also draws
                // the unoptimized plan, which Clear removes so only the optimized plan shows.
                CreateJobShop(Convert.ToInt64(hidShiftID.Value));
                plcLines.Controls.Clear();
            }
            var basicGraph = (Graph)Session["BasicGraph"];
            var computedGraph = (Graph)Session["ComputedGraph"];
            // The graphs are used as stored in Session, and the optimized result is not stored
            // back here.
            var optimizedPlan = OptimizePlan(computedGraph, basicGraph);
            DisplayPlan(optimizedPlan);
            UpdatePlanInDB(optimizedPlan);
        }

        private void UpdatePlanInDB(Graph plan)
        {
            // Only [Order] is updated, taken from OrderInMachine; PlanBegin and PlanEnd keep their
            // values, and each update uses its own Database instance.
            foreach (Operation op in plan.operations)
            {
                var query = "UPDATE [Plan] SET [Order]=@Order WHERE ID=@ID";
                var id = new System.Data.SqlClient.SqlParameter("ID", op.ID);
                var or = new System.Data.SqlClient.SqlParameter("Order", op.OrderInMachine);
                var parameters = new[]{
                                id,or
                            };
                using (var db = new Database())
                {
                    db.Update(query, parameters);
                }
            }
        }

        [System.Web.Services.WebMethod]
        public static string GetProductInfo(string ID)
        {

            // The ID is passed to the Plan constructor as the string received.
            var plan = new Plan(ID);
            var json = new JavaScriptSerializer().Serialize(plan);
            return json;

        }
        [System.Web.Services.WebMethod]
        public static string GetProducts()
        {
            // DISTINCT merges products made on several lines into one part number, and the JSON is
            // a sorted array of strings.
            var query = @"
                SELECT DISTINCT
                    ProductInfo.PartNumber
                FROM
                    ProductInfo
                ORDER BY ProductInfo.PartNumber";
            var dt = Utility.GetItemsWithQuery(query);

            List<string> data = new List<string>();
            foreach (DataRow row in dt.Rows)
            {
                var partNumber = Convert.ToString(row["PartNumber"]);
                data.Add(partNumber);
            }

            var json = new JavaScriptSerializer().Serialize(data);
            return json;

        }

        [System.Web.Services.WebMethod]
        public static string AddProductToQueue(string qtyPlanned, string partNumber)
        {
            Dictionary<string, string> data = new Dictionary<string, string>();

            var prodInfo = new List<ProductInfo>(Utility.GetSameProducts(partNumber));
            foreach (var prod in prodInfo)
            {
                // The new row's order is one past the last order on the product's line.
                var order = Utility.OrderOfLastProductInLine(prod.LineID);
                // These rows get no ShiftID, PlanBegin or PlanEnd values, unlike the rows inserted
                // by AddProductToShift.
                var query = @"INSERT INTO [Plan] (ProductID
                           ,QtyPlanned
                           ,QtyDone
                           ,StatusID
                           ,CommentPlanner
                           ,CommentProduction
                           ,[Order])
                     VALUES	(@ProductID,@QtyPlanned,@QtyDone,@Status,@CommentPlanner,@CommentProduction,@Order)
                ";
                var pr = new System.Data.SqlClient.SqlParameter("ProductID", prod.ID);
                var qp = new System.Data.SqlClient.SqlParameter("QtyPlanned", qtyPlanned);
                var qd = new System.Data.SqlClient.SqlParameter("QtyDone", "0");
                var st = new System.Data.SqlClient.SqlParameter("Status", "1");
                var cp = new System.Data.SqlClient.SqlParameter("CommentPlanner", "comment planner");
                var cprod = new System.Data.SqlClient.SqlParameter("CommentProduction", "comment production");
                var or = new System.Data.SqlClient.SqlParameter("Order", order + 1);


                var parameters = new[]{
                                pr,
                                qp,
                                qd,
                                st,
                                cp,
                                cprod,
                                or
                            };
                using (var db = new Database())
                {
                    db.Insert(query, parameters);
                }

            }
            // The reply is the same fixed object on every call.
            data.Add("test", "test2");
            var json = new JavaScriptSerializer().Serialize(data);
            return json;

        }

        [System.Web.Services.WebMethod]
        public static string ChangeOrder(int productID)
        {
            return "t";

        }
    }
}
