/*
 * Tests the command built by Table.CreateCommand: its filters, orders, cross-table checks and
 * values, and its Read, ReadColumn(s), TryReadRows and Update methods, on two linked tables. xUnit
 * makes a new instance for each test, so the constructor drops, registers and refills both tables
 * every time, and a test may change rows freely. A pet points to its person through owner, which
 * holds a person's id. Mood is stored as its integer, as the inserted 0, 1 and 2 show.
 */
namespace ServerDatabase.Tests;

public class CommandHandlerTests
{
    /// <summary>
    /// The order of these members matters: the rows store mood as 0, 1 and 2, which read back as
    /// Calm, Happy and Sad.
    /// </summary>
    public enum Mood { Calm, Happy, Sad }
    public class Person { public int Id { get; set; } public string Name { get; set; } public int Age { get; set; } public Mood Mood { get; set; } }
    public class Pet { public int Id { get; set; } public int Owner { get; set; } public string Name { get; set; } }

    /// <summary>
    /// Only id gets true, which makes it the primary key of the table.
    /// </summary>
    readonly TableColumn<Person, int> id = new("id", true), age = new("age");
    readonly TableColumn<Person, string> name = new("name");
    readonly TableColumn<Person, Mood> mood = new("mood");
    readonly TableColumn<Pet, int> petId = new("id", true), owner = new("owner");
    readonly TableColumn<Pet, string> petName = new("name");
    readonly Table<Person> people;
    readonly Table<Pet> pets;

    public CommandHandlerTests()
    {
        var db = TestDatabase.Create("cmd_pets", "cmd_people");
        // Each WithColumn pairs a column with the Person property of the given name, which a row
        // read fills.
        people = new Table<Person>("cmd_people", db).WithColumn(id, "Id").WithColumn(name, "Name").WithColumn(age, "Age").WithColumn(mood, "Mood");
        pets = new Table<Pet>("cmd_pets", db).WithColumn(petId, "Id").WithColumn(owner, "Owner").WithColumn(petName, "Name");
        // RegisterTables works on the tables listed in db.Tables, so both are added first.
        db.Tables.AddRange([people, pets]);
        db.RegisterTables();
        // The rows are Ann 40 Calm, Bob 25 Happy and Cid 35 Sad. Ann owns Rex and Kit, Cid owns
        // Tom and Bob owns no pet.
        db.ExecuteNonQuery("INSERT INTO cmd_people VALUES (1, 'Ann', 40, 0), (2, 'Bob', 25, 1), (3, 'Cid', 35, 2);" +
            "INSERT INTO cmd_pets VALUES (1, 1, 'Rex'), (2, 3, 'Tom'), (3, 1, 'Kit');");
    }

    [Fact]
    public void ReadsOneTwoAndThreeColumnsOfTheFilteredRow()
    {
        // A filter given no sign tests equality: name = 'Cid' matches Cid, whose mood is Sad.
        Assert.Equal(Mood.Sad, people.CreateCommand().WithFilter(name, "Cid").Read(mood));
        // Filters add up: age > 30 keeps Ann and Cid, and mood = Calm then leaves only Ann.
        Assert.Equal(("Ann", 40), people.CreateCommand().WithFilter(age, 30, ">").WithFilter(mood, Mood.Calm).Read(name, age));
        // Only Bob is younger than 30.
        Assert.Equal(("Bob", 25, Mood.Happy), people.CreateCommand().WithFilter(age, 30, "<").Read(name, age, mood));
    }

    [Fact]
    public void ReadsDefaultsWhenNoRowMatches()
    {
        // No one is older than 99, so each value is its type's default: null for string, 0 for
        // int, and Calm, the enum's zero member.
        Assert.Equal((null, 0), people.CreateCommand().WithFilter(age, 99, ">").Read(name, age));
        Assert.Equal((null, 0, Mood.Calm), people.CreateCommand().WithFilter(age, 99, ">").Read(name, age, mood));
    }

    [Fact]
    public void ReadsANullAsNullAndANullableEnumAsTheEnum()
    {
        // The registered columns are NOT NULL, so that rule is dropped before Bob's name and mood
        // are set to NULL.
        people.DatabaseHandler.ExecuteNonQuery("ALTER TABLE cmd_people ALTER COLUMN name DROP NOT NULL, ALTER COLUMN mood DROP NOT NULL;" +
            "UPDATE cmd_people SET name = NULL, mood = NULL WHERE id = 2;");
        // A second column object over the same "mood" column, typed Mood?, so that a database NULL
        // reads back as null.
        var maybeMood = new TableColumn<Person, Mood?>("mood");

        Assert.Equal((null, (Mood?)null), people.CreateCommand().WithFilter(id, 2).Read(name, maybeMood));
        Assert.Equal((null, 25, (Mood?)null), people.CreateCommand().WithFilter(id, 2).Read(name, age, maybeMood));
        // ReadColumns gives one tuple per row in the order asked, so Bob's nulled row comes second
        // by ascending id.
        Assert.Equal(new (string, int, Mood?)[] { ("Ann", 40, Mood.Calm), (null, 25, null), ("Cid", 35, Mood.Sad) },
            people.CreateCommand().AscendBy(id).ReadColumns(name, age, maybeMood));
        Assert.Equal(new Mood?[] { Mood.Calm, null, Mood.Sad }, people.CreateCommand().AscendBy(id).ReadColumn(maybeMood));
        Assert.Equal(new[] { "Ann", null, "Cid" }, people.CreateCommand().AscendBy(id).ReadColumn(name));
    }

    [Fact]
    public void ReadsInTheOrderAsked()
    {
        // With no filter, Read takes the first row of the order, and the youngest person is Bob,
        // aged 25.
        Assert.Equal("Bob", people.CreateCommand().AscendBy(age).Read(name));
        // Ann (40) and Cid (35) are older than 30, and ascending age puts Cid first.
        Assert.Equal(new[] { "Cid", "Ann" }, people.CreateCommand().WithFilter(age, 30, ">").AscendBy(age).ReadColumn(name));
        Assert.Equal(new[] { ("Ann", 40, Mood.Calm), ("Cid", 35, Mood.Sad), ("Bob", 25, Mood.Happy) },
            people.CreateCommand().DescendBy(age).ReadColumns(name, age, mood));
    }

    [Fact]
    public void TryReadRowsReadsTheRowsMatchedInAnotherTable()
    {
        // Pets are read whose owner equals the id of the filtered person. Ann's id 1 matches Rex
        // and Kit, and ordering by pet name gives Kit, then Rex.
        Assert.True(people.CreateCommand().WithFilter(name, "Ann").WithCrossTableCheck(id, pets, owner).AscendBy(petName).TryReadRows(out var annsPets));
        Assert.Equal(new[] { (3, 1, "Kit"), (1, 1, "Rex") }, annsPets.Select(p => (p.Id, p.Owner, p.Name)));
        // Bob owns no pet, so TryReadRows returns false.
        Assert.False(people.CreateCommand().WithFilter(name, "Bob").WithCrossTableCheck(id, pets, owner).TryReadRows(out _));
    }

    [Fact]
    public void UpdatesOnlyTheFilteredRows()
    {
        // age < 30 matches only Bob, who becomes "Bo" with mood Sad.
        people.CreateCommand().WithFilter(age, 30, "<").WithValue(name, "Bo").WithValue(mood, Mood.Sad).Update();
        // The filter picks Tom from pets, and the check maps Tom's owner, 3, to a person id. The
        // value sets age on that person, so Cid's age goes from 35 to 36.
        pets.CreateCommand().WithFilter(petName, "Tom").WithCrossTableCheck(owner, people, id).WithValue(age, 36).Update();

        // Ann is unchanged, which shows that each update touched only its filtered row.
        Assert.Equal(new[] { ("Ann", 40, Mood.Calm), ("Bo", 25, Mood.Sad), ("Cid", 36, Mood.Sad) },
            people.CreateCommand().AscendBy(id).ReadColumns(name, age, mood));
    }
}
