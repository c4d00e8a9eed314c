/*
 * A production line as read from the Line table: ID, name, type and status.
 */
namespace ePlanner
{
    public class Line
    {
        public long ID { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public bool Status { get; set; }
    }
}
