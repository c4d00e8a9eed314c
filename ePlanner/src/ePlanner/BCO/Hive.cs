using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ePlanner.JobShop;

namespace ePlanner.BCO
{
    /// <summary>
    /// Bee colony search over the order of the operations on each machine. Each employed bee
    /// holds a schedule; it tries neighbours of it (up to maxK swaps on machines) and gives it up
    /// for a random one after maxTrialsPerEmployee tries without gain. After each round the worst
    /// bees are recruited to the schedules of the better ones. bestMemoryMatrix is the schedule
    /// with the smallest MakeSpan seen, starting from the computed plan.
    /// </summary>
    public class Hive
    {
        public Graph bestMemoryMatrix;

        private readonly int maxTrialsPerEmployee;
        private readonly int maxRecruits;
        private readonly int maxK;
        private readonly int maxGlobalIter;
        private readonly int maxLocalIter;
        private readonly Graph basicGraph;
        private readonly Graph computedPlan;
        private readonly List<Graph> bees = new List<Graph>();
        private readonly List<int> trials = new List<int>();
        private readonly Random random = new Random();

        public Hive(int nrEmployees, int maxTrialsPerEmployee, int maxRecruits, int maxK, int maxGlobalIter, int maxLocalIter, Graph computedPlan, Graph basicGraph)
        {
            this.maxTrialsPerEmployee = maxTrialsPerEmployee;
            this.maxRecruits = maxRecruits;
            this.maxK = maxK;
            this.maxGlobalIter = maxGlobalIter;
            this.maxLocalIter = maxLocalIter;
            this.basicGraph = basicGraph;
            this.computedPlan = computedPlan;
            bestMemoryMatrix = computedPlan;
            for (int i = 0; i < nrEmployees; i++)
            {
                bees.Add(RandomSchedule());
                trials.Add(0);
                Remember(bees[i]);
            }
        }

        public void Solve(bool doHeuristics)
        {
            for (int global = 0; global < maxGlobalIter; global++)
            {
                for (int b = 0; b < bees.Count; b++)
                {
                    for (int local = 0; local < maxLocalIter; local++)
                    {
                        var neighbour = Neighbour(bees[b], doHeuristics);
                        if (neighbour != null && neighbour.MakeSpan < bees[b].MakeSpan)
                        {
                            bees[b] = neighbour;
                            trials[b] = 0;
                            Remember(neighbour);
                        }
                        else if (++trials[b] >= maxTrialsPerEmployee)
                        {
                            bees[b] = RandomSchedule();
                            trials[b] = 0;
                            Remember(bees[b]);
                            break;
                        }
                    }
                }
                Recruit();
            }
        }

        /// <summary>
        /// The worst bees, up to maxRecruits and half the hive, take the schedule of one of the
        /// better half.
        /// </summary>
        private void Recruit()
        {
            var ranked = Enumerable.Range(0, bees.Count).OrderBy(b => bees[b].MakeSpan).ToList();
            int better = (bees.Count + 1) / 2;
            int recruits = Math.Min(maxRecruits, bees.Count - better);
            for (int r = 0; r < recruits; r++)
            {
                int worse = ranked[bees.Count - 1 - r];
                bees[worse] = bees[ranked[random.Next(better)]];
                trials[worse] = 0;
            }
        }

        private void Remember(Graph schedule)
        {
            if (schedule.MakeSpan < bestMemoryMatrix.MakeSpan)
            {
                bestMemoryMatrix = schedule;
            }
        }

        private static List<List<long>> OrderOf(Graph schedule)
        {
            return schedule.machines.Select(m => m.operations.Select(o => o.ID).ToList()).ToList();
        }

        /// <summary>
        /// A random order on every machine; the computed plan when no acyclic one is drawn.
        /// </summary>
        private Graph RandomSchedule()
        {
            for (int attempt = 0; attempt < 10; attempt++)
            {
                var order = OrderOf(basicGraph).Select(ids => ids.OrderBy(id => random.Next()).ToList()).ToList();
                var schedule = Schedule(order);
                if (schedule != null)
                {
                    return schedule;
                }
            }
            return computedPlan;
        }

        /// <summary>
        /// Up to maxK swaps of two operations on one machine; with heuristics, one of the two is
        /// a critical operation where the machine has one.
        /// </summary>
        private Graph Neighbour(Graph schedule, bool doHeuristics)
        {
            var order = OrderOf(schedule);
            var machines = Enumerable.Range(0, order.Count).Where(m => order[m].Count > 1).ToList();
            if (machines.Count == 0)
            {
                return null;
            }
            int swaps = random.Next(1, maxK + 1);
            for (int s = 0; s < swaps; s++)
            {
                int m = machines[random.Next(machines.Count)];
                var ids = order[m];
                var critical = schedule.machines[m].operations.Where(o => o.IsCritical).Select(o => ids.IndexOf(o.ID)).ToList();
                int i = doHeuristics && critical.Count > 0 ? critical[random.Next(critical.Count)] : random.Next(ids.Count);
                int j = (i + random.Next(1, ids.Count)) % ids.Count;
                var id = ids[i];
                ids[i] = ids[j];
                ids[j] = id;
            }
            return Schedule(order);
        }

        /// <summary>
        /// A copy of the basic graph with the machines' operations in the given order, disjunctive
        /// edges added and CPM computed; null when that order makes a cycle.
        /// </summary>
        private Graph Schedule(List<List<long>> order)
        {
            var schedule = basicGraph.DeepClone();
            for (int m = 0; m < schedule.machines.Count; m++)
            {
                var machine = schedule.machines[m];
                machine.operations = order[m].Select(id => machine.operations.First(o => o.ID == id)).ToList();
                schedule.AddDisjunctiveEdges(machine);
            }
            if (!GraphStatic.IsAcyclic(schedule.operations))
            {
                return null;
            }
            schedule.ComputeCPM();
            return schedule;
        }

        public override string ToString()
        {
            var text = new StringBuilder();
            for (int b = 0; b < bees.Count; b++)
            {
                text.AppendLine(String.Format("Bee {0}: MakeSpan {1}", b, bees[b].MakeSpan));
            }
            text.Append("Best: MakeSpan " + bestMemoryMatrix.MakeSpan);
            return text.ToString();
        }
    }
}
