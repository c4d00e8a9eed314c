using System.Collections.Generic;

namespace ePlanner
{
    /// <summary>
    /// One part number with the products (one per line) that make it.
    /// </summary>
    public class Job
    {
        public string PartNumber { get; set; }
        public string PartNumberSAP { get; set; }
        public List<ProductInfo> RelatedProducts { get; set; }
        public int NoSubProducts { get; set; }
    }
}
