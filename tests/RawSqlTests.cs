/*
 * Tests Database's raw SQL reads. A query ending in WHERE is completed with the given filter
 * parameters and order, and the first row or all rows come back as one value or a tuple of two or
 * three. The constructor drops raw_scores and raw_made, then creates and fills raw_scores by hand.
 * The TableColumn fields here only name columns and build parameters and orders; they never
 * register a table.
 */
using ServerDatabase.Utils;

namespace ServerDatabase.Tests;

public class RawSqlTests
{
    public enum Level { Low, Mid, High }
    /// <summary>
    /// Score has no properties; it only gives the typed columns their row type.
    /// </summary>
    public class Score { }

    readonly TableColumn<Score, string> name = new("name");
    readonly TableColumn<Score, int> points = new("points");
    readonly TableColumn<Score, Level> level = new("level");
    readonly Database db = TestDatabase.Create("raw_scores", "raw_made");

    public RawSqlTests()
    {
        // level holds enum integers: ann is 2 (High), bob 0 (Low) and cid 1 (Mid).
        db.ExecuteNonQuery("CREATE TABLE raw_scores (name text, points integer, level integer);" +
            "INSERT INTO raw_scores VALUES ('ann', 30, 2), ('bob', 10, 0), ('cid', 20, 1);");
    }

    [Fact]
    public void ReadsOneTwoAndThreeValuesWithAFilter()
    {
        // The filter name = 'cid' is added after WHERE; the null argument is the order.
        Assert.Equal(20, db.Read<int>("SELECT points FROM raw_scores WHERE", null, name.CreateParameter("cid")));
        // Only ann has more than 25 points.
        Assert.Equal(("ann", Level.High), db.Read<string, Level>("SELECT name, level FROM raw_scores WHERE", null, points.CreateParameter(25, ">")));
        // level = Low, stored as 0, matches only bob.
        Assert.Equal((Level.Low, "bob", 10), db.Read<Level, string, int>("SELECT level, name, points FROM raw_scores WHERE", null, level.CreateParameter(Level.Low)));
    }

    [Fact]
    public void ReadColumnsReadsEveryRowInOrder()
    {
        // points > 15 keeps ann (30) and cid (20), and descending points puts ann first.
        Assert.Equal(new[] { ("ann", 30, Level.High), ("cid", 20, Level.Mid) },
            db.ReadColumns<string, int, Level>("SELECT name, points, level FROM raw_scores WHERE", points.GetDecendingOrder(), points.CreateParameter(15, ">")));
    }

    [Fact]
    public void ReadsEveryRowWithoutAFilterAndDefaultsWhenNoRowMatches()
    {
        // With only an order and no filter, the query still reads every row: ascending points puts
        // bob, with 10, first.
        Assert.Equal(("bob", 10), db.Read<string, int>("SELECT name, points FROM raw_scores WHERE", points.GetAssendingOrder()));
        Assert.Equal(("ann", 30, Level.High), db.Read<string, int, Level>("SELECT name, points, level FROM raw_scores WHERE", points.GetDecendingOrder()));
        // With neither order nor filter, all three rows are read.
        Assert.Equal(3, db.ReadColumns<string, int, Level>("SELECT name, points, level FROM raw_scores WHERE").Length);
        // No row has more than 99 points, so each value is its default: null, 0 and Low, the zero
        // member.
        Assert.Equal((null, 0), db.Read<string, int>("SELECT name, points FROM raw_scores WHERE", null, points.CreateParameter(99, ">")));
        Assert.Equal((null, 0, Level.Low), db.Read<string, int, Level>("SELECT name, points, level FROM raw_scores WHERE", null, points.CreateParameter(99, ">")));
    }

    [Fact]
    public void ReadsANullAsNull()
    {
        // This row has NULL name and level and 40 points, more than any other row.
        db.ExecuteNonQuery("INSERT INTO raw_scores VALUES (NULL, 40, NULL);");

        // level read as Level? comes back null for the database NULL.
        Assert.Equal((null, (Level?)null), db.Read<string, Level?>("SELECT name, level FROM raw_scores WHERE", null, points.CreateParameter(40)));
        Assert.Equal((null, 40, (Level?)null), db.Read<string, int, Level?>("SELECT name, points, level FROM raw_scores WHERE", null, points.CreateParameter(40)));
        // Descending points puts the 40-point row before ann's 30; cid (20) and bob (10) fail >
        // 25.
        Assert.Equal(new (string, int, Level?)[] { (null, 40, null), ("ann", 30, Level.High) },
            db.ReadColumns<string, int, Level?>("SELECT name, points, level FROM raw_scores WHERE", points.GetDecendingOrder(), points.CreateParameter(25, ">")));
    }

    [Fact]
    public void CreateTableMakesATableOfNotNullColumnsWithItsPrimaryKey()
    {
#pragma warning disable CS0612
        db.CreateTable("raw_made", new TableColumn<Score, int>("id", true), name);
#pragma warning restore CS0612

        Assert.Equal("PRIMARY KEY (id)", db.Read<string>("SELECT pg_get_constraintdef(oid) FROM pg_constraint WHERE conrelid = 'raw_made'::regclass;"));
        // Both id and name are created NOT NULL.
        Assert.Equal(2L, db.Read<long>("SELECT COUNT(*) FROM information_schema.columns WHERE table_name = 'raw_made' AND is_nullable = 'NO';"));
    }

    [Fact]
    public void CreateConnectionConnectsToTheDatabase()
    {
        using var connection = db.CreateConnection();
        connection.Open();
        using var command = new Npgsql.NpgsqlCommand("SELECT SUM(points) FROM raw_scores;", connection);
        // SUM over an integer column gives bigint in PostgreSQL, so ExecuteScalar returns the long
        // 30 + 10 + 20 = 60.
        Assert.Equal(60L, command.ExecuteScalar());
    }
}
