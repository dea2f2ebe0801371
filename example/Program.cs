/*
 * Connects to a database whose address and credentials come from PG* environment variables, then
 * maps two linked tables onto the Author and Book classes and exercises them. Each column object
 * defines its table and is reused to build parameters, filters and orderings. Both tables are
 * added to db before RegisterTables, then emptied and refilled, so every run reads, updates and
 * deletes the same rows.
 */
using ServerDatabase;
using ServerDatabase.Utils.Enums;

Func<string, string> env = Environment.GetEnvironmentVariable;
// Host and port are joined as "host:port"; an unset variable returns null, which interpolation
// renders as an empty segment.
var db = new Database($"{env("PGHOST")}:{env("PGPORT")}", env("PGDATABASE"), env("PGUSER"), env("PGPASSWORD"), "ServerDatabase example");

var authorId = new TableColumn<Author, int>("id", true);
var authorName = new TableColumn<Author, string>("name");
// nameof keeps each mapped property name in step with the class when a property is renamed.
var authors = new Table<Author>("example_authors", db)
    .WithColumn(authorId, nameof(Author.Id))
    .WithColumn(authorName, nameof(Author.Name));

var bookId = new TableColumn<Book, int>("id", true);
var bookAuthor = new TableColumn<Book, int>("author_id")
{
    ForeignKey = new ForeignKey { Table = authors, Column = authorId, OnDelete = ConstraintAction.CASCADE }
};
var bookTitle = new TableColumn<Book, string>("title");
var bookYear = new TableColumn<Book, int>("year");
var bookGenre = new TableColumn<Book, Genre>("genre") { DefaultValue = Genre.Novel };
var books = new Table<Book>("example_books", db)
    .WithColumn(bookId, nameof(Book.Id))
    .WithColumn(bookAuthor, nameof(Book.AuthorId))
    .WithColumn(bookTitle, nameof(Book.Title))
    .WithColumn(bookYear, nameof(Book.Year))
    .WithColumn(bookGenre, nameof(Book.Genre));

db.Tables.Add(authors);
db.Tables.Add(books);
db.RegisterTables();
// Books are cleared before authors, the reverse of the order in which they depend on each other.
books.DeleteRows();
authors.DeleteRows();

authors.Insert(authorId.CreateParameter(1), authorName.CreateParameter("Jane Austen"));
authors.Insert(authorId.CreateParameter(2), authorName.CreateParameter("Frank Herbert"));
// These two inserts pass no genre and leave it to the column's Genre.Novel default, while Dune
// passes ScienceFiction.
books.Insert(bookId.CreateParameter(1), bookAuthor.CreateParameter(1), bookTitle.CreateParameter("Emma"), bookYear.CreateParameter(1815));
books.Insert(bookId.CreateParameter(2), bookAuthor.CreateParameter(1), bookTitle.CreateParameter("Persuasion"), bookYear.CreateParameter(1817));
books.Insert(bookId.CreateParameter(3), bookAuthor.CreateParameter(2), bookTitle.CreateParameter("Dune"), bookYear.CreateParameter(1965),
    bookGenre.CreateParameter(Genre.ScienceFiction));

Console.WriteLine("Books after 1816, newest first:");
// With the rows above, year > 1816 keeps Persuasion (1817) and Dune (1965), and the descending
// order prints Dune first.
foreach (var book in books.ReadRows(bookYear.GetDecendingOrder(), bookYear.CreateParameter(1816, ">")))
    Console.WriteLine($"  {book.Title} ({book.Year}, {book.Genre})");

Console.WriteLine("Books by Jane Austen:");
// The cross-table check pairs authorId with bookAuthor, the same link the foreign key declares.
var austen = authors.CreateCommand().WithFilter(authorName, "Jane Austen").WithCrossTableCheck(authorId, books, bookAuthor);
foreach (var title in austen.AscendBy(bookTitle).ReadColumn(bookTitle))
    Console.WriteLine($"  {title}");

books.CreateCommand().WithFilter(bookTitle, "Emma").WithValue(bookYear, 1816).Update();
// After the update this reads 1816 instead of the inserted 1815.
Console.WriteLine($"Emma is now dated {books.Read(bookYear, bookTitle.CreateParameter("Emma"))}");

books.DeleteRow(bookTitle.CreateParameter("Dune"));
// With Dune gone, Emma and Persuasion remain, sorted by title.
Console.WriteLine($"Books left: {string.Join(", ", books.ReadColumn(bookTitle, bookTitle.GetAssendingOrder()))}");

public enum Genre { Novel, ScienceFiction }
public class Author { public int Id { get; set; } public string Name { get; set; } }
public class Book
{
    public int Id { get; set; }
    public int AuthorId { get; set; }
    public string Title { get; set; }
    public int Year { get; set; }
    public Genre Genre { get; set; }
}
