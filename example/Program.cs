/*
 * Runs a setup script from the output folder, prints each fruit priced under 100 as a mapped
 * Fruit, then adds one row inside an explicit transaction. The transaction needs its own
 * connection from InitNewCon, and Main must commit and close it itself. The count and the database
 * names are read through DbClass's own calls with no connection passed.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Z.Core.Db;

namespace Z.Core.Example
{
    /// <summary>
    /// Uses DbClass on the server that App.config names.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Its property names match the Name and Price columns, so that rows map onto it by name.
        /// </summary>
        public class Fruit
        {
            public string Name { get; set; }
            public int Price { get; set; }
        }

        public static void Main()
        {
            DbClass.RunSqlScriptFile(Path.Combine(AppContext.BaseDirectory, "setup.sql"));

            // @Price is bound to 100, so only fruits cheaper than 100 are printed, in name order.
            foreach (var fruit in DbClass.ExecuteQuery<Fruit>("SELECT * FROM Fruit WHERE Price < @Price ORDER BY Name", CommandType.Text, new[] { new SqlParameter("@Price", 100) }))
            {
                Console.WriteLine($"{fruit.Name}: {fruit.Price}");
            }

            var con = DbClass.InitNewCon();
            var transaction = con.BeginTransaction();
            DbClass.ExecuteNonQuery(con, transaction, "INSERT INTO Fruit VALUES (@Name, @Price)", CommandType.Text, new[] { new SqlParameter("@Name", "Kiwi"), new SqlParameter("@Price", 60) });
            transaction.Commit();
            con.Close();
            Console.WriteLine($"Rows: {DbClass.ExecuteScalar("SELECT COUNT(*) FROM Fruit", CommandType.Text, null)}");

            Console.WriteLine($"Databases: {string.Join(", ", DbClass.GetDatabases().Select(d => d.Name))}");
        }
    }
}
