namespace ServerDatabase.Utils;

/// <summary>
/// A column of a table, whatever its type
/// </summary>
public interface ITableColumn
{
    /// <summary>
    /// Name of the column
    /// </summary>
    string Name { get; }
    /// <summary>
    /// Indicates if the column is part of the primary key
    /// </summary>
    bool IsPrimaryKey { get; }
    /// <summary>
    /// Version of the column, kept in table_versions
    /// </summary>
    long ColumnVersion { get; }
    /// <summary>
    /// Optional foreign key relation
    /// </summary>
    IForeignKey ForeignKey { get; }
    /// <summary>
    /// The name of the column's type in the database
    /// </summary>
    string GetDatabaseTypeStr();
    /// <summary>
    /// The default value in SQL, null if there is none
    /// </summary>
    string GetDefaultStr();
    /// <summary>
    /// Creates a parameter holding the default value
    /// </summary>
    Parameter CreateDefaultParameter(string sign);
}
