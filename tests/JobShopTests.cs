/*
 * Builds small two-machine job shops with Shop and checks the scheduling graph code. The checks
 * cover earliest and latest times, slack and the critical path from ComputeCPM, and cycle
 * detection on graphs from GraphStatic.CreateDisjunctiveGraph. They also confirm that
 * CreateDisjunctiveGraph leaves its input alone and that the Hive search turns a poor machine
 * order into a shorter schedule. Op finds an operation by part name and machine ID, which pick out
 * exactly one operation in these shops.
 */
using System.Collections.Generic;
using System.Linq;
using ePlanner.BCO;
using ePlanner.JobShop;
using Xunit;

namespace ePlanner.Tests
{
    public class JobShopTests
    {
        /// <summary>
        /// Builds a job shop on two machines as the Plan page does: operations in their machine
        /// order, one job a part number, the job's operations in the order given.
        /// </summary>
        private static Graph Shop(params (string part, int machine, int cost)[] plans)
        {
            var graph = new Graph();
            graph.machines.Add(new Machine(1, "M1"));
            graph.machines.Add(new Machine(2, "M2"));
            var jobs = new List<JobShop.Job>();
            long id = 1;
            foreach (var plan in plans)
            {
                // IDs count up from 1 in the order given, and machine number n maps to
                // graph.machines[n - 1].
                var operation = new Operation(id++, plan.part, graph.machines[plan.machine - 1], plan.cost);
                var job = operation.GetJobForOperation(jobs);
                job.AddOperation(operation);
                // GetJobForOperation may return a job already in the list; a job is added only
                // when it has just received its first operation, so no part appears twice.
                if (job.operations.Count == 1)
                {
                    jobs.Add(job);
                }
            }
            jobs.ForEach(graph.AddJob);
            return graph;
        }

        private static Operation Op(Graph graph, string part, int machine)
        {
            // Operations without a machine are skipped, so only the operations built by Shop can
            // match.
            return graph.operations.Single(o => o.Name == part && o.Machine != null && o.Machine.ID == machine);
        }

        [Fact]
        public void Cpm_gives_times_slack_and_the_critical_path()
        {
            // Job X runs on machine 1 for 3, then on machine 2 for 1; job Y for 2, then 4. Each
            // machine runs X before Y.
            var graph = Shop(("X", 1, 3), ("X", 2, 1), ("Y", 1, 2), ("Y", 2, 4));
            // Adds each machine's ordering edges before the critical-path pass, which needs them.
            graph.machines.ForEach(m => graph.AddDisjunctiveEdges(m));
            graph.ComputeCPM();

            // Machine 1 runs X 0–3 and Y 3–5; X on machine 2 runs 3–4, and Y on machine 2 waits
            // for both to run 5–9. X on machine 2 can slip by 1 without delaying anything, so only
            // a, c and d have zero slack.
            Assert.Equal(9, graph.MakeSpan);
            var a = Op(graph, "X", 1);
            var b = Op(graph, "X", 2);
            var c = Op(graph, "Y", 1);
            var d = Op(graph, "Y", 2);
            Assert.Equal(new float[] { 0, 3, 0, 3 }, new[] { a.Est, a.Eet, a.Lst, a.Let });
            Assert.Equal(new float[] { 3, 4, 4, 5 }, new[] { b.Est, b.Eet, b.Lst, b.Let });
            Assert.Equal(new float[] { 3, 5, 3, 5 }, new[] { c.Est, c.Eet, c.Lst, c.Let });
            Assert.Equal(new float[] { 5, 9, 5, 9 }, new[] { d.Est, d.Eet, d.Lst, d.Let });
            Assert.Equal(new[] { a, c, d }, graph.operations.Where(o => o.IsCritical && o.Machine != null));
            Assert.Equal(new[] { 1, 2 }, new[] { a.OrderInMachine, c.OrderInMachine });
        }

        [Fact]
        public void IsAcyclic_tells_a_machine_order_that_makes_a_cycle()
        {
            // Job X runs on machine 1, then 2; job Y on machine 2, then 1; each machine runs X first.
            var graph = Shop(("X", 1, 1), ("X", 2, 1), ("Y", 2, 1), ("Y", 1, 1));
            var disjunctive = GraphStatic.CreateDisjunctiveGraph(graph);
            Assert.True(GraphStatic.IsAcyclic(disjunctive.operations));

            // Y first on machine 1: X1 -> X2 -> Y2 -> Y1 -> X1.
            graph.machines[0].operations.Reverse();
            var cyclic = GraphStatic.CreateDisjunctiveGraph(graph);
            Assert.False(GraphStatic.IsAcyclic(cyclic.operations));
            // Y on machine 1 has its job successor plus the machine-order edge to X on machine 1,
            // which closes the cycle.
            Assert.Equal(2, cyclic.operations.Single(o => o.Name == "Y" && o.Machine.ID == 1).Succ.Count);
        }

        [Fact]
        public void CreateDisjunctiveGraph_leaves_its_input_unchanged()
        {
            var graph = Shop(("a", 1, 1), ("b", 1, 1));
            var disjunctive = GraphStatic.CreateDisjunctiveGraph(graph);
            // The input's "a" keeps only its stop successors, while the copy gains the
            // machine-order edge to "b".
            Assert.Empty(Op(graph, "a", 1).Succ.Where(o => !o.IsStop));
            Assert.Equal("b", Op(disjunctive, "a", 1).Succ.Single(o => !o.IsStop).Name);
        }

        [Fact]
        public void The_hive_finds_a_shorter_consistent_schedule()
        {
            // The slow part first on both machines: 21, where the other order takes 12.
            var graph = Shop(("A", 1, 10), ("B", 1, 1), ("A", 2, 1), ("B", 2, 10));
            // Cloned before the machine edges are added, so the Hive also gets a graph without
            // machine order.
            var basic = graph.DeepClone();
            graph.machines.ForEach(m => graph.AddDisjunctiveEdges(m));
            graph.ComputeCPM();
            // A runs 0–10 and B 10–11 on machine 1; on machine 2 A runs 10–11 and B 11–21. Running
            // B first gives B 0–1 and A 1–11 on machine 1, then B 1–11 and A 11–12 on machine 2,
            // hence 12.
            Assert.Equal(21, graph.MakeSpan);

            var hive = new Hive(10, 4, 5, 2, 10, 10, graph, basic);
            hive.Solve(true);
            var best = hive.bestMemoryMatrix;

            Assert.Equal(12, best.MakeSpan);
            // The search works on copies, so the graph it was given keeps its makespan of 21.
            Assert.Equal(21, graph.MakeSpan);
            Assert.True(GraphStatic.IsAcyclic(best.operations));
            foreach (var op in best.operations)
            {
                // Every operation of the best schedule lasts exactly its cost and starts no
                // earlier than all of its predecessors end.
                Assert.Equal(op.Est + op.Cost, op.Eet);
                Assert.All(op.Pred, pred => Assert.True(pred.Eet <= op.Est));
            }
            Assert.Equal(best.operations.Max(o => o.Eet), best.MakeSpan);
            Assert.Equal(new[] { "B", "A" }, best.machines[0].operations.Select(o => o.Name));
        }
    }
}
