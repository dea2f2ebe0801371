using Npgsql;

namespace ServerDatabase.Utils;

/// <summary>
/// A filter or value of a typed command
/// </summary>
public interface IBetterParameter
{
    /// <summary>
    /// Name of the column the parameter is for
    /// </summary>
    string Column { get; }
    /// <summary>
    /// The sign used when filtering on the parameter
    /// </summary>
    string Sign { get; }
    /// <summary>
    /// Creates the SQL parameter holding the value
    /// </summary>
    /// <param name="name">The name the command refers to the parameter by</param>
    NpgsqlParameter CreateParameter(string name);
}
