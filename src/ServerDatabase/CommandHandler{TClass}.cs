/*
 * Builds and runs PostgreSQL commands through Npgsql for one table whose rows map onto the class
 * TClass, with optional links to other tables. Chained calls on a handler collect filters, values
 * to set and one ordering. WithCrossTableCheck creates a linked handler for a second table under
 * the next alias letter and records a join condition on the first handler. Each read or update
 * method walks the chain: up through the parents to list every table, then down from the root
 * through the children to join all filters and join conditions with AND. Values travel as
 * parameters named @A, @B and so on, and results come back by column name onto TClass properties
 * or by position into tuples.
 */
using Npgsql;

using ServerDatabase.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;

namespace ServerDatabase;


/// <summary>
/// used for creating commands for the database
/// </summary>
/// <typeparam name="TClass"></typeparam>
public class CommandHandler<TClass> : ICommandHandler where TClass : class, new()
{
    /// <summary>
    /// How the values will be ordered on read
    /// </summary>
    private Order? Order;
    /// <summary>
    /// Table to operate on
    /// </summary>
    private IBetterTable _betterTable;
    /// <summary>
    /// A Diccinary of raw string to normal string
    /// </summary>
    internal Dictionary<string, string> colnamesraw = new Dictionary<string, string>();
    /// <summary>
    /// A string to help with table conection
    /// </summary>
    private string ctc;

    internal List<IBetterTable> Tables = new List<IBetterTable>();

    // conditions for were
    internal List<IBetterParameter> _Parameters = new List<IBetterParameter>();
    /// <summary>
    /// Read-only view of this handler's filters. When any handler in a chain builds its WHERE
    /// clause, it reads the other handlers' filters through this property.
    /// </summary>
    public IReadOnlyList<IBetterParameter> Parameters => _Parameters.AsReadOnly();

    // values to set
    internal List<IBetterParameter> _Values = new List<IBetterParameter>();
    /// <summary>
    /// Read-only view of the values that Update writes into its SET clause. Only the handler Update
    /// is called on contributes values.
    /// </summary>
    public IReadOnlyList<IBetterParameter> Values => _Values.AsReadOnly();

    // Old values to set
    internal List<Parameter> _ValuesOld = new List<Parameter>();

    // Old conditions for were
    internal List<Parameter> _ParametersOld = new List<Parameter>();
    /// <summary>
    /// Usesd for making sure the prograem only asigns the 'as' to the right table.
    /// </summary>
    private char table_as = 'A';
    /// <summary>
    /// How this table should be refered to in sql
    /// </summary>
    public char TableAsLetter => table_as;
    internal CommandHandler(Table<TClass> betterTable)
    {
        // Root handler of a chain. It keeps the default alias 'A' and has no parent. It shares the
        // table's map from result column names to property names, which TryReadRows uses to place
        // each value on the right property.
        _betterTable = betterTable;
        this.colnamesraw = betterTable.colnamesraw;
    }
    private CommandHandler(IBetterTable betterTable, char TableAs, ICommandHandler ch)
    {
        // Linked handler, created only by WithCrossTableCheck. Its alias is one letter past its
        // creator's. Its colnamesraw is assigned by the caller after construction, because this
        // constructor receives the table only as IBetterTable.
        _betterTable = betterTable;
        _CommandHandlerParent = ch;
        this.table_as = TableAs;
    }
    internal CommandHandler<TClass> WithFilter(IBetterParameter p)
    {
        // Filters accumulate rather than replace each other. Each one becomes its own AND-joined
        // condition with its own parameter, so adding the same filter twice adds it twice.
        _Parameters.Add(p);
        return this;
    }
    internal CommandHandler<TClass> WithValue(IBetterParameter p)
    {
        // Each value becomes one 'column = @X' pair in Update's SET list, in the order added.
        // Duplicates are not merged.
        _Values.Add(p);
        return this;
    }
    internal CommandHandler<TClass> WithValue(Parameter p)
    {
        _ValuesOld.Add(p);
        return this;
    }
    /// <summary>
    /// Used when working with a filter
    /// </summary>
    /// <typeparam name="T">The type to filter</typeparam>
    /// <param name="column">The column to filter</param>
    /// <param name="value">the value to filter against</param>
    /// <param name="sign">The sign to use</param>
    /// <returns>the calling stament with the new filter.</returns>
    public CommandHandler<TClass> WithFilter<T>(TableColumn<TClass,T> column, T value, string sign = "=")
    {
        // The sign goes between the aliased column and the placeholder exactly as given. For
        // example, sign '>' with value 10 on column age, after one earlier filter, yields 'A.age >
        // @B'. The value 10 travels as a parameter, not in the SQL text.
        var betterParamter = new BetterParameter<T>();
        betterParamter.Column = column.Name;
        betterParamter.Sign = sign;
        betterParamter.Value = value;
        return this.WithFilter(betterParamter);
    }
    /// <summary>
    /// Used when you want to set a values
    /// </summary>
    /// <typeparam name="T">The type of the values</typeparam>
    /// <param name="column">the column to set</param>
    /// <param name="value">the value to set i</param>
    /// <returns>the calling commandhandler with the new value</returns>
    public CommandHandler<TClass> WithValue<T>(TableColumn<TClass, T> column, T value)
    {
        // The sign is always '='. Update writes 'column = @X' itself and does not read the sign.
        var betterParamter = new BetterParameter<T>();
        betterParamter.Column = column.Name;
        betterParamter.Sign = "=";
        betterParamter.Value = value;
        return this.WithValue(betterParamter);
    }
    /// <summary>
    /// Sets the values to be read in asending order
    /// </summary>
    /// <typeparam name="T">the type of the column</typeparam>
    /// <param name="column">the column to usee to order by</param>
    /// <returns>the calling command handler with the new Order set.</returns>
    public CommandHandler<TClass> AscendBy<T>(TableColumn<TClass,T> column)
    {
        // Only one ordering is kept, so a later AscendBy or DescendBy replaces this one. The
        // ordering affects reads only and is written with this handler's alias, so on a linked
        // handler it sorts by a column of that handler's table.
        this.Order = column.GetAssendingOrder();
        return this;
    }
    /// <summary>
    /// Sets the values to be read in decending order
    /// </summary>
    /// <typeparam name="T">the type of the column</typeparam>
    /// <param name="column">the column to usee to order by</param>
    /// <returns>the calling command handler with the new Order set.</returns>
    public CommandHandler<TClass> DescendBy<T>(TableColumn<TClass, T> column)
    {
        // Follows the same replacement rule as AscendBy and produces DESC in the generated ORDER
        // BY.
        this.Order = column.GetDecendingOrder();
        return this;
    }
    /// <summary>
    /// Used for cross table selection.
    /// </summary>
    /// <typeparam name="TOther">The class of the other table</typeparam>
    /// <typeparam name="T">the type of the columns to check against each other</typeparam>
    /// <param name="column1"></param>
    /// <param name="Table"></param>
    /// <param name="column2"></param>
    /// <returns></returns>
    public CommandHandler<TOther> WithCrossTableCheck<TOther, T>(TableColumn<TClass, T> column1, Table<TOther> Table, TableColumn<TOther, T> column2) where TOther : class, new()
    {
        // Shortcut for an equality join between the two columns.
        return this.WithCrossTableCheck<TOther, T>(column1, "=", Table, column2);
    }
    /// <summary>
    /// Used for cross table selection.
    /// </summary>
    /// <typeparam name="TOther">The class of the other table</typeparam>
    /// <typeparam name="T">the type of the columns to check against each other</typeparam>
    /// <param name="column1"></param>
    /// <param name="sign"></param>
    /// <param name="Table"></param>
    /// <param name="column2"></param>
    /// <returns></returns>
    public CommandHandler<TOther> WithCrossTableCheck<TOther,T>(TableColumn<TClass, T> column1, string sign, Table<TOther> Table, TableColumn<TOther, T> column2) where TOther : class, new()
    {
        // The join condition puts this handler's alias on column1 and the next letter on column2.
        // For example, alias 'A', column id and other column userId give 'A.id = B.userId'. The
        // condition is stored on this handler, not the child, and is emitted right after this
        // handler's own filters.
        ctc = $"{this.table_as}.{column1.Name} {sign} {(char)(this.table_as + 1)}.{column2.Name}";
        // The returned child is what later calls build on, and it points back here so reads can
        // list both tables. A second call replaces both ctc and _Child, so a handler links forward
        // to at most one other.
        CommandHandler<TOther> childCommandHandler = new CommandHandler<TOther>(Table, (char)(this.table_as + 1), this);
        _Child = childCommandHandler;
        // The child needs the other table's column map so that TryReadRows on the child maps
        // result names onto TOther properties.
        childCommandHandler.colnamesraw = Table.colnamesraw;
        return childCommandHandler;
    }
    /// <summary>
    /// the command handler that is attached to this one
    /// </summary>
    public ICommandHandler? CommandHandlerParent => _CommandHandlerParent;
    /// <summary>
    /// Set only on handlers made by WithCrossTableCheck. Null marks the root of a chain, whose
    /// alias is 'A'.
    /// </summary>
    private ICommandHandler? _CommandHandlerParent;
    /// <summary>
    /// gets the string used for cross table comparison
    /// </summary>
    public string? CTC => this.ctc;
    /// <summary>
    /// the command handler that is attached to this one
    /// </summary>
    public ICommandHandler? Child => _Child;
    /// <summary>
    /// Set by WithCrossTableCheck. Reads and updates follow these links from the root downward to
    /// collect every handler's filters and join condition.
    /// </summary>
    private ICommandHandler? _Child;
    /// <summary>
    /// gets the table this this operates on
    /// </summary>
    public IBetterTable BetterTable => _betterTable;
    /// <summary>
    /// tries to read rows
    /// </summary>
    /// <param name="Rows">the rows returned.</param>
    /// <returns>if it suceded</returns>
    /// <exception cref="Exception"></exception>
    public bool TryReadRows([NotNullWhen(true)] out TClass[]? Rows)
    {
        // Selects every column of this handler's table, each prefixed with its alias. The ', '
        // left after the last column is cut off once the loop ends.
        string command = $"SELECT ";

        foreach (var column in this.BetterTable.Colums)
        {
            command += $"{this.TableAsLetter}.{column.Name}, ";
        }
        command = command.Remove(command.Length - 2, 2);
        command += $" FROM {this._betterTable.Name} AS {this.TableAsLetter}";
        // parent climbs together with self and ends at the chain's root, where the WHERE walk
        // below starts. Each ancestor's table is added to FROM as a comma join, so the join
        // conditions in WHERE decide which row combinations are kept.
        ICommandHandler? parent = this;
        for (ICommandHandler? self = this.CommandHandlerParent; self is not null; self = self.CommandHandlerParent)
        {
            command += $", {self.BetterTable.Name} AS {self.TableAsLetter}";
            parent = self;
        }
        // WHERE is appended tentatively and is removed again below if the chain has no filter and
        // no join condition.
        command += $" WHERE";

        // All four connection settings must be non-empty. If any is missing, an exception is
        // thrown before a connection is opened.
        if (string.IsNullOrEmpty(this._betterTable.DatabaseHandler.DB)) { throw new Exception("Database conection not fully defined"); }
        if (string.IsNullOrEmpty(this._betterTable.DatabaseHandler.IP)) { throw new Exception("Database conection not fully defined"); }
        if (string.IsNullOrEmpty(this._betterTable.DatabaseHandler.Uname)) { throw new Exception("Database conection not fully defined"); }
        if (string.IsNullOrEmpty(this._betterTable.DatabaseHandler.PW)) { throw new Exception("Database conection not fully defined"); }

        // The using declarations dispose the connection and command when the method leaves,
        // whether by return or by exception.
        using var connection = new NpgsqlConnection(this._betterTable.DatabaseHandler.ConectionString);
        {
            connection.Open();

            using var cmd = new NpgsqlCommand();
            {
                cmd.Connection = connection;

                // Placeholder names run A, B, C and onward across the whole chain, in the order
                // filters are met, so every parameter name in one command is distinct.
                char parameterLetter = 'A';
                string filter = "";
                // Walks from the root down through the Child links. For each handler it adds that
                // handler's filters under its own alias, then its join condition. For example,
                // root A with a filter on id and a link to B gives 'A.id = @A AND A.id = B.userId
                // AND '.
                while (parent is not null)
                {
                    foreach (var betterParamter in parent.Parameters)
                    {
                        filter += $"{parent.TableAsLetter}.{betterParamter.Column} {betterParamter.Sign} @{parameterLetter} AND ";
                        cmd.Parameters.Add(betterParamter.CreateParameter(parameterLetter.ToString()));
                        parameterLetter++;
                    }


                    if (parent.CTC is not null)
                    {
                        filter += $"{parent.CTC} AND ";
                    }
                    parent = parent.Child;
                }

                // Drops the final ' AND ', which is five characters including its leading space.
                if (!string.IsNullOrWhiteSpace(filter))
                {
                    filter = filter.Remove(filter.Length - 5, 5);
                }

                // If there are conditions, they follow WHERE. If not, the six-character ' WHERE'
                // is cut so the statement stays valid.
                if ((!string.IsNullOrWhiteSpace(filter)) && (command.EndsWith("WHERE")))
                {
                    command += $" {filter}";
                }
                else if (command.EndsWith(" WHERE"))
                {
                    command = command.Remove(command.Length - 6, 6);
                }

                // adds the order and the ending semicolon
                command += this.Order is null ? ";" : $" ORDER BY {this.TableAsLetter}.{this.Order.Type} {(this.Order.Assending ? "ASC" : "DESC")};";

                // The statement now ends with ';'. When an ordering was set, ORDER BY alias.column
                // ASC or DESC comes before it. Prepare runs after all parameters are attached.
                cmd.CommandText = command;
                cmd.Prepare();
                var reader = cmd.ExecuteReader(CommandBehavior.Default);

                List<TClass> rows = new List<TClass>();
                while (reader.Read())
                {
                    TClass row = new TClass();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // GetName gives the result column name without the alias letter, and that
                        // name is looked up as-is in colnamesraw.
                        var o = reader.GetName(i);
                        var v = reader.GetValue(i);
                        // skip columns that do not correspond to any property of the class                        
                        if (!this.colnamesraw.ContainsKey(o))
                        {
                            // A column with no entry in the map is skipped, and the matching
                            // property keeps whatever value new TClass() gave it.
                            continue;
                        }
                        // The map supplies the property name, and reflection looks up that public
                        // property on the row's runtime type.
                        var op = row.GetType().GetProperty(this.colnamesraw[o]);
                        if (op is null)
                        {
                            // A mapped name with no matching property is reported on the console
                            // and skipped, so the rest of the row is still filled.
                            Console.WriteLine("Could not find row {0}", this.colnamesraw[o]);
                            continue;
                        }
                        // The value is assigned exactly as the provider boxed it, with no type
                        // conversion.
                        op.SetValue(row, v);
                    }
                    rows.Add(row);

                }
                // Rows is always set to an array, which is empty when nothing matched. The return
                // value is true only when at least one row was read.
                Rows = rows.ToArray();
                return rows.Any();
            }
        }
    }
    /// <summary>
    /// Reads a value from the command
    /// </summary>
    /// <typeparam name="T">The type of the value</typeparam>
    /// <param name="column">the column to check against</param>
    /// <returns>The value</returns>
    /// <exception cref="Exception"></exception>
    public T? Read<T>(TableColumn<TClass,T> column)
    {
        // Builds the same FROM and WHERE as TryReadRows but selects a single aliased column. Only
        // the first result row is used, so when several rows match, the ORDER BY decides which
        // value comes back.
        string command = $"SELECT {this.TableAsLetter}.{column.Name} FROM {this._betterTable.Name} AS {this.TableAsLetter}";
        ICommandHandler? parent = this;
        for (ICommandHandler? self = this.CommandHandlerParent; self is not null; self = self.CommandHandlerParent)
        {
            command += $", {self.BetterTable.Name} AS {self.TableAsLetter}";
            parent = self;
        }
        command += $" WHERE";
        
        // Same connection-settings check as TryReadRows.
        if (string.IsNullOrEmpty(this._betterTable.DatabaseHandler.DB)) { throw new Exception("Database conection not fully defined"); }
        if (string.IsNullOrEmpty(this._betterTable.DatabaseHandler.IP)) { throw new Exception("Database conection not fully defined"); }
        if (string.IsNullOrEmpty(this._betterTable.DatabaseHandler.Uname)) { throw new Exception("Database conection not fully defined"); }
        if (string.IsNullOrEmpty(this._betterTable.DatabaseHandler.PW)) { throw new Exception("Database conection not fully defined"); }

        using var connection = new NpgsqlConnection(this._betterTable.DatabaseHandler.ConectionString);
        {
            // Make connection
            connection.Open();
            using var cmd = new NpgsqlCommand();
            {
                // find connection
                cmd.Connection = connection;

                // Filter and join collection works exactly as in TryReadRows.
                char parameterLetter = 'A';
                string filter = "";
                // sets filter things working
                while (parent is not null)
                {
                    foreach (var betterParamter in parent.Parameters)
                    {
                        filter += $"{parent.TableAsLetter}.{betterParamter.Column} {betterParamter.Sign} @{parameterLetter} AND ";
                        cmd.Parameters.Add(betterParamter.CreateParameter(parameterLetter.ToString()));
                        parameterLetter++;
                    }


                    if (parent.CTC is not null)
                    {
                        filter += $"{parent.CTC} AND ";
                    }
                    parent = parent.Child;
                }
                if (!string.IsNullOrWhiteSpace(filter))
                {
                    filter = filter.Remove(filter.Length - 5, 5);
                }

                if ((!string.IsNullOrWhiteSpace(filter)) && (command.EndsWith("WHERE")))
                {
                    command += $" {filter}";
                }
                else if (command.EndsWith(" WHERE"))
                {
                    command = command.Remove(command.Length - 6, 6);
                }
                // adds the order and the ending semicolon
                command += this.Order is null ? ";" : $" ORDER BY {this.TableAsLetter}.{this.Order.Type} {(this.Order.Assending ? "ASC" : "DESC")};";

                cmd.CommandText = command;
                // Prepared as in TryReadRows before executing.
                cmd.Prepare();

                // ExecuteScalar yields the first column of the first row, or null when no row
                // matched.
                var result = cmd.ExecuteScalar();

                connection.Close();
                // converts read values to the right type
                if (result is DBNull || result is null)
                {
                    // Both outcomes give default(T): no row (null) and SQL NULL (DBNull). That
                    // default is null for reference and nullable types and zero-like for other
                    // value types.
                    return default;
                }
                if (typeof(T).IsEnum)
                {
                    // Enums are parsed from the value's text. A stored name such as 'Active' and a
                    // numeric text such as '2' both parse, and Enum.Parse throws if the text
                    // matches neither.
                    return (T?)Enum.Parse(typeof(T), result.ToString()!);
                }
                if (Ext.IsNullableEnum(typeof(T)))
                {
                    // For a T such as Status?, the parse uses the underlying enum type, and the
                    // result is then cast back to the nullable form.
                    return (T?)Enum.Parse(Nullable.GetUnderlyingType(typeof(T))!, result.ToString()!);
                }
                else
                {
                    // Other types are unboxed directly. T must therefore match the type the
                    // provider returns for the column, for example int for an integer column, or
                    // the cast throws InvalidCastException.
                    return (T?)result;
                }
            }
        }
    }
    /// <summary>
    /// reads a row of 2 values
    /// </summary>
    /// <typeparam name="T">the type of the column</typeparam>
    /// <typeparam name="T2">the type of the column</typeparam>
    /// <param name="column">the column</param>
    /// <param name="column2">the column</param>
    /// <returns>A tuple of 2 values</returns>
    /// <exception cref="Exception"></exception>
    public (T, T2) Read<T, T2>(TableColumn<TClass,T> column, TableColumn<TClass,T2> column2)
    {
        // Selects two columns of this handler's table under the same FROM and WHERE rules, and
        // converts only the first result row.
        string command = $"SELECT {this.TableAsLetter}.{column.Name}, {this.TableAsLetter}.{column2.Name} FROM {this._betterTable.Name} AS {this.TableAsLetter}";
        ICommandHandler? parent = this;
        for (ICommandHandler? self = this.CommandHandlerParent; self is not null; self = self.CommandHandlerParent)
        {
            command += $", {self.BetterTable.Name} AS {self.TableAsLetter}";
            parent = self;
        }
        command += $" WHERE";
        
        if (string.IsNullOrEmpty(this._betterTable.DatabaseHandler.DB)) { throw new Exception("Database conection not fully defined"); }
        if (string.IsNullOrEmpty(this._betterTable.DatabaseHandler.IP)) { throw new Exception("Database conection not fully defined"); }
        if (string.IsNullOrEmpty(this._betterTable.DatabaseHandler.Uname)) { throw new Exception("Database conection not fully defined"); }
        if (string.IsNullOrEmpty(this._betterTable.DatabaseHandler.PW)) { throw new Exception("Database conection not fully defined"); }

        using var connection = new NpgsqlConnection(this._betterTable.DatabaseHandler.ConectionString);
        {
            // Make connection
            connection.Open();
            using var cmd = new NpgsqlCommand();
            {
                // find connection
                cmd.Connection = connection;

                char parameterLetter = 'A';
                string filter = "";
                // sets filter things working
                while (parent is not null)
                {
                    foreach (var betterParamter in parent.Parameters)
                    {
                        filter += $"{parent.TableAsLetter}.{betterParamter.Column} {betterParamter.Sign} @{parameterLetter} AND ";
                        cmd.Parameters.Add(betterParamter.CreateParameter(parameterLetter.ToString()));
                        parameterLetter++;
                    }


                    if (parent.CTC is not null)
                    {
                        filter += $"{parent.CTC} AND ";
                    }
                    parent = parent.Child;
                }

                if (!string.IsNullOrWhiteSpace(filter))
                {
                    filter = filter.Remove(filter.Length - 5, 5);
                }

                if ((!string.IsNullOrWhiteSpace(filter)) && (command.EndsWith("WHERE")))
                {
                    command += $" {filter}";
                }
                else if (command.EndsWith(" WHERE"))
                {
                    command = command.Remove(command.Length - 6, 6);
                }
                // adds the order and the ending semicolon
                command += this.Order is null ? ";" : $" ORDER BY {this.TableAsLetter}.{this.Order.Type} {(this.Order.Assending ? "ASC" : "DESC")};";

                // Unlike TryReadRows and Read<T>, the command runs without Prepare.
                cmd.CommandText = command;

                var reader = cmd.ExecuteReader(CommandBehavior.Default);



                if (!reader.Read())
                {
                    // When no row matches, the default tuple is returned, for example (0, null)
                    // for (int, string).
                    return default;
                }
                // One slot per selected column. A SQL NULL leaves its slot null.
                object[] vals = new object[reader.FieldCount];
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    var v = reader.GetValue(i);
                    if (v is DBNull)
                    {
                        continue;
                    }
                    // converts read values to the right type
                    if (i == 0)
                    {
                        // Slot 0 is converted for T and slot 1 for T2. A successful enum parse
                        // fills the slot, so the raw value is not used for it.
                        if (typeof(T).IsEnum)
                        {
                            vals[i] = (T?)Enum.Parse(typeof(T), v.ToString()!);
                        }
                        if (Ext.IsNullableEnum(typeof(T)))
                        {
                            vals[i] = (T?)Enum.Parse(Nullable.GetUnderlyingType(typeof(T))!, v.ToString()!);
                        }
                    }
                    else if (i == 1)
                    {
                        if (typeof(T2).IsEnum)
                        {
                            vals[i] = (T2?)Enum.Parse(typeof(T2), v.ToString()!);
                        }
                        if (Ext.IsNullableEnum(typeof(T2)))
                        {
                            vals[i] = (T2?)Enum.Parse(Nullable.GetUnderlyingType(typeof(T2))!, v.ToString()!);
                        }
                    }

                    // Any slot that no enum parse filled takes the raw provider value, which the
                    // final casts unbox.
                    if (vals[i] is null)
                    {
                        vals[i] = v;
                    }

                }
                connection.Close();
                // The casts follow the same rule as Read<T>: the provider's boxed type must match
                // T and T2.
                return ((T)vals[0], (T2)vals[1]);
            }
        }
    }
    /// <summary>
    /// reads a row of 3 values
    /// </summary>
    /// <typeparam name="T">the type of the column</typeparam>
    /// <typeparam name="T2">the type of the column</typeparam>
    /// <typeparam name="T3">the type of the column</typeparam>
    /// <param name="column">the column</param>
    /// <param name="column2">the column</param>
    /// <param name="column3">the column</param>
    /// <returns>A tuple of 3 values</returns>
    /// <exception cref="Exception"></exception>
    public (T, T2, T3) Read<T, T2, T3>(TableColumn<TClass, T> column, TableColumn<TClass, T2> column2, TableColumn<TClass, T3> column3)
    {
        // Three-column version of Read<T, T2>. It uses only the first row and applies the same
        // per-slot conversion, with slot 2 converted for T3.
        string command = $"SELECT {this.TableAsLetter}.{column.Name}, {this.TableAsLetter}.{column2.Name}, {this.TableAsLetter}.{column3.Name} FROM {this._betterTable.Name} AS {this.TableAsLetter}";
        ICommandHandler? parent = this;
        for (ICommandHandler? self = this.CommandHandlerParent; self is not null; self = self.CommandHandlerParent)
        {
            command += $", {self.BetterTable.Name} AS {self.TableAsLetter}";
            parent = self;
        }
        command += $" WHERE";
        
        if (string.IsNullOrEmpty(this._betterTable.DatabaseHandler.DB)) { throw new Exception("Database conection not fully defined"); }
        if (string.IsNullOrEmpty(this._betterTable.DatabaseHandler.IP)) { throw new Exception("Database conection not fully defined"); }
        if (string.IsNullOrEmpty(this._betterTable.DatabaseHandler.Uname)) { throw new Exception("Database conection not fully defined"); }
        if (string.IsNullOrEmpty(this._betterTable.DatabaseHandler.PW)) { throw new Exception("Database conection not fully defined"); }

        using var connection = new NpgsqlConnection(this._betterTable.DatabaseHandler.ConectionString);
        {
            // Make connection
            connection.Open();
            using var cmd = new NpgsqlCommand();
            {
                // find connection
                cmd.Connection = connection;

                char parameterLetter = 'A';
                string filter = "";
                // sets filter things working
                while (parent is not null)
                {
                    foreach (var betterParamter in parent.Parameters)
                    {
                        filter += $"{parent.TableAsLetter}.{betterParamter.Column} {betterParamter.Sign} @{parameterLetter} AND ";
                        cmd.Parameters.Add(betterParamter.CreateParameter(parameterLetter.ToString()));
                        parameterLetter++;
                    }


                    if (parent.CTC is not null)
                    {
                        filter += $"{parent.CTC} AND ";
                    }
                    parent = parent.Child;
                }

                if (!string.IsNullOrWhiteSpace(filter))
                {
                    filter = filter.Remove(filter.Length - 5, 5);
                }

                if ((!string.IsNullOrWhiteSpace(filter)) && (command.EndsWith("WHERE")))
                {
                    command += $" {filter}";
                }
                else if (command.EndsWith(" WHERE"))
                {
                    command = command.Remove(command.Length - 6, 6);
                }
                // adds the order and the ending semicolon
                command += this.Order is null ? ";" : $" ORDER BY {this.TableAsLetter}.{this.Order.Type} {(this.Order.Assending ? "ASC" : "DESC")};";

                cmd.CommandText = command;

                var reader = cmd.ExecuteReader(CommandBehavior.Default);



                if (!reader.Read())
                {
                    // When no row matches, the default tuple is returned.
                    return default;
                }
                object[] vals = new object[reader.FieldCount];
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    var v = reader.GetValue(i);
                    if (v is DBNull)
                    {
                        continue;
                    }
                    // converts read values to the right type
                    if (i == 0)
                    {
                        if (typeof(T).IsEnum)
                        {
                            vals[i] = (T?)Enum.Parse(typeof(T), v.ToString()!);
                        }
                        if (Ext.IsNullableEnum(typeof(T)))
                        {
                            vals[i] = (T?)Enum.Parse(Nullable.GetUnderlyingType(typeof(T))!, v.ToString()!);
                        }
                    }
                    else if (i == 1)
                    {
                        if (typeof(T2).IsEnum)
                        {
                            vals[i] = (T2?)Enum.Parse(typeof(T2), v.ToString()!);
                        }
                        if (Ext.IsNullableEnum(typeof(T2)))
                        {
                            vals[i] = (T2?)Enum.Parse(Nullable.GetUnderlyingType(typeof(T2))!, v.ToString()!);
                        }
                    }
                    else if (i == 2)
                    {
                        if (typeof(T3).IsEnum)
                        {
                            vals[i] = (T3?)Enum.Parse(typeof(T3), v.ToString()!);
                        }
                        if (Ext.IsNullableEnum(typeof(T3)))
                        {
                            vals[i] = (T3?)Enum.Parse(Nullable.GetUnderlyingType(typeof(T3))!, v.ToString()!);
                        }
                    }
                    // Slots that no enum parse filled take the raw value, as in the two-column
                    // read.
                    if (vals[i] is null)
                    {
                        vals[i] = v;
                    }

                }
                connection.Close();
                // Each slot is cast to its own type parameter by position.
                return ((T)vals[0], (T2)vals[1], (T3)vals[2]);
            }
        }
    }

    /// <summary>
    /// Reads a column of values
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="column"></param>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    public T[] ReadColumn<T>(TableColumn<TClass, T> column)
    {
        // Returns one value per matching row, in ORDER BY order when an ordering was set.
        string command = $"SELECT {this.TableAsLetter}.{column.Name} FROM {this._betterTable.Name} AS {this.TableAsLetter}";
        ICommandHandler? parent = this;
        for (ICommandHandler? self = this.CommandHandlerParent; self is not null; self = self.CommandHandlerParent)
        {
            command += $", {self.BetterTable.Name} AS {self.TableAsLetter}";
            parent = self;
        }
        command += $" WHERE";
        
        if (string.IsNullOrEmpty(this._betterTable.DatabaseHandler.DB)) { throw new Exception("Database conection not fully defined"); }
        if (string.IsNullOrEmpty(this._betterTable.DatabaseHandler.IP)) { throw new Exception("Database conection not fully defined"); }
        if (string.IsNullOrEmpty(this._betterTable.DatabaseHandler.Uname)) { throw new Exception("Database conection not fully defined"); }
        if (string.IsNullOrEmpty(this._betterTable.DatabaseHandler.PW)) { throw new Exception("Database conection not fully defined"); }

        using var connection = new NpgsqlConnection(this._betterTable.DatabaseHandler.ConectionString);
        {
            // Make connection
            connection.Open();
            using var cmd = new NpgsqlCommand();
            {
                // find connection
                cmd.Connection = connection;

                char parameterLetter = 'A';
                string filter = "";
                // sets filter things working
                while (parent is not null)
                {
                    foreach (var betterParamter in parent.Parameters)
                    {
                        filter += $"{parent.TableAsLetter}.{betterParamter.Column} {betterParamter.Sign} @{parameterLetter} AND ";
                        cmd.Parameters.Add(betterParamter.CreateParameter(parameterLetter.ToString()));
                        parameterLetter++;
                    }


                    if (parent.CTC is not null)
                    {
                        filter += $"{parent.CTC} AND ";
                    }
                    parent = parent.Child;
                }
                if (!string.IsNullOrWhiteSpace(filter))
                {
                    filter = filter.Remove(filter.Length - 5, 5);
                }

                if ((!string.IsNullOrWhiteSpace(filter)) && (command.EndsWith("WHERE")))
                {
                    command += $" {filter}";
                }
                else if (command.EndsWith(" WHERE"))
                {
                    command = command.Remove(command.Length - 6, 6);
                }
                // adds the order and the ending semicolon
                command += this.Order is null ? ";" : $" ORDER BY {this.TableAsLetter}.{this.Order.Type} {(this.Order.Assending ? "ASC" : "DESC")};";

                cmd.CommandText = command;

                var reader = cmd.ExecuteReader(CommandBehavior.Default);

                List<T> vals = new List<T>();
                // returns false if no more rows
                while (reader.Read())
                {
                    // Only one column is selected, so index 0 is read for every row.
                    var v = reader.GetValue(0);
                    // converts read values to the right type
                    if (v is DBNull)
                    {
                        // A SQL NULL adds default(T), so the array always has one entry per row.
                        vals.Add(default);
                    }
                    else if (Ext.IsNullableEnum(typeof(T)))
                    {
                        // A nullable enum is parsed from the value's text using its underlying
                        // enum type.
                        vals.Add((T)Enum.Parse(Nullable.GetUnderlyingType(typeof(T))!, v.ToString()!));
                    }
                    else
                    {
                        // Every other T, a plain enum type included, is unboxed straight from the
                        // provider's value.
                        vals.Add((T)v);
                    }
                }

                // When no row matches, the array is empty.
                return vals.ToArray();
            }
        }
    }

    /// <summary>
    /// Reads a row of columns
    /// </summary>
    /// <typeparam name="T">The type of the column</typeparam>
    /// <typeparam name="T2">The type of the column</typeparam>
    /// <typeparam name="T3">The type of the column</typeparam>
    /// <param name="column">The column</param>
    /// <param name="column2">The column</param>
    /// <param name="column3">The column</param>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    public (T, T2, T3)[] ReadColumns<T, T2, T3>(TableColumn<TClass, T> column, TableColumn<TClass, T2> column2, TableColumn<TClass, T3> column3)
    {
        // Multi-row version of Read<T, T2, T3>. Each result row becomes one tuple with the same
        // per-slot conversion.
        string command = $"SELECT {this.TableAsLetter}.{column.Name}, {this.TableAsLetter}.{column2.Name}, {this.TableAsLetter}.{column3.Name} FROM {this._betterTable.Name} AS {this.TableAsLetter}";
        ICommandHandler? parent = this;
        for (ICommandHandler? self = this.CommandHandlerParent; self is not null; self = self.CommandHandlerParent)
        {
            command += $", {self.BetterTable.Name} AS {self.TableAsLetter}";
            parent = self;
        }
        command += $" WHERE";
        
        if (string.IsNullOrEmpty(this._betterTable.DatabaseHandler.DB)) { throw new Exception("Database conection not fully defined"); }
        if (string.IsNullOrEmpty(this._betterTable.DatabaseHandler.IP)) { throw new Exception("Database conection not fully defined"); }
        if (string.IsNullOrEmpty(this._betterTable.DatabaseHandler.Uname)) { throw new Exception("Database conection not fully defined"); }
        if (string.IsNullOrEmpty(this._betterTable.DatabaseHandler.PW)) { throw new Exception("Database conection not fully defined"); }

        using var connection = new NpgsqlConnection(this._betterTable.DatabaseHandler.ConectionString);
        {
            // Make connection
            connection.Open();
            using var cmd = new NpgsqlCommand();
            {
                // find connection
                cmd.Connection = connection;

                char parameterLetter = 'A';
                string filter = "";
                // sets filter things working
                while (parent is not null)
                {
                    foreach (var betterParamter in parent.Parameters)
                    {
                        filter += $"{parent.TableAsLetter}.{betterParamter.Column} {betterParamter.Sign} @{parameterLetter} AND ";
                        cmd.Parameters.Add(betterParamter.CreateParameter(parameterLetter.ToString()));
                        parameterLetter++;
                    }


                    if (parent.CTC is not null)
                    {
                        filter += $"{parent.CTC} AND ";
                    }
                    parent = parent.Child;
                }

                if (!string.IsNullOrWhiteSpace(filter))
                {
                    filter = filter.Remove(filter.Length - 5, 5);
                }

                if ((!string.IsNullOrWhiteSpace(filter)) && (command.EndsWith("WHERE")))
                {
                    command += $" {filter}";
                }
                else if (command.EndsWith(" WHERE"))
                {
                    command = command.Remove(command.Length - 6, 6);
                }
                // adds the order and the ending semicolon
                command += this.Order is null ? ";" : $" ORDER BY {this.TableAsLetter}.{this.Order.Type} {(this.Order.Assending ? "ASC" : "DESC")};";

                cmd.CommandText = command;

                var reader = cmd.ExecuteReader(CommandBehavior.Default);



                List<(T, T2, T3)> vals = new List<(T, T2, T3)>();
                while (reader.Read())
                {
                    // A fresh slot array for each row keeps values from separate rows apart. For
                    // example, a NULL that follows a non-NULL value in the same column still stays
                    // null.
                    object[] vals2 = new object[reader.FieldCount];
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var v = reader.GetValue(i);
                        if (v is DBNull)
                        {
                            continue;
                        }
                        // converts read values to the right type
                        if (i == 0)
                        {
                            if (typeof(T).IsEnum)
                            {
                                vals2[i] = (T?)Enum.Parse(typeof(T), v.ToString()!);
                            }
                            if (Ext.IsNullableEnum(typeof(T)))
                            {
                                vals2[i] = (T?)Enum.Parse(Nullable.GetUnderlyingType(typeof(T))!, v.ToString()!);
                            }
                        }
                        else if (i == 1)
                        {
                            if (typeof(T2).IsEnum)
                            {
                                vals2[i] = (T2?)Enum.Parse(typeof(T2), v.ToString()!);
                            }
                            if (Ext.IsNullableEnum(typeof(T2)))
                            {
                                vals2[i] = (T2?)Enum.Parse(Nullable.GetUnderlyingType(typeof(T2))!, v.ToString()!);
                            }
                        }
                        else if (i == 2)
                        {
                            if (typeof(T3).IsEnum)
                            {
                                vals2[i] = (T3?)Enum.Parse(typeof(T3), v.ToString()!);
                            }
                            if (Ext.IsNullableEnum(typeof(T3)))
                            {
                                vals2[i] = (T3?)Enum.Parse(Nullable.GetUnderlyingType(typeof(T3))!, v.ToString()!);
                            }
                        }
                        if (vals2[i] is null)
                        {
                            vals2[i] = v;
                        }

                    }
                    // The slots are cast by position into a tuple and added in reader order.
                    vals.Add(((T)vals2[0], (T2)vals2[1], (T3)vals2[2]));
                }
                connection.Close();
                return vals.ToArray();
            }
        }
    }
    /// <summary>
    /// Updates a set of values
    /// </summary>
    /// <exception cref="Exception"></exception>
    /// <exception cref="NullReferenceException"></exception>
    public void Update()
    {
        // Targets this handler's table under its alias. Tables of linked parent handlers join
        // through PostgreSQL's UPDATE ... FROM form.
        string command = $"UPDATE {this.BetterTable.Name} AS {this.TableAsLetter} SET ";
        ICommandHandler? parent = this;
        ICommandHandler? self = this.CommandHandlerParent;

        using var connection = new NpgsqlConnection(this._betterTable.DatabaseHandler.ConectionString);
        {
            // Make connection
            connection.Open();
            using var cmd = new NpgsqlCommand();
            {
                // find connection
                cmd.Connection = connection;

                string v = "";
                
                char parameterLetter = 'A';
                // SET pairs use bare column names, because PostgreSQL does not accept a table
                // qualifier on SET targets. Their placeholders take the first letters, so the
                // filters continue from the next letter.
                foreach (var betterParams in this.Values)
                {
                    v += $"{betterParams.Column} = @{parameterLetter}, ";
                    
                    cmd.Parameters.Add(betterParams.CreateParameter(parameterLetter.ToString()));
                    parameterLetter++;
                }
                // Cuts the trailing ', ' and adds one space. For example, two values give 'SET
                // name = @A, age = @B '.
                command += v.Remove(v.Length-2, 2) + " ";

                string f = "";
                // FROM is written only when this handler has a parent.
                if (self is not null)
                {
                    f += "FROM ";
                }
                // Lists each ancestor's table, nearest first, and leaves parent at the root for
                // the WHERE walk. This handler's own table is already the UPDATE target, so it is
                // not listed again.
                while (self is not null)
                {
                    f += $"{self.BetterTable.Name} AS {self.TableAsLetter}, ";
                    parent = self;
                    self = self.CommandHandlerParent;
                }
                if (f.Length > 0)
                {
                    command += f.Remove(f.Length - 2, 2) + " ";
                }
                v = "";
                // Same root-to-child walk as in the reads, with placeholder letters continuing
                // after the SET values.
                while (parent is not null)
                {
                    foreach (var betterParamter in parent.Parameters)
                    {
                        v += $"{parent.TableAsLetter}.{betterParamter.Column} {betterParamter.Sign} @{parameterLetter} AND ";
                        cmd.Parameters.Add(betterParamter.CreateParameter(parameterLetter.ToString()));
                        parameterLetter++;
                    }


                    if (parent.CTC is not null)
                    {
                        v += $"{parent.CTC} AND ";
                    }
                    parent = parent.Child;
                }
                if (!string.IsNullOrWhiteSpace(v))
                {
                    // Removes only 'AND ', which is four characters. The space left behind matches
                    // the trailing space of the other branches and is trimmed by the final step.
                    v = v.Remove(v.Length - 4, 4);
                    command += "WHERE " + v;
                }
                // removes last character
                command = command.Remove(command.Length-1, 1) + ";";

                // Every branch leaves exactly one trailing space, which the step above replaces
                // with ';'. For example, value name plus filter id give 'UPDATE users AS A SET
                // name = @A WHERE A.id = @B;'.
                cmd.CommandText = command;
                cmd.Prepare();
                // The row count from ExecuteNonQuery is not returned to the caller.
                cmd.ExecuteNonQuery();

                connection.Close();
            }
        }
    }
}
