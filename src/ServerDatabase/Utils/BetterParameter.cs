using Npgsql;

namespace ServerDatabase.Utils;

/// <summary>
/// A filter or value of a typed command
/// </summary>
/// <typeparam name="T">The type of the column</typeparam>
public class BetterParameter<T> : IBetterParameter
{
    /// <summary>
    /// Name of the column the parameter is for
    /// </summary>
    public string Column { get; set; }
    /// <summary>
    /// The sign used when filtering on the parameter
    /// </summary>
    public string Sign { get; set; }
    /// <summary>
    /// The value to filter against or to set
    /// </summary>
    public T Value { get; set; }

    /// <summary>
    /// Creates the SQL parameter holding the value, an enum as its underlying integer
    /// </summary>
    /// <param name="name">The name the command refers to the parameter by</param>
    public NpgsqlParameter CreateParameter(string name)
    {
        // An enum is sent as its underlying integer, so Mood.Happy goes as 1. A null value is not
        // an Enum and is passed through unchanged.
        if (Value is Enum)
            return new NpgsqlParameter(name, Convert.ChangeType(Value, Enum.GetUnderlyingType(Value.GetType())));
        return new NpgsqlParameter(name, Value);
    }
}
