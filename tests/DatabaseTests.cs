/*
 * Checks RegisterTables against the server's catalogs: which definitions it refuses, and the
 * columns, defaults, keys and table_versions entries it creates. It also checks how a later run
 * adapts a changed definition and how defaults become SQL literals. Schema and Constraints turn
 * information_schema and pg_constraint into one sorted string per table, so the tests can compare
 * fixed text. Several tests build a second Database over the same tables to act as a later run of
 * the program.
 */
using System.Globalization;
using ServerDatabase.Utils.Enums;

namespace ServerDatabase.Tests;

public class DatabaseTests
{
    public enum Animal { Dog, Cat, Bird }
    public class Owner { public int Id { get; set; } public string Name { get; set; } }
    public class Pet { public long Id { get; set; } public int OwnerId { get; set; } public Animal Kind { get; set; } }
    public class Item { public int Id { get; set; } public long Size { get; set; } }

    /// <summary>
    /// Each column becomes "name type nullable default", joined in column-name order, with "-"
    /// where the column has no default.
    /// </summary>
    static string Schema(Database db, string table) => db.Read<string>(
        "SELECT string_agg(column_name || ' ' || data_type || ' ' || is_nullable || ' ' || coalesce(column_default, '-'), ', ' ORDER BY column_name) " +
        $"FROM information_schema.columns WHERE table_name = '{table}';");

    /// <summary>
    /// Constraints are sorted by contype, so a foreign key ('f') comes before the primary key
    /// ('p').
    /// </summary>
    static string Constraints(Database db, string table) => db.Read<string>(
        $"SELECT string_agg(pg_get_constraintdef(oid), ', ' ORDER BY contype) FROM pg_constraint WHERE conrelid = '{table}'::regclass;");

    [Fact]
    public void AnIncompleteDefinitionIsRefused()
    {
        // The password is a single space, and RegisterTables is expected to count the definition
        // as incomplete.
        var noPassword = TestDatabase.Connect(" ");
        var owners = new Table<Owner>("reg_refused", noPassword).WithColumn(new TableColumn<Owner, int>("id", true), nameof(Owner.Id));
        noPassword.Tables.Add(owners);

        // The exception must be of type Exception itself, and its message is compared word for
        // word.
        var error = Assert.Throws<Exception>(noPassword.RegisterTables);
        Assert.Equal("Database conection not fully defined", error.Message);
        // After the refusal, a fully defined Database can still open a connection.
        using var connection = TestDatabase.Create().CreateConnection();
        connection.Open();
    }

    [Fact]
    public void ConnectionsAreEncryptedWhereTheServerOffersIt()
    {
        // pg_stat_ssl shows whether the backend serving this session uses SSL, so this test needs
        // a server with SSL turned on.
        Assert.True(TestDatabase.Create().Read<bool>("SELECT ssl FROM pg_stat_ssl WHERE pid = pg_backend_pid();"));
    }

    [Fact]
    public void RegisterTablesCreatesTablesWithKeysDefaultsAndVersions()
    {
        var db = TestDatabase.Create("reg_pets", "reg_owners");
        // ownerId is kept in a variable so the same object can serve as the foreign key's target
        // column.
        var ownerId = new TableColumn<Owner, int>("id", true);
        var owners = new Table<Owner>("reg_owners", db).WithColumn(ownerId, nameof(Owner.Id))
            .WithColumn(new TableColumn<Owner, string>("name") { DefaultValue = "none" }, nameof(Owner.Name));
        var pets = new Table<Pet>("reg_pets", db).WithColumn(new TableColumn<Pet, long>("id", true), nameof(Pet.Id))
            .WithColumn(new TableColumn<Pet, int>("owner_id")
            {
                ForeignKey = new ForeignKey { Table = owners, Column = ownerId, MatchType = KeyMatchType.FULL, OnDelete = ConstraintAction.CASCADE, Deferrable = true, Deferred = true }
            }, nameof(Pet.OwnerId))
            .WithColumn(new TableColumn<Pet, Animal>("kind") { DefaultValue = Animal.Cat, ColumnVersion = 3 }, nameof(Pet.Kind));
        db.Tables.AddRange([owners, pets]);

        db.RegisterTables();

        // Each column is NOT NULL ("NO"). id has no DefaultValue yet gets the default 0, and the
        // string default is stored as 'none'::text.
        Assert.Equal("id integer NO 0, name text NO 'none'::text", Schema(db, "reg_owners"));
        // kind is stored as an integer whose default is 1, the value of Animal.Cat.
        Assert.Equal("id bigint NO 0, kind integer NO 1, owner_id integer NO 0", Schema(db, "reg_pets"));
        Assert.Equal("PRIMARY KEY (id)", Constraints(db, "reg_owners"));
        // The foreign key shows MATCH FULL, ON DELETE CASCADE and DEFERRABLE INITIALLY DEFERRED.
        // NOT VALID means PostgreSQL added it without checking existing rows.
        Assert.Equal("FOREIGN KEY (owner_id) REFERENCES reg_owners(id) MATCH FULL ON DELETE CASCADE DEFERRABLE INITIALLY DEFERRED NOT VALID, PRIMARY KEY (id)",
            Constraints(db, "reg_pets"));
        // table_versions has one column per table column, named table_column, and that column's
        // default holds the ColumnVersion: 3 for reg_pets.kind.
        Assert.Equal("3", db.Read<string>("SELECT column_default FROM information_schema.columns WHERE table_name = 'table_versions' AND column_name = 'reg_pets_kind';"));

        // A new Database with the same definitions acts as a later start of the program. Running
        // again must not add the constraints twice, so reg_pets still has exactly two.
        var again = TestDatabase.Create();
        again.Tables.AddRange([owners, pets]);
        again.RegisterTables();
        Assert.Equal(2L, again.Read<long>("SELECT COUNT(*) FROM pg_constraint WHERE conrelid = 'reg_pets'::regclass;"));
    }

    [Fact]
    public void ALaterRunAddsChangesAndDropsColumns()
    {
        var db = TestDatabase.Create("reg_items");
        // The first run has a column "old" and an integer size, and its row is inserted under that
        // layout.
        db.Tables.Add(new Table<Item>("reg_items", db).WithColumn(new TableColumn<Item, int>("id", true), nameof(Item.Id))
            .WithColumn(new TableColumn<Item, int>("size"), nameof(Item.Size))
            .WithColumn(new TableColumn<Item, string>("old"), "Old"));
        db.RegisterTables();
        db.ExecuteNonQuery("INSERT INTO reg_items VALUES (1, 5, 'x');");

        var later = TestDatabase.Create();
        // The later definition drops "old", widens size to long and adds "added" with default 7.
        later.Tables.Add(new Table<Item>("reg_items", later).WithColumn(new TableColumn<Item, int>("id", true), nameof(Item.Id))
            .WithColumn(new TableColumn<Item, long>("size"), nameof(Item.Size))
            .WithColumn(new TableColumn<Item, int>("added") { DefaultValue = 7 }, "Added"));
        later.RegisterTables();

        // old is gone, size is now bigint, and added is an integer column with default 7.
        Assert.Equal("added integer NO 7, id integer NO 0, size bigint NO 0", Schema(later, "reg_items"));
        // The row inserted earlier keeps id 1 and size 5, now read as a long, and takes added's
        // default of 7.
        Assert.Equal((1, 5L, 7), later.Read<int, long, int>("SELECT id, size, added FROM reg_items;"));

        var withKey = TestDatabase.Create();
        // This definition adds a new primary-key column to an existing table.
        withKey.Tables.Add(new Table<Item>("reg_items", withKey).WithColumn(new TableColumn<Item, int>("id", true), nameof(Item.Id))
            .WithColumn(new TableColumn<Item, int>("code", true), "Code"));
        // RegisterTables refuses that change and throws, with a message asking that the table be
        // deleted.
        Assert.Equal("DELETE THE TABLE 'reg_items' TO FIX TABLE GENERATION", Assert.Throws<Exception>(withKey.RegisterTables).Message);
    }

    [Fact]
    public void DefaultsAreWrittenAsSqlLiteralsWhateverTheCulture()
    {
        // de-DE writes 1.5 as "1,5"; the old culture is saved here and restored in finally so
        // later tests see it unchanged.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var db = TestDatabase.Create("reg_defaults");
            var code = Guid.Parse("0f8fad5b-d9cb-469f-a165-70867728950e");
            // Defaults of Guid, char, double and nullable enum types are given on both typed and
            // untyped columns.
            db.Tables.Add(new Table<Item>("reg_defaults", db).WithColumn(new TableColumn<Item, int>("id", true), nameof(Item.Id))
                .WithColumn(new TableColumn<Item, Guid>("code") { DefaultValue = code }, "Code")
                .WithColumn(new TableColumn<Item, char>("mark") { DefaultValue = 'x' }, "Mark")
                .WithColumn(new TableColumn<Item, double>("ratio") { DefaultValue = 1.5 }, "Ratio")
                .WithColumn(new TableColumn<Item, Animal?>("kind") { DefaultValue = Animal.Bird }, "Kind")
                .WithColumn(new TableColumn<Guid>("untyped_code") { DefaultValue = code }, "UntypedCode")
                .WithColumn(new TableColumn<double>("untyped_ratio") { DefaultValue = 2.5 }, "UntypedRatio")
                .WithColumn(new TableColumn<Animal?>("untyped_kind") { DefaultValue = Animal.Cat }, "UntypedKind"));
            db.RegisterTables();
            // Only id is given, so every other column takes its default.
            db.ExecuteNonQuery("INSERT INTO reg_defaults (id) VALUES (1);");

            // The expected text has the Guid, x, 1.5 with a dot, 2 for Bird and 1 for Cat, so
            // nullable enum defaults are stored as integers.
            Assert.Equal($"{code} x 1.5 2 {code} 2.5 1",
                db.Read<string>("SELECT concat_ws(' ', code, mark, ratio, kind, untyped_code, untyped_ratio, untyped_kind) FROM reg_defaults;"));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void TheNameTableVersionsIsRefused()
    {
        // table_versions is the name of the version table, so the Table constructor throws
        // ArgumentException for it.
        Assert.Throws<ArgumentException>(() => new Table<Item>("table_versions", TestDatabase.Create()));
    }
}
