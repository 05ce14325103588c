/*
 * Each test starts from the People table that the constructor rebuilds. Most tests then check both
 * the result and that DbClass.con is closed afterwards. The transaction test works on a connection
 * of its own from InitNewCon. The database-list test swaps the shared connection for an
 * unreachable one and restores it when done.
 */
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Xunit;
using Z.Core.Db;

namespace Z.Core.Tests
{
    /// <summary>
    /// Runs DbClass against the SQL Server stand-in (stubs/sqlserver.py). One class, so that the
    /// calls on the shared connection never overlap.
    /// </summary>
    public class DbClassTests
    {
        /// <summary>
        /// It has no Extra property, so that column is skipped. Age is nullable, so Bob's NULL
        /// stays null instead of becoming 0.
        /// </summary>
        public class Person
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public int? Age { get; set; }
        }

        public DbClassTests()
        {
            // xUnit creates a new instance for each test, so every test starts with the same three
            // rows: Ann 30, Bob NULL and Cy 50.
            DbClass.ExecuteNonQuery("DROP TABLE IF EXISTS People; CREATE TABLE People (Id INT, Name NVARCHAR(50), Age INT, Extra NVARCHAR(10)); INSERT INTO People VALUES (1, 'Ann', 30, 'x'), (2, 'Bob', NULL, 'y'), (3, 'Cy', 50, 'z')", CommandType.Text, null);
        }

        [Fact]
        public void ExecuteQueryMapsRowsOntoObjects()
        {
            // Id < 3 keeps Ann and Bob but drops Cy.
            var people = DbClass.ExecuteQuery<Person>("SELECT * FROM People WHERE Id < @Id ORDER BY Id", CommandType.Text, new[] { new SqlParameter("@Id", 3) });

            Assert.Equal(new[] { "Ann", "Bob" }, people.Select(p => p.Name));
            Assert.Equal(new int?[] { 30, null }, people.Select(p => p.Age));
            Assert.Equal(ConnectionState.Closed, DbClass.con.State);
        }

        [Fact]
        public void ExecuteNonQueryWritesAndThrowsOnFailure()
        {
            DbClass.ExecuteNonQuery("INSERT INTO People (Id, Name) VALUES (@Id, @Name)", CommandType.Text, new[] { new SqlParameter("@Id", 7), new SqlParameter("@Name", "Dee") });
            Assert.Equal("Dee", DbClass.ExecuteScalar("SELECT Name FROM People WHERE Id = 7", CommandType.Text, null));

            // The failing insert must surface as a SqlException and still leave the shared
            // connection closed.
            Assert.Throws<SqlException>(() => DbClass.ExecuteNonQuery("INSERT INTO Missing VALUES (1)", CommandType.Text, null));
            Assert.Equal(ConnectionState.Closed, DbClass.con.State);
        }

        [Fact]
        public void ExecuteNonQueryOfTReturnsFirstRowOrNull()
        {
            // Age > 20 matches Ann (30) and Cy (50), while Bob's NULL matches nothing. Ordering by
            // Id makes Ann the first row.
            Assert.Equal("Ann", DbClass.ExecuteNonQuery<Person>("SELECT * FROM People WHERE Age > @Age ORDER BY Id", CommandType.Text, new[] { new SqlParameter("@Age", 20) }).Name);
            Assert.Null(DbClass.ExecuteNonQuery<Person>("SELECT * FROM People WHERE Age > 99", CommandType.Text, null));
        }

        [Fact]
        public void ExecuteScalarReturnsValueAndClosesConnection()
        {
            // SUM skips Bob's NULL, so 30 + 50 gives 80.
            Assert.Equal(80, DbClass.ExecuteScalar("SELECT SUM(Age) FROM People", CommandType.Text, null));
            Assert.Equal(ConnectionState.Closed, DbClass.con.State);
        }

        [Fact]
        public void TransactionIsSeenOutsideOnlyAfterCommit()
        {
            const string count = "SELECT COUNT(*) FROM People WHERE Id = 4";
            var con = DbClass.InitNewCon();
            var transaction = con.BeginTransaction();
            DbClass.ExecuteNonQuery(con, transaction, "INSERT INTO People (Id, Name) VALUES (4, 'Dee')", CommandType.Text, null);

            // Inside the transaction the uncommitted insert is visible: one row with Id 4, and
            // four rows in all.
            Assert.Equal(1, DbClass.ExecuteScalar(con, transaction, count, CommandType.Text, null));
            Assert.Equal(4, DbClass.ExecuteQuery<Person>(con, transaction, "SELECT * FROM People", CommandType.Text).Count);
            Assert.Equal("Dee", DbClass.ExecuteNonQuery<Person>(con, transaction, "SELECT * FROM People WHERE Id = 4", CommandType.Text, null).Name);
            transaction.Rollback();
            // After the rollback the shared connection finds no row with Id 4.
            Assert.Equal(0, DbClass.ExecuteScalar(count, CommandType.Text, null));

            transaction = con.BeginTransaction();
            DbClass.ExecuteNonQuery(con, transaction, "INSERT INTO People (Id, Name) VALUES (4, 'Dee')", CommandType.Text, null);
            transaction.Commit();
            con.Close();
            // Only after the commit does a query outside the transaction see the row.
            Assert.Equal(1, DbClass.ExecuteScalar(count, CommandType.Text, null));
        }

        [Fact]
        public void RunSqlScriptFileRunsEveryStatement()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "DROP TABLE IF EXISTS Script;\nCREATE TABLE Script (Id INT);\nINSERT INTO Script VALUES (1);\nINSERT INTO Script VALUES (2);\n");

            DbClass.RunSqlScriptFile(path);

            // Ids 1 and 2 sum to 3, which holds only if the script's four statements all ran.
            Assert.Equal(3, DbClass.ExecuteScalar("SELECT SUM(Id) FROM Script", CommandType.Text, null));
        }

        [Fact]
        public void GetDatabasesListsThemOrNoneWhenUnreachable()
        {
            Assert.Contains("zcore", DbClass.GetDatabases().Select(d => d.Name));

            var shared = DbClass.con;
            var unreachable = new SqlConnectionStringBuilder(shared.ConnectionString) { ConnectTimeout = 1 };
            // The ",1" suffix points the data source at port 1, and the one-second timeout keeps
            // the failed connect short. GetDatabases is expected to return an empty list rather
            // than throw.
            unreachable.DataSource += ",1";
            DbClass.con = new SqlConnection(unreachable.ConnectionString);
            try
            {
                Assert.Empty(DbClass.GetDatabases());
            }
            finally
            {
                // The restore sits in finally so that later tests get the working connection back
                // even if the assert fails.
                DbClass.con = shared;
            }
        }
    }
}
