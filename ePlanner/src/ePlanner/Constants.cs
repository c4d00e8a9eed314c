/*
 * Names of database tables, kept in one place; Line is the line table.
 */
namespace ePlanner
{
    public static class Constants
    {
        public static class TableName
        {
            public const string Line = "Line";
        }
    }
}
