using System;
using System.Collections.Generic;
using System.Linq;

namespace ePlanner.JobShop
{
    /// <summary>
    /// The operations of one part number; each runs after the one added before it.
    /// </summary>
    [Serializable]
    public class Job
    {
        public List<Operation> operations = new List<Operation>();

        public void AddOperation(Operation operation)
        {
            var last = operations.LastOrDefault();
            if (last != null)
            {
                Graph.Link(last, operation);
            }
            operations.Add(operation);
        }
    }
}
