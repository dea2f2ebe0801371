/*
 * Checks how column parameters carry values that need more than a plain scalar: arrays of numbers
 * and of enums, nullable enums included, a type no registered column declares, and JSON text. Each
 * test writes through Table.Insert and reads back with Database.Read or Table.Read, comparing
 * PostgreSQL's text form of the stored values.
 */
namespace ServerDatabase.Tests;

public class ParameterTests
{
    public enum Level { Low, Mid, High }
    public class Entry { public int Id { get; set; } }

    [Fact]
    public void ArraysAndEnumArraysAreWrittenIntoArrayColumns()
    {
        var db = TestDatabase.Create("prm_entries");
        var id = new TableColumn<Entry, int>("id", true);
        var levels = new TableColumn<Entry, Level[]>("levels");
        var numbers = new TableColumn<Entry, long[]>("numbers");
        // Typed columns (with Entry) and untyped ones are mixed, and plain and nullable enum
        // arrays are both used, so each pairing is tested.
        var untypedLevels = new TableColumn<Level[]>("untyped_levels");
        var maybeLevels = new TableColumn<Entry, Level?[]>("maybe_levels");
        var untypedMaybeLevels = new TableColumn<Level?[]>("untyped_maybe_levels");
        // Insert never gives note a value, so reads show its default, none.
        var note = new TableColumn<string>("note") { DefaultValue = "none" };
        var entries = new Table<Entry>("prm_entries", db).WithColumn(id, "Id").WithColumn(levels, "Levels").WithColumn(numbers, "Numbers")
            .WithColumn(untypedLevels, "UntypedLevels").WithColumn(maybeLevels, "MaybeLevels").WithColumn(untypedMaybeLevels, "UntypedMaybeLevels")
            .WithColumn(note, "Note");
        db.Tables.Add(entries);
        db.RegisterTables();

        // Enum arrays are stored as integers, so [High, Low] becomes {2,0}. A null inside a
        // Level?[] stays NULL: [null, High] becomes {NULL,2}.
        entries.Insert(id.CreateParameter(1), levels.CreateParameter([Level.High, Level.Low]), numbers.CreateParameter([5L, 6L]),
            untypedLevels.CreateParameter([Level.Mid]), maybeLevels.CreateParameter([null, Level.High]), untypedMaybeLevels.CreateParameter([Level.Low, null]));
        // Empty arrays are stored as {} and not as NULL.
        entries.Insert(id.CreateParameter(2), levels.CreateParameter([]), numbers.CreateParameter([]), untypedLevels.CreateParameter([]),
            maybeLevels.CreateParameter([]), untypedMaybeLevels.CreateParameter([]));

        const string values = "SELECT concat_ws(' ', levels, numbers, untyped_levels, maybe_levels, untyped_maybe_levels, note) FROM prm_entries WHERE";
        // Read completes the text ending in WHERE with the id filter; the null argument is the
        // order.
        Assert.Equal("{2,0} {5,6} {1} {NULL,2} {0,NULL} none", db.Read<string>(values, null, id.CreateParameter(1)));
        Assert.Equal("{} {} {} {} {} none", db.Read<string>(values, null, id.CreateParameter(2)));
    }

    [Fact]
    public void UnmappedTypesAreWrittenAndFilteredAsNpgsqlTakesThem()
    {
        var db = TestDatabase.Create("prm_ratios");
        // The table is made by hand, not through RegisterTables, with a double precision[] column.
        db.ExecuteNonQuery("CREATE TABLE prm_ratios (id integer, ratios double precision[]);");
        var id = new TableColumn<Entry, int>("id");
        var ratios = new TableColumn<double[]>("ratios");
        var table = new Table<Entry>("prm_ratios", db).WithColumn(id, "Id").WithColumn(ratios, "Ratios");

        table.Insert(id.CreateParameter(1), ratios.CreateParameter([0.5, 2]));

        // The same double array, used as a filter, matches the stored row, so Read returns its id,
        // 1.
        Assert.Equal(1, table.Read(id, ratios.CreateParameter([0.5, 2])));
    }

    [Fact]
    public void JsonParametersAreWrittenAsJsonb()
    {
        var db = TestDatabase.Create("prm_docs");
        db.ExecuteNonQuery("CREATE TABLE prm_docs (id integer, doc jsonb, untyped_doc jsonb);");
        var id = new TableColumn<Entry, int>("id");
        var doc = new TableColumn<Entry, string>("doc");
        var untypedDoc = new TableColumn<string>("untyped_doc");
        var docs = new Table<Entry>("prm_docs", db).WithColumn(id, "Id").WithColumn(doc, "Doc").WithColumn(untypedDoc, "UntypedDoc");

        // CreateJsonParameter is used on both a typed and an untyped column to write into the
        // jsonb columns.
        docs.Insert(id.CreateParameter(1), doc.CreateJsonParameter("{\"a\": 1}"), untypedDoc.CreateJsonParameter("{\"b\": [2]}"));

        // doc->>'a' gives 1 and untyped_doc->'b'->>0 gives the first array element, 2, so both
        // values were stored as JSON objects.
        Assert.Equal("1 2", db.Read<string>("SELECT concat_ws(' ', doc->>'a', untyped_doc->'b'->>0) FROM prm_docs;"));
    }
}
