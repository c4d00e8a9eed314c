using System;
using System.Collections.Generic;

namespace ePlanner.JobShop
{
    /// <summary>
    /// A production line, with its operations in the order they run.
    /// </summary>
    [Serializable]
    public class Machine
    {
        public Machine(long id, string name)
        {
            ID = id;
            Name = name;
        }

        public long ID { get; set; }
        public string Name { get; set; }
        public List<Operation> operations = new List<Operation>();
    }
}
