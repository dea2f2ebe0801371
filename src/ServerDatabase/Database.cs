/*
 * Holds the connection settings for a PostgreSQL server reached through Npgsql and runs statements
 * against it. The constructor stores host, database, credentials and an optional application name.
 * Every direct operation first checks that host, database, user and password are set. Except
 * CreateConnection, each then opens its own connection from the composed string, runs one command
 * and closes it, so no call shares a connection with another. RegisterTables records each column's
 * version in VersionsTable, then updates the tables, then their foreign keys. The Read and
 * ReadColumns overloads join parameter filters with AND onto a query ending in WHERE, add an
 * optional ORDER BY and convert the returned values, parsing enum targets from their text.
 */
using Microsoft.VisualBasic;
using Npgsql;
using ServerDatabase.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ServerDatabase
{
    /// <summary>
    /// Defines the connection to a database
    /// </summary>
    public sealed class Database
    {
        /// <summary>
        /// Host name placed after Host= in the connection string. It stays null when the
        /// constructor gets a blank value, and then every direct operation throws until it is set.
        /// </summary>
        internal string IP;
        /// <summary>
        /// Database name. Like the other three connection fields, it is assigned only for non-blank
        /// input, and all four are checked with IsNullOrEmpty before any connection is built.
        /// </summary>
        internal string DB;
        internal string Uname;
        internal string PW;
        /// <summary>
        /// Rebuilt each time it is read, so changes to the fields or to CommandTimeout show up in
        /// the next connection. CName is appended after Host as it stands because it already
        /// carries its own separator: a custom name of worker ends the string with
        /// Host=&lt;host&gt;;ApplicationName=worker, while an empty CName ends it at the host.
        /// </summary>
        internal string ConectionString => $"SSL Mode=Prefer;Persist Security Info=True;Password={PW};Username={Uname};CommandTimeout={CommandTimeout};Database={DB};Host={IP}{CName}";
        /// <summary>
        /// List of all keapt tables
        /// </summary>
        public List<IBetterTable> Tables { get; } = new List<IBetterTable>();
        /// <summary>
        /// If changed might break database changes, use only for testing
        /// </summary>
        internal int CommandTimeout { get; set; } = 20;
        /// <summary>
        /// Holds either an empty string or the full ;ApplicationName= fragment, never the bare
        /// name, so it can be concatenated straight onto the connection string.
        /// </summary>
        internal string CName = "";
        /// <summary>
        /// Defines the connection to a database
        /// </summary>
        /// <param name="IpAddress"></param>
        /// <param name="Database"></param>
        /// <param name="Username"></param>
        /// <param name="Password"></param>
        /// <param name="CustomeName">gets shown in database as connection name</param>
        /// <param name="CommandTimeout"></param>
        /// <exception cref="Exception"></exception>
        public Database(string IpAddress, string Database, string Username, string Password, string? CustomeName = null, int CommandTimeout = 20)
        {
            // Blank or whitespace arguments are skipped rather than rejected, which leaves the
            // field null. The failure shows up later, as the not fully defined exception from
            // whichever method first needs a connection.
            if (!String.IsNullOrWhiteSpace(IpAddress))
            {
                IP = IpAddress;
            }
            if (!String.IsNullOrWhiteSpace(Database))
            {
                DB = Database;
            }
            if (!String.IsNullOrWhiteSpace(Username))
            {
                Uname = Username;
            }
            if (!String.IsNullOrWhiteSpace(Password))
            {
                PW = Password;
            }
            // The name gets the separator and key here, so ConectionString can append it
            // unchanged. A blank name sets the fragment to empty.
            if (!string.IsNullOrWhiteSpace(CustomeName))
            {
                CName = ";ApplicationName=" + CustomeName;
            }
            else
            {
                CName = "";
            }
            // VersionsTable is built before the timeout argument is stored, so while it is being
            // constructed CommandTimeout still holds the initializer value 20.
            VersionsTable = new(this);
            this.CommandTimeout = CommandTimeout;
        }
        /// <summary>
        /// Registeres any added tables
        /// </summary>
        public void RegisterTables()
        {
            // For each registered table and each of its columns, adds an Int64 column to
            // VersionsTable named table_column, with the column's ColumnVersion as its default.
            // For example, column age of table users becomes users_age. All such columns are added
            // before VersionsTable is updated once.
            foreach (var item in Tables)
            {
                foreach (var item2 in item.Colums)
                {
                    VersionsTable.WithColumn(new TableColumn<TableVersions.blankrow, Int64>(item.Name + "_" + item2.Name, false) { DefaultValue = item2.ColumnVersion}, item.Name + "_" + item2.Name);
                }
            }
            // The versions table is brought up to date before any registered table is updated.
            VersionsTable.UpdateTable();
            foreach (var item in Tables)
            {
                item.UpdateTable();
            }
            // Foreign keys are edited in a separate pass after every table has been updated, so a
            // key may refer to a table or column that comes later in Tables.
            foreach (var item in Tables)
            {
                item.EditForeignKeys();
            }
        }
        /// <summary>
        /// >DO NOT USE<
        /// </summary>
        public TableVersions VersionsTable { get; }

        /// <summary>
        /// >Bypasses the the tables!!

        /// </summary>
        /// <param name="table">Name of the table to create</param>
        /// <exception cref="Exception"></exception>
        [Obsolete]
        public void CreateTable(string table, params ITableColumn[] Parameters)
        {
            // Builds the statement by hand. Each column becomes its name, its database type and
            // NOT NULL, and primary-key columns are gathered into one trailing PRIMARY KEY clause.
            // For columns id (primary key) and name on table users, the text is CREATE TABLE
            // public.users(id <type> NOT NULL, name <type> NOT NULL, PRIMARY KEY (id));.
            if (string.IsNullOrEmpty(DB) || string.IsNullOrEmpty(IP) || string.IsNullOrEmpty(Uname) ||  string.IsNullOrEmpty(PW))
            {
                throw new Exception("Database conection not fully defined");
            }
            using (NpgsqlConnection sqlConnection = new NpgsqlConnection(ConectionString))
            {
                sqlConnection.Open();
                using (NpgsqlCommand cmd = new NpgsqlCommand())
                {
                    cmd.Connection = sqlConnection;

                    string s = "CREATE TABLE public." + table + "(";
                    string k = "";
                    foreach (ITableColumn item in Parameters)
                    {
                        s += item.Name + " " + item.GetDatabaseTypeStr();
                        if (item.IsPrimaryKey)
                        {
                            // Opens the clause on the first key column and separates later ones
                            // with commas, giving a composite key such as PRIMARY KEY (a, b).
                            k += (k == "" ? "PRIMARY KEY (" : ", ") + item.Name;
                        }
                        s += " NOT NULL, ";
                    }
                    // With no key, the comma and space left after the last column are cut before
                    // the parenthesis is closed. With a key, the key clause follows that separator
                    // directly.
                    if (k == "")
                    {
                        s = s.Remove(s.Length - 2, 2) + ");";
                    }
                    else
                    {
                        s += k + "));";
                    }
                    cmd.CommandText = s;

                    cmd.Prepare();
                    cmd.ExecuteNonQuery();
                    sqlConnection.Close();

                }
            }
        }
        /// <summary>
        ///>Intended for internal use
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public NpgsqlConnection CreateConnection()
        {
            // Returns the connection unopened. The caller owns it and must open and dispose it,
            // unlike the other methods here, which manage their own connection.
            if (string.IsNullOrEmpty(DB) || string.IsNullOrEmpty(IP) || string.IsNullOrEmpty(Uname) || string.IsNullOrEmpty(PW))
            {
                throw new Exception("Database conection not fully defined");
            }
            return new NpgsqlConnection(ConectionString);
        }
        /// <summary>
        /// Bypasses the the tables!!
        /// </summary>
        /// <param name="command">Any command the return nothing (eg. create something)</param>
        /// <exception cref="Exception"></exception>
        public void ExecuteNonQuery(string command)
        {
            // Runs the text exactly as given on its own connection, with no parameters and none of
            // the WHERE or ORDER BY rewriting the Read methods do.
            if (string.IsNullOrEmpty(DB) || string.IsNullOrEmpty(IP) || string.IsNullOrEmpty(Uname) || string.IsNullOrEmpty(PW))
            {
                throw new Exception("Database conection not fully defined");
            }
            using (NpgsqlConnection sqlConnection = new NpgsqlConnection(ConectionString))
            {
                sqlConnection.Open();
                using (NpgsqlCommand cmd = new NpgsqlCommand())
                {
                    cmd.Connection = sqlConnection;
                    cmd.CommandText = command;
                    cmd.ExecuteNonQuery();
                    sqlConnection.Close();
                }
            }
        }

        /// <summary>
        /// >Bypasses the the tables!!<

        /// </summary>
        /// <typeparam name="T">Return type</typeparam>
        /// <param name="command">Any command expected to return something</param>
        /// <param name="Order"></param>
        /// <param name="Parameters">commands parameters</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public T? Read<T>(string command, Order? order = null, params Parameter[] Parameters)
        {
            // Returns only the first column of the first row, through ExecuteScalar. The command
            // text is rewritten first: a trailing semicolon is dropped, filters from Parameters
            // are appended if the text ends in WHERE, a dangling WHERE is removed when there are
            // no filters, an optional ORDER BY is added and the semicolon is put back.
            if (string.IsNullOrEmpty(DB) || string.IsNullOrEmpty(IP) || string.IsNullOrEmpty(Uname) || string.IsNullOrEmpty(PW))
            {
                throw new Exception("Database conection not fully defined");
            }
            using (NpgsqlConnection sqlConnection = new NpgsqlConnection(ConectionString))
            {
                sqlConnection.Open();
                using (NpgsqlCommand cmd = new NpgsqlCommand())
                {
                    cmd.Connection = sqlConnection;
                    var s = "";
                    foreach (Parameter item in Parameters)
                    {
                        // Each parameter becomes its name, comparison sign and placeholder, and
                        // the pieces are joined by AND. Parameters id with = and age with > give
                        // id = @id AND age > @age AND, before the trailing separator is cut. Every
                        // parameter is attached to the command even when its filter text is not
                        // appended.
                        s += $"{item.PGParameter.ParameterName} {item.Sign} @{item.PGParameter.ParameterName} AND ";
                        cmd.Parameters.Add(item.PGParameter);
                    }
                    // The semicolon is stripped so the WHERE test and any appended clauses see the
                    // real end of the query.
                    if (command.EndsWith(";"))
                    {
                        command = command.Remove(command.Length - 1, 1);
                    }
                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        // Removes the five characters of the last " AND " separator.
                        s = s.Remove(s.Length - 5, 5);
                    }
                    // Filters are appended only when the query ends exactly with WHERE. Otherwise
                    // the text is left as it is, and it may use the attached @ placeholders
                    // itself.
                    if (!string.IsNullOrWhiteSpace(s) && command.EndsWith("WHERE"))
                    {
                        command = command + " " + s;
                    }
                    // WHERE is still at the end here only when there were no filters. The six
                    // removed characters are the space and WHERE, so SELECT x FROM t WHERE becomes
                    // SELECT x FROM t.
                    if (command.EndsWith("WHERE"))
                    {
                        command = command.Remove(command.Length - 6, 6);
                    }
                    // With order Type age and Assending false, the suffix is ORDER BY age DESC.
                    // Type is inserted as text, not as a parameter.
                    if (order != null)
                    {
                        command += " ORDER BY " + order.Type + " ";
                    }
                    if (order != null && order.Assending)
                    {
                        command += "ASC";
                    }
                    else if(order != null)
                    {
                        command += "DESC";
                    }
                    command += ";";
                    cmd.CommandText = command;


                    // ExecuteScalar yields null when there are no rows and DBNull for a SQL NULL;
                    // both map to default(T).
                    var resultat = cmd.ExecuteScalar();
                    sqlConnection.Close();


                    if (resultat is DBNull || resultat == null)
                    {
                        return default;
                    }
                    else if (typeof(T).IsEnum)
                    {
                        // Enum targets are parsed from the value's text, so Enum.Parse accepts
                        // either a stored member name or its numeric value written as a string.
                        return (T)Enum.Parse(typeof(T), resultat.ToString());
                    }
                    else if (Ext.IsNullableEnum(typeof(T)))
                    {
                        // For Nullable<TEnum> the parse uses the underlying enum type, and the
                        // boxed enum then unboxes into the nullable T.
                        return (T)Enum.Parse(Nullable.GetUnderlyingType(typeof(T)), resultat.ToString());
                    }
                    // Other types are unboxed directly, so T must match the provider's type
                    // exactly. For example, a PostgreSQL bigint arrives as long and cannot be read
                    // as int.
                    return (T)resultat;
                }
            }
        }

        /// <summary>
        /// >Bypasses the the tables!!<

        /// </summary>
        /// <typeparam name="T"> Return type 1 </typeparam>
        /// <typeparam name="T2">Return type 2</typeparam>
        /// <param name="command">Any command expected to return something</param>
        /// <param name="Order"></param>
        /// <param name="Parameters">commands parameters</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public (T, T2) Read<T, T2>(string command, Order? order = null, params Parameter[] Parameters)
        {
            // Does the same query rewriting as the single-value Read, but reads only the first row
            // through a data reader and returns its first two columns as a tuple. When there is no
            // row it returns the default tuple.
            if (string.IsNullOrEmpty(DB) || string.IsNullOrEmpty(IP) || string.IsNullOrEmpty(Uname) || string.IsNullOrEmpty(PW))
            {
                throw new Exception("Database conection not fully defined");
            }
            using (NpgsqlConnection sqlConnection = new NpgsqlConnection(ConectionString))
            {
                sqlConnection.Open();
                using (NpgsqlCommand cmd = new NpgsqlCommand())
                {
                    cmd.Connection = sqlConnection;
                    var s = "";
                    foreach (Parameter item in Parameters)
                    {
                        s += $"{item.PGParameter.ParameterName} {item.Sign} @{item.PGParameter.ParameterName} AND ";
                        cmd.Parameters.Add(item.PGParameter);
                    }
                    if (command.EndsWith(";"))
                    {
                        command = command.Remove(command.Length - 1, 1);
                    }
                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        s = s.Remove(s.Length - 5, 5);
                    }
                    if (!string.IsNullOrWhiteSpace(s) && command.EndsWith("WHERE"))
                    {
                        command = command + " " + s;
                    }
                    if (command.EndsWith("WHERE"))
                    {
                        command = command.Remove(command.Length - 6, 6);
                    }
                    if (order != null)
                    {
                        command += " ORDER BY " + order.Type + " ";
                    }
                    if (order != null && order.Assending)
                    {
                        command += "ASC";
                    }
                    else if (order != null)
                    {
                        command += "DESC";
                    }
                    command += ";";
                    cmd.CommandText = command;
                    var resultat = cmd.ExecuteReader();
                    if (!resultat.Read())
                    {
                        // Returning here skips the explicit Close, but the using block still
                        // disposes the connection.
                        return default;
                    }
                    // Slots for DBNull columns stay null, enum targets are parsed from the value's
                    // text and any other slot gets the raw value. Columns past the second are
                    // filled but not returned. The query must return at least two columns for the
                    // tuple to be built.
                    object[] output = new object[resultat.FieldCount];
                    for (int i = 0; i < resultat.FieldCount; i++)
                    {
                        var value = resultat.GetValue(i);
                        if (value is DBNull)
                        {
                            continue;
                        }
                        // The column index picks the target type: 0 maps to T and 1 to T2.
                        if (i == 0)
                        {
                            if (typeof(T).IsEnum)
                            {
                                output[i] = (T)Enum.Parse(typeof(T), value.ToString());
                            }
                            // For a plain enum this check is false, so at most one of the two
                            // parses runs for each column.
                            if (Ext.IsNullableEnum(typeof(T)))
                            {
                                output[i] = (T)Enum.Parse(Nullable.GetUnderlyingType(typeof(T)), value.ToString());
                            }
                        }
                        else if (i == 1)
                        {
                            if (typeof(T2).IsEnum)
                            {
                                output[i] = (T2)Enum.Parse(typeof(T2), value.ToString());
                            }
                            if (Ext.IsNullableEnum(typeof(T2)))
                            {
                                output[i] = (T2)Enum.Parse(Nullable.GetUnderlyingType(typeof(T2)), value.ToString());
                            }
                        }
                        // Non-enum targets fall back to the raw provider value, with no conversion
                        // to the tuple element's type.
                        if (output[i] == null)
                        {
                            output[i] = value;
                        }
                    }
                    sqlConnection.Close();
                    return ((T)output[0], (T2)output[1]);
                }
            }
        }
        /// <summary>
        /// >Bypasses the the tables!!<

        /// </summary>
        /// <typeparam name="T"> Return type 1 </typeparam>
        /// <typeparam name="T2">Return type 2</typeparam>
        /// <param name="command">Any command expected to return something</param>
        /// <param name="Order"></param>
        /// <param name="Parameters">commands parameters</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public (T, T2, T3) Read<T, T2, T3>(string command, Order? order = null, params Parameter[] Parameters)
        {
            // Three-column form of the tuple Read. It does the same rewriting and reads only the
            // first row, with indexes 0, 1 and 2 mapped to T, T2 and T3.
            if (string.IsNullOrEmpty(DB) || string.IsNullOrEmpty(IP) || string.IsNullOrEmpty(Uname) || string.IsNullOrEmpty(PW))
            {
                throw new Exception("Database conection not fully defined");
            }
            using (NpgsqlConnection sqlConnection = new NpgsqlConnection(ConectionString))
            {
                sqlConnection.Open();
                using (NpgsqlCommand cmd = new NpgsqlCommand())
                {
                    cmd.Connection = sqlConnection;
                    var s = "";
                    foreach (Parameter item in Parameters)
                    {
                        s += $"{item.PGParameter.ParameterName} {item.Sign} @{item.PGParameter.ParameterName} AND ";
                        cmd.Parameters.Add(item.PGParameter);
                    }
                    if (command.EndsWith(";"))
                    {
                        command = command.Remove(command.Length - 1, 1);
                    }
                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        s = s.Remove(s.Length - 5, 5);
                    }
                    if (!string.IsNullOrWhiteSpace(s) && command.EndsWith("WHERE"))
                    {
                        command = command + " " + s;
                    }
                    if (command.EndsWith("WHERE"))
                    {
                        command = command.Remove(command.Length - 6, 6);
                    }
                    if (order != null)
                    {
                        command += " ORDER BY " + order.Type + " ";
                    }
                    if (order != null && order.Assending)
                    {
                        command += "ASC";
                    }
                    else if (order != null)
                    {
                        command += "DESC";
                    }
                    command += ";";
                    cmd.CommandText = command;
                    var resultat = cmd.ExecuteReader();
                    if (!resultat.Read())
                    {
                        return default;
                    }
                    // Follows the same conversion rules as the two-column version; here the query
                    // must return at least three columns.
                    object[] output = new object[resultat.FieldCount];
                    for (int i = 0; i < resultat.FieldCount; i++)
                    {
                        var value = resultat.GetValue(i);
                        if (value is DBNull)
                        {
                            continue;
                        }
                        if (i == 0)
                        {
                            if (typeof(T).IsEnum)
                            {
                                output[i] = (T)Enum.Parse(typeof(T), value.ToString());
                            }
                            if (Ext.IsNullableEnum(typeof(T)))
                            {
                                output[i] = (T)Enum.Parse(Nullable.GetUnderlyingType(typeof(T)), value.ToString());
                            }
                        }
                        else if (i == 1)
                        {
                            if (typeof(T2).IsEnum)
                            {
                                output[i] = (T2)Enum.Parse(typeof(T2), value.ToString());
                            }
                            if (Ext.IsNullableEnum(typeof(T2)))
                            {
                                output[i] = (T2)Enum.Parse(Nullable.GetUnderlyingType(typeof(T2)), value.ToString());
                            }
                        }
                        else if(i == 2)
                        {
                            if (typeof(T3).IsEnum)
                            {
                                output[i] = (T3)Enum.Parse(typeof(T3), value.ToString());
                            }
                            if (Ext.IsNullableEnum(typeof(T3)))
                            {
                                output[i] = (T3)Enum.Parse(Nullable.GetUnderlyingType(typeof(T3)), value.ToString());
                            }
                        }
                        if (output[i] == null)
                        {
                            output[i] = value;
                        }
                    }
                    sqlConnection.Close();
                    return ((T)output[0], (T2)output[1], (T3)output[2]);
                }
            }
        }
        /// <summary>
        /// Reads every row instead of only the first, building one (T, T2, T3) tuple per row with
        /// the same conversion rules as Read&lt;T, T2, T3&gt;. A query with no rows yields an empty
        /// array.
        /// </summary>
        [Obsolete("Untested")]

        /// <summary>
        /// >Bypasses the the tables!!<

        /// </summary>
        /// <typeparam name="T"> Return type 1 </typeparam>
        /// <typeparam name="T2">Return type 2</typeparam>
        /// <param name="command">Any command expected to return something</param>
        /// <param name="Order"></param>
        /// <param name="Parameters">commands parameters</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public (T, T2, T3)[] ReadColumns<T, T2, T3>(string command, Order? order = null, params Parameter[] Parameters)
        {
            if (string.IsNullOrEmpty(DB) || string.IsNullOrEmpty(IP) || string.IsNullOrEmpty(Uname) || string.IsNullOrEmpty(PW))
            {
                throw new Exception("Database conection not fully defined");
            }
            using (NpgsqlConnection sqlConnection = new NpgsqlConnection(ConectionString))
            {
                sqlConnection.Open();
                using (NpgsqlCommand cmd = new NpgsqlCommand())
                {
                    cmd.Connection = sqlConnection;
                    var s = "";
                    foreach (Parameter item in Parameters)
                    {
                        s += $"{item.PGParameter.ParameterName} {item.Sign} @{item.PGParameter.ParameterName} AND ";
                        cmd.Parameters.Add(item.PGParameter);
                    }
                    if (command.EndsWith(";"))
                    {
                        command = command.Remove(command.Length - 1, 1);
                    }
                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        s = s.Remove(s.Length - 5, 5);
                    }
                    if (!string.IsNullOrWhiteSpace(s) && command.EndsWith("WHERE"))
                    {
                        command = command + " " + s;
                    }
                    if (command.EndsWith("WHERE"))
                    {
                        command = command.Remove(command.Length - 6, 6);
                    }
                    if (order != null)
                    {
                        command += " ORDER BY " + order.Type + " ";
                    }
                    if (order != null && order.Assending)
                    {
                        command += "ASC";
                    }
                    else if (order != null)
                    {
                        command += "DESC";
                    }
                    command += ";";
                    cmd.CommandText = command;
                    var resultat = cmd.ExecuteReader();
                    // Rows are collected in a list because their count is unknown until the reader
                    // is exhausted, and the list is then copied to an array.
                    List<(T, T2, T3)> finished = new();
                    while (resultat.Read())
                    {
                        // A new slot array for each row keeps a DBNull in one row from inheriting
                        // the previous row's value.
                        object[] output = new object[resultat.FieldCount];
                        for (int i = 0; i < resultat.FieldCount; i++)
                        {
                            var value = resultat.GetValue(i);
                            if (value is DBNull)
                            {
                                continue;
                            }
                            if (i == 0)
                            {
                                if (typeof(T).IsEnum)
                                {
                                    output[i] = (T)Enum.Parse(typeof(T), value.ToString());
                                }
                                if (Ext.IsNullableEnum(typeof(T)))
                                {
                                    output[i] = (T)Enum.Parse(Nullable.GetUnderlyingType(typeof(T)), value.ToString());
                                }
                            }
                            else if (i == 1)
                            {
                                if (typeof(T2).IsEnum)
                                {
                                    output[i] = (T2)Enum.Parse(typeof(T2), value.ToString());
                                }
                                if (Ext.IsNullableEnum(typeof(T2)))
                                {
                                    output[i] = (T2)Enum.Parse(Nullable.GetUnderlyingType(typeof(T2)), value.ToString());
                                }
                            }
                            else if (i == 2)
                            {
                                if (typeof(T3).IsEnum)
                                {
                                    output[i] = (T3)Enum.Parse(typeof(T3), value.ToString());
                                }
                                if (Ext.IsNullableEnum(typeof(T3)))
                                {
                                    output[i] = (T3)Enum.Parse(Nullable.GetUnderlyingType(typeof(T3)), value.ToString());
                                }
                            }
                            if (output[i] == null)
                            {
                                output[i] = value;
                            }
                        }
                        finished.Add(((T)output[0], (T2)output[1], (T3)output[2]));
                    }
                    sqlConnection.Close();
                    return finished.ToArray();
                }
            }
        }
    }

}
