/*
 * Holds a job shop as a precedence graph of operations, with a start and a stop node of cost 0
 * around every job. AddJob ties a job's chain between them, and AddDisjunctiveEdges chains a
 * machine's operations in list order; both go through Link, so Pred and Succ mirror each other.
 * MakeSpan reads the stop's earliest end once ComputeCPM has passed the operations to GraphStatic.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ePlanner.JobShop
{
    /// <summary>
    /// The job shop: machines, and the operations of every job between a start and a stop
    /// operation of cost 0.
    /// </summary>
    [Serializable]
    public class Graph
    {
        public List<Machine> machines = new List<Machine>();
        public List<Operation> operations = new List<Operation>();

        public Graph()
        {
            operations.Add(new Operation(0, "Start", null, 0) { IsStart = true });
            operations.Add(new Operation(0, "Stop", null, 0) { IsStop = true });
        }

        private Operation Start
        {
            get { return operations.First(o => o.IsStart); }
        }

        private Operation Stop
        {
            get { return operations.First(o => o.IsStop); }
        }

        public float MakeSpan
        {
            get { return Stop.Eet; }
        }

        public void AddJob(Job job)
        {
            // A job with no operations adds nothing, not even an edge from start to stop.
            if (job.operations.Count == 0)
            {
                return;
            }
            // Only the job's two ends are tied to start and stop; the edges inside the job come
            // from Job.AddOperation.
            Link(Start, job.operations.First());
            Link(job.operations.Last(), Stop);
            operations.AddRange(job.operations);
        }

        /// <summary>
        /// Each operation of the machine runs after the one before it there.
        /// </summary>
        public void AddDisjunctiveEdges(Machine machine)
        {
            for (int i = 0; i < machine.operations.Count; i++)
            {
                // Positions are 1-based: the third operation on a machine gets 3.
                machine.operations[i].OrderInMachine = i + 1;
                if (i > 0)
                {
                    Link(machine.operations[i - 1], machine.operations[i]);
                }
            }
        }

        internal static void Link(Operation before, Operation after)
        {
            before.Succ.Add(after);
            after.Pred.Add(before);
        }

        public void ComputeCPM()
        {
            GraphStatic.InitializeGraph(ref operations);
            GraphStatic.ComputeCPM(ref operations);
        }

        /// <summary>
        /// Forward pass from the start: an operation starts when its last predecessor ends.
        /// </summary>
        public static void WalkListAhead(Operation start)
        {
            // A node's count starts at its Pred.Count when it is first reached and drops by one
            // for each finished predecessor, so the node is queued once, after its last
            // predecessor. A node fed by ends 3 and 5 gets Est 5. Nodes in a cycle, or not reached
            // from the start, are never processed.
            var predsLeft = new Dictionary<Operation, int>();
            var ready = new Queue<Operation>();
            ready.Enqueue(start);
            while (ready.Count > 0)
            {
                var op = ready.Dequeue();
                // Est only rises through Math.Max below and is never reset here, so values from an
                // earlier pass carry over.
                op.Eet = op.Est + op.Cost;
                foreach (var succ in op.Succ)
                {
                    succ.Est = Math.Max(succ.Est, op.Eet);
                    predsLeft[succ] = (predsLeft.ContainsKey(succ) ? predsLeft[succ] : succ.Pred.Count) - 1;
                    if (predsLeft[succ] == 0)
                    {
                        ready.Enqueue(succ);
                    }
                }
            }
        }

        /// <summary>
        /// Backward pass from the stop, whose latest end is set: an operation must end when its
        /// first successor must start. Latest times stay -1 where it does not reach.
        /// </summary>
        public static void WalkListAback(Operation stop)
        {
            var succsLeft = new Dictionary<Operation, int>();
            var ready = new Queue<Operation>();
            ready.Enqueue(stop);
            while (ready.Count > 0)
            {
                var op = ready.Dequeue();
                op.Lst = op.Let - op.Cost;
                foreach (var pred in op.Pred)
                {
                    // -1 marks a latest end that is not yet set, so the first successor's Lst is
                    // taken as is and later ones can only lower it: successors that must start by
                    // 7 and 4 give Let 4.
                    pred.Let = pred.Let == -1 ? op.Lst : Math.Min(pred.Let, op.Lst);
                    succsLeft[pred] = (succsLeft.ContainsKey(pred) ? succsLeft[pred] : pred.Succ.Count) - 1;
                    if (succsLeft[pred] == 0)
                    {
                        ready.Enqueue(pred);
                    }
                }
            }
        }

        public void WriteGraph()
        {
            GraphStatic.WriteGraph(operations);
        }

        public void WriteCriticalPath()
        {
            // Start and stop are left out, which also keeps their null Machine from being read.
            Console.WriteLine("Critical path: " + String.Join(" -> ", operations.Where(o => o.IsCritical && !o.IsStart && !o.IsStop).OrderBy(o => o.Est).Select(o => o.Name + "@" + o.Machine.Name)));
            Console.WriteLine("Makespan: " + MakeSpan);
        }

        public void WriteMachineOperations(Machine machine)
        {
            Console.WriteLine("Machine " + machine.Name + ": " + String.Join(", ", machine.operations.Select(o => o.Name + " " + o.Est + "-" + o.Eet)));
        }
    }
}
