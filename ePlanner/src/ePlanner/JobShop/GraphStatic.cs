/*
 * Builds and analyses a job-shop disjunctive graph: it adds disjunctive edges for each machine to
 * a copy of a conjunctive graph, checks a list of operations for cycles, and runs a critical path
 * computation. InitializeGraph must run before ComputeCPM, because ComputeCPM spots operations
 * whose backward pass has not finished by their Lst still being -1. ComputeCPM and InitializeGraph
 * change the operations they are given.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ePlanner.JobShop
{
    public class GraphStatic
    {
        // Creating the disjunctive graph (including disjunctive edges) from a given conjunctive graph
        public static Graph CreateDisjunctiveGraph(Graph graph)
        {

            Graph disjunctiveGraph = graph.DeepClone();

            foreach (Machine mach in disjunctiveGraph.machines)
            {
                disjunctiveGraph.AddDisjunctiveEdges(mach);
            }

            return disjunctiveGraph;
        }

        // Checking if a graph is acyclic
        public static Boolean IsAcyclic(List<Operation> operations)
        {
            // Edges are removed during the sort, so the sort runs on the DeepClone result instead
            // of the list passed in.
            List<Operation> myGraph = operations.DeepClone();

            List<Operation> orderedOperations = new List<Operation>();

            List<Operation> withNoPred = new List<Operation>();

            foreach (Operation op in myGraph)
            {
                if (op.Pred.Count == 0)
                    withNoPred.Add(op);
            }


            // This is a topological sort: take an operation with no remaining predecessors, then
            // cut its outgoing edges, and queue any successor that has no predecessors left.
            while (withNoPred.Count > 0)
            {
                Operation n = withNoPred[0];
                withNoPred.RemoveAt(0);
                orderedOperations.Add(n);
                while (n.Succ.Count > 0)
                {
                    Operation succ = n.Succ[0];
                    n.Succ.Remove(succ);
                    succ.Pred.Remove(n);
                    if(succ.Pred.Count == 0)
                        withNoPred.Add(succ);
                }
            }

            // An operation that still has successors was never reached by the sort. For example,
            // with A→B→A neither A nor B ever loses all its predecessors, so the graph is cyclic.
            foreach (Operation op in myGraph)
            {
                if (op.Succ.Count > 0)
                    return false;
            }

            return true;

        }

        // computation of CPM
        public static void ComputeCPM(ref List<Operation> activities)
        {

            Graph.WalkListAhead((activities.Where(x=>x.IsStart)).First());

            Operation finalActivity = (activities.Where(x => x.IsStop)).First();
            // The stop operation's latest end is set to its earliest end. For example, Eet 20 and
            // Cost 5 give Lst 15.
            finalActivity.Let = finalActivity.Eet;
            finalActivity.Lst = finalActivity.Let - finalActivity.Cost;

            int maxOpers = activities.Count();
            int localOpers = 0;

            // Backward walks repeat while any Lst is still -1, at most once per operation.
            while ((from act in activities where act.Lst == -1 select act).ToList().Count > 0)
            {
                Graph.WalkListAback((activities.Where(x => x.IsStop)).First());
                localOpers++;
                if (localOpers == maxOpers)
                    break;
            }

            // Critical operations have zero slack at both start and end.
            var ans = (from activity in activities where activity.Eet - activity.Let == 0 && activity.Est - activity.Lst == 0 select activity).ToList();


            foreach (var item in ans)
            {
                item.IsCritical = true;
            }

        }

        // initialization of all operations
        public static void InitializeGraph(ref List<Operation> opers)
        {
            foreach (Operation item in opers)
            {
                item.IsCritical = false;
                item.Est = item.Eet = 0.0f;
                item.Lst = item.Let = -1.0f;
            }
        }

        // printing the operations and their details
        public static void WriteGraph(List<Operation> opers)
        {
            Console.WriteLine("Graph: ");
            foreach (Operation item in opers)
            {
                Console.WriteLine(item.GetDetailInfo());
            }
        }

        public static Job GetJobForOperation(string operationName, List<Job> jobs)
        {
            Job ans = (from j in jobs where (j.operations.Where(o => o.Name.Equals(operationName)).ToList().Count > 0) select j).FirstOrDefault();
            // When no job contains the operation, an empty Job is returned rather than null.
            return ans != null ? ans : new Job();
        }

    }

    
}
