/*
 * A node of the job shop graph: one planned run on a machine, with its cost, plan data, links to
 * the operations before and after it, and the earliest and latest start and end times set by the
 * CPM passes.
 */
using System;
using System.Collections.Generic;

namespace ePlanner.JobShop
{
    /// <summary>
    /// One plan on one machine: a node of the job shop graph, with its CPM times.
    /// </summary>
    [Serializable]
    public class Operation
    {
        /// <summary>
        /// The operation takes its place at the end of the machine's operations.
        /// </summary>
        public Operation(long id, string name, Machine machine, int cost)
        {
            ID = id;
            Name = name;
            Machine = machine;
            Cost = cost;
            if (machine != null)
            {
                // Creating an operation appends it to its machine's list, so creation order is the
                // machine's first order; start and stop pass no machine.
                machine.operations.Add(this);
            }
        }

        public long ID { get; set; }
        public string Name { get; set; }
        public Machine Machine { get; set; }
        public float Cost { get; set; }
        public int PlanID { get; set; }
        public string Setup { get; set; }
        public string CommentProduction { get; set; }
        public int QtyPlanned { get; set; }
        public int QtyDone { get; set; }
        public float Est { get; set; }
        public float Eet { get; set; }
        public float Lst { get; set; }
        /// <summary>
        /// WalkListAback reads -1 here as not yet set, while the default is 0.
        /// </summary>
        public float Let { get; set; }
        public bool IsCritical { get; set; }
        public bool IsStart { get; set; }
        public bool IsStop { get; set; }
        public int OrderInMachine { get; set; }
        public List<Operation> Pred = new List<Operation>();
        public List<Operation> Succ = new List<Operation>();

        public string GetDetailInfo()
        {
            // Start and stop have no machine and show as "-".
            return String.Format("{0} {1} on {2}: cost {3}, Est {4}, Eet {5}, Lst {6}, Let {7}{8}", ID, Name,
                Machine == null ? "-" : Machine.Name, Cost, Est, Eet, Lst, Let, IsCritical ? ", critical" : "");
        }

        public Job GetJobForOperation(List<Job> jobs)
        {
            return GraphStatic.GetJobForOperation(Name, jobs);
        }
    }
}
