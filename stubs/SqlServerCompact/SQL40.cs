// Stand-in of SQL Server Compact 4.0 (System.Data.SqlServerCe): the plug-in calls
// SQLCompact.SQL40.Initialize() on start; the stand-in has nothing to initialise.
namespace SQLCompact
{
    public static class SQL40
    {
        public static void Initialize()
        {
        }
    }
}
