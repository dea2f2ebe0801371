namespace ServerDatabase.Utils.Enums;

/// <summary>
/// How a foreign key matches the refrenced columns
/// </summary>
public enum KeyMatchType
{
    /// <summary>
    /// SIMPLE is the zero member, so an unset MatchType is SIMPLE.
    /// </summary>
    SIMPLE,
    FULL
}
