/*
 * Tests Table's own insert, read and delete methods. They take filters as column parameters and
 * orders from GetAssendingOrder or GetDecendingOrder. The constructor registers tbl_books afresh
 * and inserts three books. It leaves out Odes' genre so that it takes the column default, and each
 * test then reads or changes these rows.
 */
namespace ServerDatabase.Tests;

public class TableTests
{
    public enum Genre { Novel, Poetry, Essay }
    public class Book { public int Id { get; set; } public string Title { get; set; } public int Pages { get; set; } public Genre Genre { get; set; } }

    /// <summary>
    /// These DefaultValues are what Insert stores in the columns it is not given.
    /// </summary>
    readonly TableColumn<Book, int> id = new("id", true), pages = new("pages") { DefaultValue = 100 };
    readonly TableColumn<Book, string> title = new("title") { DefaultValue = "untitled" };
    readonly TableColumn<Book, Genre> genre = new("genre") { DefaultValue = Genre.Poetry };
    readonly Table<Book> books;

    public TableTests()
    {
        var db = TestDatabase.Create("tbl_books");
        books = new Table<Book>("tbl_books", db).WithColumn(id, "Id").WithColumn(title, "Title").WithColumn(pages, "Pages").WithColumn(genre, "Genre");
        db.Tables.Add(books);
        db.RegisterTables();
        books.Insert(id.CreateParameter(1), title.CreateParameter("Dune"), pages.CreateParameter(600), genre.CreateParameter(Genre.Novel));
        // Odes is given no genre, so it is stored as Poetry.
        books.Insert(id.CreateParameter(2), title.CreateParameter("Odes"), pages.CreateParameter(80));
        books.Insert(id.CreateParameter(3), title.CreateParameter("Emma"), pages.CreateParameter(400), genre.CreateParameter(Genre.Novel));
    }

    /// <summary>
    /// Turns a row into a tuple so rows can be compared by value.
    /// </summary>
    static (int, string, int, Genre) Values(Book b) => (b.Id, b.Title, b.Pages, b.Genre);

    [Fact]
    public void InsertFillsTheColumnsNotGivenWithTheirDefaults()
    {
        // Only id is given, so title, pages and genre take their defaults: untitled, 100 and
        // Poetry.
        books.Insert(id.CreateParameter(4));

        Assert.Equal((4, "untitled", 100, Genre.Poetry), Values(books.ReadRow(id.CreateParameter(4))));
        Assert.Equal(Genre.Poetry, books.Read(genre, id.CreateParameter(2)));
    }

    [Fact]
    public void ReadsValuesAndRowsThatMatchTheFilter()
    {
        // Only Dune has more than 500 pages.
        Assert.Equal("Dune", books.Read(title, pages.CreateParameter(500, ">")));
        // No book has more than 1000 pages, so TryRead returns false.
        Assert.False(books.TryRead(title, out _, pages.CreateParameter(1000, ">")));
        Assert.True(books.TryReadRow(out var row, title.CreateParameter("Odes")));
        Assert.Equal((2, "Odes", 80, Genre.Poetry), Values(row));
        Assert.False(books.TryReadRow(out _, title.CreateParameter("Ulysses")));
    }

    [Fact]
    public void ReadsTheFirstRowAndValueOfAnOrderWithoutAFilter()
    {
        // By descending pages the order is Dune 600, Emma 400, Odes 80, so the first row is Dune.
        Assert.Equal((1, "Dune", 600, Genre.Novel), Values(books.ReadRow(pages.GetDecendingOrder())));
        Assert.True(books.TryReadRow(pages.GetAssendingOrder(), out var row));
        Assert.Equal("Odes", row.Title);
        // By descending title the order is Odes, Emma, Dune.
        Assert.Equal("Odes", books.Read(title, title.GetDecendingOrder()));
        // Ascending title puts Dune first, and Dune has 600 pages.
        Assert.True(books.TryRead(pages, title.GetAssendingOrder(), out var first));
        Assert.Equal(600, first);
    }

    [Fact]
    public void ReadsRowsAndColumnsInOrderAndUpToTheLimit()
    {
        // The novels are Dune and Emma, and ascending pages gives Emma (id 3, 400 pages) before
        // Dune (id 1, 600 pages).
        Assert.Equal(new[] { 3, 1 }, books.ReadRows(pages.GetAssendingOrder(), genre.CreateParameter(Genre.Novel)).Select(b => b.Id));
        // Dune and Emma have more than 100 pages, and descending title puts Emma first.
        Assert.True(books.TryReadRows(title.GetDecendingOrder(), out var rows, pages.CreateParameter(100, ">")));
        Assert.Equal(new[] { "Emma", "Dune" }, rows.Select(b => b.Title));
        // The limit of 2 on ascending pages keeps Odes (80) and Emma (400).
        Assert.Equal(new[] { "Odes", "Emma" }, books.ReadColumn(title, 2, pages.GetAssendingOrder()));
    }

    [Fact]
    public void ReadsANullAsNullAndANullableEnumAsTheEnum()
    {
        // title is created NOT NULL, so that rule is dropped before Odes' title is set to NULL.
        books.DatabaseHandler.ExecuteNonQuery("ALTER TABLE tbl_books ALTER COLUMN title DROP NOT NULL; UPDATE tbl_books SET title = NULL WHERE id = 2;");
        var maybeGenre = new TableColumn<Book, Genre?>("genre");

        Assert.Equal(new[] { "Dune", null, "Emma" }, books.ReadColumn(title, id.GetAssendingOrder()));
        // Read as Genre?, the column still returns each stored genre, since none of them is NULL.
        Assert.Equal(new Genre?[] { Genre.Novel, Genre.Poetry, Genre.Novel }, books.ReadColumn(maybeGenre, id.GetAssendingOrder()));
        Assert.True(books.TryRead(maybeGenre, out var genreOfOdes, id.CreateParameter(2)));
        Assert.Equal(Genre.Poetry, genreOfOdes);
    }

    [Fact]
    public void DeleteRowRemovesOnlyTheMatchingRowsAndDeleteRowsEmptiesTheTable()
    {
        // Both novels match, and both are deleted, leaving only Odes.
        books.DeleteRow(genre.CreateParameter(Genre.Novel));
        Assert.Equal(new[] { "Odes" }, books.ReadColumn(title));

        books.DeleteRows();
        // After DeleteRows, TryReadRows with no filter finds no row.
        Assert.False(books.TryReadRows(out _));
    }
}
