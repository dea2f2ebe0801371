[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServerDatabase.Tests;

/// <summary>
/// The database that the PG* settings point at. The tests run one at a time: RegisterTables drops
/// the table_versions columns of the tables that its Database does not know.
/// </summary>
static class TestDatabase
{
    static readonly Func<string, string> env = Environment.GetEnvironmentVariable;

    /// <summary>
    /// The server is given as host:port, built from PGHOST and PGPORT.
    /// </summary>
    public static Database Connect(string password) =>
        new Database($"{env("PGHOST")}:{env("PGPORT")}", env("PGDATABASE"), env("PGUSER"), password);

    public static Database Create(params string[] dropTables)
    {
        var db = Connect(env("PGPASSWORD"));
        // When no names are given, nothing is dropped; CASCADE also drops whatever depends on the
        // listed tables.
        if (dropTables.Length > 0)
            db.ExecuteNonQuery($"DROP TABLE IF EXISTS {string.Join(", ", dropTables)} CASCADE;");
        return db;
    }
}
