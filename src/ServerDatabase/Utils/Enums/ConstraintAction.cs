namespace ServerDatabase.Utils.Enums;

/// <summary>
/// What a foreign key does when the refrenced row is updated or deleted
/// </summary>
public enum ConstraintAction
{
    /// <summary>
    /// NO_ACTION is the zero member, so an unset OnUpdate or OnDelete is NO_ACTION.
    /// </summary>
    NO_ACTION,
    CASCADE,
    RESTRICT,
    SET_DEFAULT
}
