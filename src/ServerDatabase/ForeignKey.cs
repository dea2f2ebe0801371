using ServerDatabase.Utils;
using ServerDatabase.Utils.Enums;

namespace ServerDatabase;

/// <summary>
/// Defines a Foreign key constraint
/// </summary>
public class ForeignKey : IForeignKey
{
    /// <summary>
    /// Holds the value given at init, whatever Deferrable is; the getter applies the Deferrable
    /// rule.
    /// </summary>
    bool _deferred;
    /// <summary>
    /// Defines the matching type
    /// </summary>
    public KeyMatchType MatchType { get; init; }
    /// <summary>
    /// Defines the action on a update operation
    /// </summary>
    public ConstraintAction OnUpdate { get; init; } = ConstraintAction.NO_ACTION;
    /// <summary>
    /// Defines the action on a delete operation
    /// </summary>
    public ConstraintAction OnDelete { get; init; } = ConstraintAction.NO_ACTION;
    /// <summary>
    /// Defines the table that the foreign collumn is located
    /// </summary>
    public required ITable Table { get; init; }
    /// <summary>
    /// Defines the collumn that should be refrenced
    /// </summary>
    public required ITableColumn Column { get; init; }
    /// <summary>
    /// Indicates if the constraint evaluation can be deferred
    /// </summary>
    public bool Deferrable { get; init; }
    /// <summary>
    /// Indecates if evaluation of the constraint is to be deferred by default
    /// </summary>
    public bool Deferred
    {
        // Reads true only when Deferrable is also true, so the SQL built from this key never has
        // INITIALLY DEFERRED without DEFERRABLE, which PostgreSQL rejects.
        get
        {
            return _deferred && Deferrable;
        }
        init
        {
            _deferred = value;
        }
    }
    /// <summary>
    /// Indicates if the constraint was validated
    /// </summary>
    public bool Validated { get; init; }
}
