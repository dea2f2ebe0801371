using ServerDatabase.Utils.Enums;

namespace ServerDatabase.Utils;

/// <summary>
/// A Foreign key constraint
/// </summary>
public interface IForeignKey
{
    /// <summary>
    /// The matching type
    /// </summary>
    KeyMatchType MatchType { get; }
    /// <summary>
    /// The action on a update operation
    /// </summary>
    ConstraintAction OnUpdate { get; }
    /// <summary>
    /// The action on a delete operation
    /// </summary>
    ConstraintAction OnDelete { get; }
    /// <summary>
    /// The table that the foreign collumn is located
    /// </summary>
    ITable Table { get; }
    /// <summary>
    /// The collumn that is refrenced
    /// </summary>
    ITableColumn Column { get; }
    /// <summary>
    /// Indicates if the constraint evaluation can be deferred
    /// </summary>
    bool Deferrable { get; }
    /// <summary>
    /// Indecates if evaluation of the constraint is deferred by default
    /// </summary>
    bool Deferred { get; }
    /// <summary>
    /// Indicates if the constraint was validated
    /// </summary>
    bool Validated { get; }
}
