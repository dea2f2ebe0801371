/*
 * Collects filter parameters, assigned values and a sort order through chained calls, then runs
 * them against the table it was given. Read hands a SELECT prefix, the order and the filters to
 * the table's database handler, Insert passes the values to the table, and Update builds and runs
 * a PostgreSQL UPDATE itself. Each builder method adds to or replaces state on the same instance
 * and returns it, so state accumulates across calls until one of the terminal methods reads it.
 */
using ServerDatabase.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ServerDatabase
{
    public class CommandHandler
    {
        private IBetterTable _betterTable;
        /// <summary>
        /// Filters, joined with AND in Update's WHERE clause; each keeps its own comparison sign.
        /// </summary>
        List<Parameter> Parameters = new();
        /// <summary>
        /// Column assignments used by Insert and by Update's SET list.
        /// </summary>
        List<Parameter> Values = new();
        /// <summary>
        /// Only the last AscendBy or DescendBy call counts, since each overwrites this; it stays
        /// null if neither is called.
        /// </summary>
        Order Order;
        internal CommandHandler(IBetterTable betterTable) {
            this._betterTable = betterTable;
        }

        public CommandHandler WithFilter(Parameter p) {
            Parameters.Add(p);
            return this;
        }
        public CommandHandler WithValue(Parameter p)
        {
            Values.Add(p);
            return this;
        }

        public CommandHandler WithFilter<T>(TableColumn<T> column, T value, string sign = "=") {
            return this.WithFilter(column.CreateParameter(value, sign));
        }
        public CommandHandler WithValue<T>(TableColumn<T> column, T value)
        {
            // Assignments made through this overload always use "="; only the Parameter overload
            // can carry another sign.
            return this.WithValue(column.CreateParameter(value, "="));
        }

        public CommandHandler AscendBy<T>(TableColumn<T> column)
        {
            Order = column.GetAssendingOrder();
            return this;
        }
        public CommandHandler DescendBy<T>(TableColumn<T> column)
        {
            Order = column.GetDecendingOrder();
            return this;
        }

        public T Read<T>(TableColumn<T> column)
        {
            return _betterTable.DatabaseHandler.Read<T>($"SELECT {column.Name} FROM {_betterTable.Name} WHERE", Order, Parameters.ToArray());
        }

        public void Insert()
        {
            _betterTable.Insert(this.Values.ToArray());
        }

        public void Update()
        {
            // Fails before opening any connection if the database, host, user name or password is
            // empty.
            if(string.IsNullOrEmpty(_betterTable.DatabaseHandler.DB) || string.IsNullOrEmpty(_betterTable.DatabaseHandler.IP) || string.IsNullOrEmpty(_betterTable.DatabaseHandler.Uname) || string.IsNullOrEmpty(_betterTable.DatabaseHandler.PW))
            {
                throw new Exception("Database connection not fully defined");
            }
            using (var conn = new Npgsql.NpgsqlConnection(_betterTable.DatabaseHandler.ConectionString))
            {
                // create command
                conn.Open();
                using (var cmd = new Npgsql.NpgsqlCommand()) {
                    cmd.Connection = conn;
                    string values = "";
                    foreach (var v in Values) {
                        values += $"{v.PGParameter.ParameterName} {v.Sign} @{v.PGParameter.ParameterName}, ";
                        cmd.Parameters.Add(v.PGParameter);
                    }
                    // Drops the trailing ", "; with no values the start index is negative and
                    // Remove throws, so at least one value must be added first.
                    values = values.Remove(values.Length - 2, 2);
                    string filter = "";
                    foreach (var p in Parameters) {
                        // Filter parameters are cloned and renamed f plus the current parameter
                        // count so they never clash with a value parameter for the same column;
                        // e.g. SET name with a filter on id gives "UPDATE t SET name = @name WHERE
                        // id = @f1;".
                        var f = p.PGParameter.Clone();
                        f.ParameterName = "f" + cmd.Parameters.Count;
                        filter += $"{p.PGParameter.ParameterName} {p.Sign} @{f.ParameterName} AND ";
                        cmd.Parameters.Add(f);
                    }
                    // Strips the final " AND "; with no filters no WHERE clause is added, so every
                    // row of the table is updated.
                    if (filter != "")
                        filter = " WHERE " + filter.Remove(filter.Length - 5, 5);
                    cmd.CommandText = $"UPDATE {_betterTable.Name} SET {values}{filter};";
                    cmd.Prepare();
                    cmd.ExecuteNonQuery();

                    conn.Close();
                }

            }
        }

    }

}
