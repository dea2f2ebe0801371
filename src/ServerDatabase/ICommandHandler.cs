/*
 * Describes a node in a chain of command handlers: parent and child links, parameter and value
 * lists, a char for its table, and the table itself.
 */
using ServerDatabase.Utils;
using System.Collections.Generic;

namespace ServerDatabase
{
    public interface ICommandHandler
    {
        string CTC { get; }
        char TableAsLetter { get; }
        ICommandHandler CommandHandlerParent { get; }// Parent, so we can get the parent table
        ICommandHandler Child { get; }
        IReadOnlyList<IBetterParameter> Parameters { get; }
        IReadOnlyList<IBetterParameter> Values { get; }
        IBetterTable BetterTable { get; }
    }
}
