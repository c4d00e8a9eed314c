/*
 * Entity Framework context that connects through the named ePlannerContainer connection string and
 * refuses to build its model from classes.
 */
namespace ePlanner
{
    using System.Data.Entity;
    using System.Data.Entity.Infrastructure;
    
    public class ePlannerContainer : DbContext
    {
        public ePlannerContainer()
            : base("name=ePlannerContainer")
        {
        }
    
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Entity Framework calls this when it would infer the model from classes, so throwing
            // makes the connection supply mapping metadata instead.
            throw new UnintentionalCodeFirstException();
        }
    }
}
