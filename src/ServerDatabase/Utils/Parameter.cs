using Npgsql;

namespace ServerDatabase.Utils;

/// <summary>
/// A SQL parameter and the sign it is compared with
/// </summary>
public class Parameter
{
    /// <summary>
    /// The parameter handed to the command, named as its column
    /// </summary>
    public NpgsqlParameter PGParameter { get; init; }
    /// <summary>
    /// The sign used when filtering on the parameter (eg. "=", ">")
    /// </summary>
    public string Sign { get; init; }
}
