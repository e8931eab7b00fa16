/*
 * Pairs a database with counts of its studies and accounts; the one-argument constructor leaves
 * both counts at zero.
 */
namespace CALVATIA.DSP.Entities
{
    public class DatabaseStatus
    {
        public DatabaseStatus() { }
        public DatabaseStatus(Database database)
        {
            Database = database;
        }

        public Database Database { get; set; }
        public long NumberOfStudies { get; set; }
        public int NumberOfAccounts { get; set; }
    }
}
