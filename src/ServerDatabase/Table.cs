using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Reflection;
using Npgsql;
using ServerDatabase.Utils;
using ServerDatabase.Utils.Enums;

namespace ServerDatabase
{
    /// <summary>
    /// Maps a PostgreSQL table onto row type TRow. Columns are registered with WithColumn or
    /// AddColumn. Rows are built with new TRow() and then filled by reflection, so TRow needs a
    /// public parameterless constructor and a property for each registered column.
    /// </summary>
    public class Table<TRow> : IBetterTable, ITable where TRow : class, new()
    {
        /// <summary>
        /// Key is the database column name and value is the TRow property that receives its data on
        /// reads. Dictionary.Add throws on a duplicate key, so each column name can be registered
        /// once.
        /// </summary>
        internal Dictionary<string, string> colnamesraw = new Dictionary<string, string>();
        
        private List<ITableColumn> Colums_ { get; set; } = new List<ITableColumn>();
        
        public Table(string Name, Database DB)
        {
            // table_versions is reserved for the internal constructor below, so public callers
            // cannot claim that name.
            if (Name == "table_versions") throw new ArgumentException("The table name 'table_versions' is not allowed", nameof(Name));
            this.Name = Name;
            DatabaseHandler = DB;
        }

        /// <summary>
        /// The only way to build the table named table_versions, and only from inside this
        /// assembly.
        /// </summary>
        internal Table(Database DB)
        {
            Name = "table_versions";
            DatabaseHandler = DB;
        }

        /// <summary>
        /// Crated a Command with an Extra layor 'Typing' over it.
        /// </summary>
        /// <returns>Newly created  CommandHandler with Type <TRow></returns>
        public CommandHandler<TRow> CreateCommand()
        {
            return new CommandHandler<TRow>(this);
        }

        /// <summary>
        /// Adds an particular TableColumn to the Table
        /// </summary>
        /// <param name="Column">The column you are adding in</param>
        /// <param name="name">The name of the property where data in SQL read will be striped in.</param>
        public Table<TRow> WithColumn(ITableColumn Column, string name)
        {
            // Returns this so column registrations can be chained.
            Colums_.Add(Column);
            colnamesraw.Add(Column.Name, name);
            return this;
        }

        /// <summary>
        /// Adds an particular TableColumn to the Table
        /// </summary>
        /// <param name="Column">The column you are adding in</param>
        /// <param name="name">The name of the property where data in SQL read will be striped in.</param>
        public void AddColumn(ITableColumn Column, string name)
        {
            // The name map is updated first, so a duplicate column name throws before the column
            // is added to the list.
            colnamesraw.Add(Column.Name, name);
            Colums_.Add(Column);
        }

        //Used for both the crating and fixing of tables
        public IReadOnlyList<ITableColumn> GetMissingColumns(out IReadOnlyList<ITableColumn> UpdatedColumns,
            out string[] ExtraColumns)
        {
            List<ITableColumn> UpdatedColumns_ = new List<ITableColumn>(Colums_);
            List<ITableColumn> NeededColumns = new List<ITableColumn>(Colums_);
            List<string> ExtraColumns_ = new List<string>();
            
            
            using NpgsqlConnection con = DatabaseHandler.CreateConnection();
            con.Open();
            // Restrictions are in the order catalog, schema, table, and null leaves the schema
            // unrestricted.
            DataTable columns = con.GetSchema("Columns", new[] {DatabaseHandler.DB, null, Name});
            
            foreach (DataRow row in columns.Rows)
            {
                string ColumnName = row.Field<string>("COLUMN_NAME");
                string TypeStr = row.Field<string>("DATA_TYPE");

                //This checks if the column was even needed in the first place. If not, this makes it so we can remove it.
                IEnumerable<ITableColumn> MatchingColumns = Colums_.Where(s => s.Name == ColumnName);
                
                if (MatchingColumns.Any()) //Checks if the row is needed (Colum_)
                {
                    // Matched by name only; the type check comes next.
                    NeededColumns.Remove(MatchingColumns.First()); //Since it is needed we can remove it from the list
                   
                    // Exact string equality with information_schema DATA_TYPE. GetDatabaseTypeStr
                    // must return the same spelling, or the column counts as changed on every run.
                    if (MatchingColumns.First().GetDatabaseTypeStr() == TypeStr)
                        UpdatedColumns_.Remove(MatchingColumns.First());
                    //Now that we KNOW it is a column we remove it 
                    //This HAS to be be here because if we remove it from the needed columns, it passes down the needed columns list
                }
                else
                {
                    ExtraColumns_.Add(ColumnName); //If it isn't then we mark it as Extra for Removal
                }
            }

            UpdatedColumns = UpdatedColumns_;
            ExtraColumns = ExtraColumns_.ToArray();
            
            return NeededColumns.AsReadOnly(); //This works cause we remove any column that already exists
        }

        /// <summary>
        /// Updates a Table based on the Current Table information, NO DATA IS REMOVED
        /// </summary>
        public void UpdateTable()
        {
            Console.WriteLine("Verifying Table: {0}", Name);
            bool first = true;
            
            IReadOnlyList<ITableColumn> Missing = GetMissingColumns(out var updated, out var extra);
            
            if (Missing.Any())
            {
                if (first)
                {
                    first = false; Console.WriteLine("Fixing Table: {0}", Name); 
                }

                // If the table is absent every column is missing, so Create builds it in one
                // statement instead of one ALTER per column. Only BASE TABLE entries in schema
                // public are counted.
                if (DatabaseHandler.Read<long>(
                        $"SELECT COUNT(table_name) FROM information_schema.tables WHERE table_schema LIKE 'public' AND table_type LIKE 'BASE TABLE' AND table_name = '{Name}';") ==
                    0)
                {
                    Create();
                }
                else
                {
                    foreach (var item in Missing)
                    {
                        try
                        {
                            // A primary key column cannot be added here. The exception filter
                            // below skips key columns, so this throw leaves UpdateTable instead of
                            // being logged.
                            if (item.IsPrimaryKey)
                                throw new Exception(
                                    $"DELETE THE TABLE '{Name}' TO FIX TABLE GENERATION");

                            string SQL = $"ALTER TABLE IF EXISTS public.{Name} ADD COLUMN {item.Name} {item.GetDatabaseTypeStr()}";
                            // Every added column is NOT NULL. On a table that already has rows,
                            // PostgreSQL accepts this only when a DEFAULT is also given; otherwise
                            // the statement fails and is logged below.
                            SQL += " NOT NULL";
                            if (item.GetDefaultStr() != null)
                                SQL += " DEFAULT " + item.GetDefaultStr();
                            SQL += ";";


                            DatabaseHandler.ExecuteNonQuery(SQL);
                        }
                        catch (Exception) when (!item.IsPrimaryKey)
                        {
                            Console.WriteLine("Posible fail to set default for public.{0}.{1}", Name, item.Name);
                        }
                    }
                }
            }

            if (updated.Any())
            {
                if (first)
                {
                    first = false; Console.WriteLine("Fixing Table: {0}", Name); 
                }
                
                // Includes columns just added above, because GetMissingColumns keeps absent
                // columns in this list too.
                foreach (ITableColumn item in updated)
                {
                    // The type change is not in a try block, so a failed conversion throws out of
                    // UpdateTable. Only the default step is caught.
                    string SQL1 = $"ALTER TABLE public.{Name} ALTER COLUMN {item.Name} TYPE {item.GetDatabaseTypeStr()};";
                    DatabaseHandler.ExecuteNonQuery(SQL1);
                    if (item.GetDefaultStr() != null)
                    {
                        try
                        {
                            SQL1 = $"ALTER TABLE IF EXISTS public.{Name} ALTER COLUMN {item.Name} SET DEFAULT {item.GetDefaultStr()};";
                            
                            DatabaseHandler.ExecuteNonQuery(SQL1);
                        }
                        catch (Exception)
                        {
                            Console.WriteLine("Failed to set default for public.{0}.{1}\nSQL: {2}", Name, item.Name, SQL1);
                        }
                    }
                }
            }
            if (extra.Any())
            {
                if (first)
                {
                    first = false; Console.WriteLine("Fixing Table: {0}", Name); 
                }
                
                foreach (string item in extra)
                {
                    // Runs after the add and alter passes. Dropping a column discards its stored
                    // values.
                    string SQL = $"ALTER TABLE IF EXISTS {Name} DROP COLUMN IF EXISTS {item};";
                    DatabaseHandler.ExecuteNonQuery(SQL);
                }
            }
        }

        /// <summary>
        /// Removes a Column for the Table.NO DATA IS REMOVED
        /// </summary>
        /// <param name="Column">The Column you want to remove</param>
        public Table<TRow> DropColumn<TType>(TableColumn<TRow, TType> Column)
        {
            // Only removes the column from this object's registration and name map. Nothing is
            // sent to the database here; a later UpdateTable drops it as an extra column.
            Colums_.Remove(Column);
            colnamesraw.Remove(Column.Name);
            return this;
        }

        /// <summary>
        /// Returns all the colums on the Table in Read-Only form
        /// </summary>
        public IReadOnlyList<ITableColumn> Colums => Colums_.AsReadOnly();


        public string Name { get; set; }

        /// <summary>
        /// Returns the Database handler that this Current Table is Associated with
        /// </summary>
        public Database DatabaseHandler { get; set; }

        /// <summary>
        /// Can be used to insert any new Rows into the Database for this Table
        /// <para>Will auto fill any missing Parameters with the default</para>
        /// <br>Will<see langword="throw"/> an <see cref="Exception"/> if any of the Server info is empty or null</br>
        /// </summary> 
        /// <param name="Parameters">The SQL Parameters you want to insert for the Row</param>
        public void Insert(params Parameter[] Parameters)
        {
            // Every registered column gets a value: the supplied parameters first, then
            // CreateDefaultParameter for the rest. The INSERT therefore always names all
            // registered columns.
            if (string.IsNullOrEmpty(DatabaseHandler.DB) || string.IsNullOrEmpty(DatabaseHandler.IP) ||
                string.IsNullOrEmpty(DatabaseHandler.Uname) || string.IsNullOrEmpty(DatabaseHandler.PW))
                throw new Exception("Database conection not fully defined");

            using (NpgsqlConnection con = new NpgsqlConnection(DatabaseHandler.ConectionString))
            {
                con.Open();

                using (NpgsqlCommand cmd = new NpgsqlCommand())
                {
                    cmd.Connection = con;
                    string values = "";

                    List<ITableColumn> NeededCols = new List<ITableColumn>(Colums_);

                    foreach (var param in Parameters)
                    {
                        // ParameterName must equal a registered column name. First throws
                        // InvalidOperationException when nothing matches, which also happens when
                        // the same column is supplied twice.
                        NeededCols.Remove(NeededCols.Where(s => s.Name == param.PGParameter.ParameterName).First());
                        
                        values += "@" + param.PGParameter.ParameterName + ", ";
                        cmd.Parameters.Add(param.PGParameter);
                    }

                    foreach (ITableColumn cols in NeededCols)
                    {
                        Parameter def = cols.CreateDefaultParameter("=");

                        values += "@" + def.PGParameter.ParameterName + ", ";
                        cmd.Parameters.Add(def.PGParameter);

                    }

                    // Strips the trailing ", ". If there are no columns and no parameters, values
                    // is empty and Remove throws ArgumentOutOfRangeException.
                    values = values.Remove(values.Length - 2, 2);
                    // The column list reuses the placeholder text with '@' removed; for example
                    // "@id, @name" becomes "id, name".
                    cmd.CommandText = $"INSERT INTO {Name} ({values.Replace("@", "")}) VALUES({values})";

                    cmd.Prepare();

                    cmd.ExecuteNonQuery();
                    
                    con.Close();
                }
            }
        }
        
        /// <summary>
        /// Can be used to delete a row in the Database for this Table
        /// *NOTE* Multiple rows can be deleded if there are multiple values possable
        /// <br>Will<see langword="throw"/> an <see cref="Exception"/> if any of the Server info is empty or null</br>
        /// </summary> 
        /// <param name="Parameter">The SQL Parameter you want to delete for the Rows</param>
        public void DeleteRow(Parameter Parameter)
        {
            if (string.IsNullOrEmpty(DatabaseHandler.DB) || string.IsNullOrEmpty(DatabaseHandler.IP) ||
                string.IsNullOrEmpty(DatabaseHandler.Uname) || string.IsNullOrEmpty(DatabaseHandler.PW))
                throw new Exception("Database conection not fully defined");

            using (NpgsqlConnection con = new NpgsqlConnection(DatabaseHandler.ConectionString))
            {
                con.Open();

                using (NpgsqlCommand cmd = new NpgsqlCommand())
                {
                    cmd.Connection = con;
                    cmd.Parameters.Add(Parameter.PGParameter);
                    // The parameter name doubles as the column name. IN with one placeholder
                    // deletes every row whose column equals that value.
                    cmd.CommandText =
                        $"DELETE FROM {Name} WHERE {Parameter.PGParameter.ParameterName} IN (@{Parameter.PGParameter.ParameterName});";

                    cmd.Prepare();

                    cmd.ExecuteNonQuery();
                    
                    con.Close();
                }
            }
        }
        /// <summary>
        /// Deletes all rows in the table.
        /// </summary>
        public void DeleteRows()
        {
            if (string.IsNullOrEmpty(DatabaseHandler.DB) || string.IsNullOrEmpty(DatabaseHandler.IP) ||
                string.IsNullOrEmpty(DatabaseHandler.Uname) || string.IsNullOrEmpty(DatabaseHandler.PW))
                throw new Exception("Database conection not fully defined");

            using (NpgsqlConnection con = new NpgsqlConnection(DatabaseHandler.ConectionString))
            {
                con.Open();

                using (NpgsqlCommand cmd = new NpgsqlCommand())
                {
                    cmd.Connection = con;
                    // No WHERE clause: every row is removed, but the table and its columns stay.
                    cmd.CommandText =
                        $"DELETE FROM {Name};";

                    cmd.Prepare();

                    cmd.ExecuteNonQuery();
                    
                    con.Close();
                }
            }
        }
        
        /// <summary>
        /// Adds a FOREIGN KEY constraint for each column that has a ForeignKey. The name is
        /// table_column_refTable_refColumn_fkey; for example, orders.user_id referencing users.id
        /// gives orders_user_id_users_id_fkey. The referenced table and column must already exist.
        /// </summary>
        public void EditForeignKeys()
        {
            foreach (ITableColumn cols in Colums_)
            {
                if (cols.ForeignKey != null)
                {
                    string SQL = $"ALTER TABLE public.{Name} ADD CONSTRAINT {Name}_{cols.Name}_{cols.ForeignKey.Table.Name}_{cols.ForeignKey.Column.Name}_fkey FOREIGN KEY ({cols.Name}) " +
                                 $"REFERENCES public.{cols.ForeignKey.Table.Name} ({cols.ForeignKey.Column.Name}) MATCH ";

                    if (cols.ForeignKey.MatchType == KeyMatchType.FULL)
                        SQL += "FULL ON UPDATE ";
                    else
                        SQL += "SIMPLE ON UPDATE ";

                    // Each case appends its action followed by "ON DELETE", so the next switch
                    // completes the clause.
                    switch (cols.ForeignKey.OnUpdate)
                    {
                        case ConstraintAction.NO_ACTION:
                            SQL += "NO ACTION ON DELETE ";
                            break;
                        
                        case ConstraintAction.CASCADE:
                            SQL += "CASCADE ON DELETE ";
                            break;
                        
                        case ConstraintAction.RESTRICT:
                            SQL += "RESTRICT ON DELETE ";
                            break;
                        
                        case ConstraintAction.SET_DEFAULT:
                            SQL += "SET DEFAULT ON DELETE ";
                            break;
                    }
                    
                    switch (cols.ForeignKey.OnDelete)
                    {
                        case ConstraintAction.NO_ACTION:
                            SQL += "NO ACTION ";
                            break;
                        
                        case ConstraintAction.CASCADE:
                            SQL += "CASCADE ";
                            break;
                        
                        case ConstraintAction.RESTRICT:
                            SQL += "RESTRICT ";
                            break;
                        
                        case ConstraintAction.SET_DEFAULT:
                            SQL += "SET DEFAULT ";
                            break;
                    }

                    if (cols.ForeignKey.Deferrable)
                        SQL += "DEFERRABLE ";
                    
                    if (cols.ForeignKey.Deferred)
                        SQL += "INITIALLY DEFERRED ";

                    // NOT VALID skips checking rows that already exist; rows written later are
                    // still checked.
                    if (!cols.ForeignKey.Validated)
                        SQL += "NOT VALID ";
                    
                    // Every fragment ends with a space; this swaps the last one for the semicolon.
                    SQL = SQL.Remove(SQL.Length - 1, 1) + ";";
                    
                    // ALTER TABLE ADD CONSTRAINT has no IF NOT EXISTS form, so the statement runs
                    // in a DO block that first looks the name up in pg_constraint. Calling this
                    // again does not add a second constraint.
                    DatabaseHandler.ExecuteNonQuery($"DO $$\nBEGIN\n    IF NOT EXISTS (SELECT 1 FROM pg_constraint WHERE conname = '{Name}_{cols.Name}_{cols.ForeignKey.Table.Name}_{cols.ForeignKey.Column.Name}_fkey') THEN {SQL}\n    END IF;\nEND;\n$$;");
                }
            }
        }
        
        
        /// <summary>
        /// Creates the Table if it doesn't exist, including adding the Columns based on the rows that have been added.
        /// Columns added AFTER the Table has been created WILL NOT UPDATE, unless you run <see cref="UpdateTable()"/>
        /// </summary>
        /// <exception cref="Exception">Thrown if any of the Server Info is empty or Null</exception>
        public void Create()
        {
            Console.WriteLine("Making Table: {0}", Name);
            if (string.IsNullOrEmpty(DatabaseHandler.DB) || string.IsNullOrEmpty(DatabaseHandler.IP) ||
                string.IsNullOrEmpty(DatabaseHandler.Uname) || string.IsNullOrEmpty(DatabaseHandler.PW))
                throw new Exception("Database conection not fully defined");

            using (NpgsqlConnection con = new NpgsqlConnection(DatabaseHandler.ConectionString))
            {
                con.Open();

                using (NpgsqlCommand cmd = new NpgsqlCommand())
                {
                    cmd.Connection = con;

                    string command = $"CREATE TABLE IF NOT EXISTS public.{Name}(";

                    List<string> pk = new List<string>();

                    foreach (ITableColumn col in Colums_)
                    {
                        command += col.Name + " " + col.GetDatabaseTypeStr();

                        if (col.IsPrimaryKey)
                            pk.Add(col.Name);

                        if (col.GetDefaultStr() != null)
                            command += " DEFAULT " + col.GetDefaultStr();
                        command += " NOT NULL, ";
                    }
                    
                    // Several key columns form one composite key; for example, id and tenant give
                    // PRIMARY KEY (id, tenant).
                    if (pk.Count > 0)
                    {
                        string extra = $"CONSTRAINT {Name}_pkey PRIMARY KEY (";
                        foreach (string p_key in pk)
                        {
                            extra += p_key + ", ";
                        }

                        extra = extra.Remove(extra.Length - 2, 2);
                        extra += "), ";
                        
                        command += extra;
                    }
                    
                    // Removes the last ", ", whether it came after a column or after the key
                    // clause.
                    command = command.Remove(command.Length - 2, 2);
                    command += ");";
                    cmd.CommandText = command;

                    cmd.Prepare();
                    cmd.ExecuteNonQuery();
                    
                    con.Close();
                    
                    
                    // Runs on every call, even when the table already existed, and makes the
                    // configured user the owner of the table.
                    DatabaseHandler.ExecuteNonQuery($"ALTER TABLE IF EXISTS public.{Name} OWNER to \"{DatabaseHandler.Uname}\";"); 
                }
            }
        }

        /// <summary>
        /// Returns the first column of the first matching row. Returns false when the query fails,
        /// no row matches, or the value is NULL; only a missing connection setting throws.
        /// </summary>
        public bool TryRead<T>(TableColumn<TRow, T> column, Order order, [NotNullWhen(true)] out T? result, params Parameter[] Parameters)
        {
            if (string.IsNullOrEmpty(DatabaseHandler.DB) || string.IsNullOrEmpty(DatabaseHandler.IP) ||
                string.IsNullOrEmpty(DatabaseHandler.Uname) || string.IsNullOrEmpty(DatabaseHandler.PW))
                throw new Exception("Database conection not fully defined");

            using (NpgsqlConnection con = new NpgsqlConnection(DatabaseHandler.ConectionString))
            {
                con.Open();

                using (NpgsqlCommand cmd = new NpgsqlCommand())
                {
                    cmd.Connection = con;
                    string require = "";

                    // The query ends in WHERE, which is kept only when parameters add conditions.
                    string SQL = $"SELECT {column.Name} FROM {Name} WHERE";

                    foreach (Parameter param in Parameters)
                    {
                        // Each parameter becomes "name sign @name" and they are joined by AND; for
                        // example, "id = @id AND age > @age". The parameter name is also the
                        // column name.
                        require += $"{param.PGParameter.ParameterName} {param.Sign} @{param.PGParameter.ParameterName} AND ";
                        cmd.Parameters.Add(param.PGParameter);
                    }

                    if (SQL.EndsWith(";"))
                        SQL = SQL.Remove(SQL.Length - 1, 1); //Remove the semi colon if given

                    if (!string.IsNullOrWhiteSpace(require))
                        require = require.Remove(require.Length - 5, 5); //Remove the last AND (with spaces)

                    if (!string.IsNullOrWhiteSpace(require) && SQL.EndsWith("WHERE"))
                        SQL += " " + require;

                    // With no conditions, drops " WHERE", which is six characters including the
                    // leading space.
                    if (SQL.EndsWith("WHERE"))
                    {
                        SQL = SQL.Remove(SQL.Length-6, 6);
                    }

                    // order.Type goes into the SQL as written, followed by ASC or DESC.
                    if (order != null)
                        SQL += " ORDER BY " + order.Type + " ";

                    if (order != null && order.Assending)
                        SQL += "ASC";
                    else if (order != null)
                        SQL += "DESC";

                    SQL += ";";
                    
                    cmd.CommandText = SQL;

                    object dbresult = null;
                    try
                    {
                        // ExecuteScalar gives null when no row matches and DBNull for a NULL
                        // value; both make the method return false below.
                        dbresult = cmd.ExecuteScalar();
                    }
                    catch
                    {
                        result = default;
                        return false;
                    }
                    

                    con.Close();

                    if (dbresult is DBNull || dbresult == null)
                    {
                        result = default;
                        return false;
                    }

                    if (typeof(T).IsEnum || typeof(T).IsNullableEnum())
                    {
                        // Enums are parsed from the value's text into the enum type, unwrapping
                        // Nullable first. Enum.Parse throws if the text names no member.
                        result = (T)Enum.Parse(Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), dbresult.ToString());
                        return true;
                    }

                    // Unboxing cast: T must be exactly the CLR type Npgsql returns for the column,
                    // or this throws InvalidCastException.
                    result = (T)dbresult;
                    return true;
                }
            }
        }

        public bool TryReadRow(out TRow? row, params Parameter[] Parameters)
        {
            return TryReadRow(null, out row, Parameters);
        }

        /// <summary>
        /// Fills one TRow from the first matching row. When no row matches, Read returns false,
        /// GetValue then throws, and the catch returns false. A NULL in any registered column also
        /// returns false.
        /// </summary>
        public bool TryReadRow(Order order, out TRow? row, params Parameter[] Parameters)
        {
            if (string.IsNullOrEmpty(DatabaseHandler.DB) || string.IsNullOrEmpty(DatabaseHandler.IP) ||
                string.IsNullOrEmpty(DatabaseHandler.Uname) || string.IsNullOrEmpty(DatabaseHandler.PW))
                throw new Exception("Database conection not fully defined");

            using (NpgsqlConnection con = new NpgsqlConnection(DatabaseHandler.ConectionString))
            {
                string SQL = "SELECT * FROM " + Name + " WHERE";

                con.Open();

                using (NpgsqlCommand cmd = new NpgsqlCommand())
                {
                    cmd.Connection = con;
                    string require = "";

                    foreach (Parameter param in Parameters)
                    {
                        require += $"{param.PGParameter.ParameterName} {param.Sign} @{param.PGParameter.ParameterName} AND ";
                        cmd.Parameters.Add(param.PGParameter);
                    }

                    if (SQL.EndsWith(";"))
                        SQL = SQL.Remove(SQL.Length - 1, 1); //Remove the semi colon if given

                    if (!string.IsNullOrWhiteSpace(require))
                        require = require.Remove(require.Length - 5, 5); //Remove the last AND (with spaces)

                    if (!string.IsNullOrWhiteSpace(require) && SQL.EndsWith("WHERE"))
                        SQL += " " + require;

                    if (SQL.EndsWith("WHERE"))
                    {
                        SQL = SQL.Remove(SQL.Length-6, 6);
                    }

                    if (order != null)
                        SQL += " ORDER BY " + order.Type + " ";

                    if (order != null && order.Assending)
                        SQL += "ASC";
                    else if (order != null)
                        SQL += "DESC";

                    SQL += ";";
                    
                    cmd.CommandText = SQL;
                    
                    NpgsqlDataReader reader = cmd.ExecuteReader();


                    TRow r = new TRow();

                    reader.Read();
                    bool readed = false;
                    
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        readed = true;

                        string colName = reader.GetName(i);
                        object colData = null;

                        try
                        {
                            colData = reader.GetValue(i);
                        }
                        catch
                        {
                            row = default;
                            return false;
                        }

                        // Columns missing from colnamesraw are skipped without error.
                        if (colnamesraw.ContainsKey(colName))
                        {
                            if (colData is DBNull || colData == null)
                            {
                                row = default;
                                return false;
                            }
                            
                            // The property is looked up by the name stored in colnamesraw. If it
                            // is missing, the value is logged and skipped. SetValue throws if the
                            // value's type does not fit the property.
                            PropertyInfo? prop = r.GetType().GetProperty(colnamesraw[colName]);
                            if (prop == null)
                                Console.WriteLine("Could not find row {0}", colnamesraw[colName]);
                            else
                                prop.SetValue(r, colData);
                        }
                    }

                    row = r;
                    
                    // False here only when the result has no columns.
                    return readed;
                }
            }
        }

        public bool TryReadRows([NotNullWhen(true)] out TRow[]? rows, params Parameter[] Parameters)
        {
            return TryReadRows(null, out rows, Parameters);
        }

        /// <summary>
        /// Unlike TryReadRow, NULL values are not rejected and read errors are not caught. When
        /// nothing matches it still sets rows to an empty array and returns false.
        /// </summary>
        public bool TryReadRows(Order order, [NotNullWhen(true)] out TRow[]? rows, params Parameter[] Parameters)
        {
            if (string.IsNullOrEmpty(DatabaseHandler.DB) || string.IsNullOrEmpty(DatabaseHandler.IP) ||
                string.IsNullOrEmpty(DatabaseHandler.Uname) || string.IsNullOrEmpty(DatabaseHandler.PW))
                throw new Exception("Database conection not fully defined");

            using (NpgsqlConnection con = new NpgsqlConnection(DatabaseHandler.ConectionString))
            {
                string SQL = "SELECT * FROM " + Name + " WHERE";

                con.Open();

                using (NpgsqlCommand cmd = new NpgsqlCommand())
                {
                    cmd.Connection = con;
                    string require = "";

                    foreach (Parameter param in Parameters)
                    {
                        require += $"{param.PGParameter.ParameterName} {param.Sign} @{param.PGParameter.ParameterName} AND ";
                        cmd.Parameters.Add(param.PGParameter);
                    }

                    if (SQL.EndsWith(";"))
                        SQL = SQL.Remove(SQL.Length - 1, 1); //Remove the semi colon if given

                    if (!string.IsNullOrWhiteSpace(require))
                        require = require.Remove(require.Length - 5, 5); //Remove the last AND (with spaces)

                    if (!string.IsNullOrWhiteSpace(require) && SQL.EndsWith("WHERE"))
                        SQL += " " + require;

                    if (SQL.EndsWith("WHERE"))
                    {
                        SQL = SQL.Remove(SQL.Length-6, 6);
                    }

                    if (order != null)
                        SQL += " ORDER BY " + order.Type + " ";

                    if (order != null && order.Assending)
                        SQL += "ASC";
                    else if (order != null)
                        SQL += "DESC";

                    SQL += ";";
                    
                    cmd.CommandText = SQL;
                    
                    NpgsqlDataReader reader = cmd.ExecuteReader();

                    List<TRow> rowss = new List<TRow>();
                    
                    while (reader.Read())
                    {
                        TRow r = new TRow();
                        
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            string colName = reader.GetName(i);
                            object colData = reader.GetValue(i);

                            if (colnamesraw.ContainsKey(colName))
                            {
                                PropertyInfo? prop = r.GetType().GetProperty(colnamesraw[colName]);
                                if (prop == null)
                                    Console.WriteLine("Could not find row {0}", colnamesraw[colName]);
                                else
                                    prop.SetValue(r, colData);
                            }
                        }
                        
                        rowss.Add(r);
                    }
                    
                    rows = rowss.ToArray();

                    return rowss.Any();
                }
            }
        }

        public bool TryRead<T>(TableColumn<TRow, T> column, [NotNullWhen(true)] out T? result, params Parameter[] Parameters)
        {
            return TryRead(column, null, out result, Parameters);
        }

        public TRow ReadRow(params Parameter[] Parameters)
        {
            return ReadRow(null, Parameters);
        }

        /// <summary>
        /// Always returns a TRow, never null. If no row matches, GetValue is called with no current
        /// row and throws.
        /// </summary>
        public TRow ReadRow(Order order, params Parameter[] Parameters)
        {
            if (string.IsNullOrEmpty(DatabaseHandler.DB) || string.IsNullOrEmpty(DatabaseHandler.IP) ||
                string.IsNullOrEmpty(DatabaseHandler.Uname) || string.IsNullOrEmpty(DatabaseHandler.PW))
                throw new Exception("Database conection not fully defined");

            using (NpgsqlConnection con = new NpgsqlConnection(DatabaseHandler.ConectionString))
            {
                string SQL = "SELECT * FROM " + Name + " WHERE";

                con.Open();

                using (NpgsqlCommand cmd = new NpgsqlCommand())
                {
                    cmd.Connection = con;
                    string require = "";

                    foreach (Parameter param in Parameters)
                    {
                        require += $"{param.PGParameter.ParameterName} {param.Sign} @{param.PGParameter.ParameterName} AND ";
                        cmd.Parameters.Add(param.PGParameter);
                    }

                    if (SQL.EndsWith(";"))
                        SQL = SQL.Remove(SQL.Length - 1, 1); //Remove the semi colon if given

                    if (!string.IsNullOrWhiteSpace(require))
                        require = require.Remove(require.Length - 5, 5); //Remove the last AND (with spaces)

                    if (!string.IsNullOrWhiteSpace(require) && SQL.EndsWith("WHERE"))
                        SQL += " " + require;

                    if (SQL.EndsWith("WHERE"))
                    {
                        SQL = SQL.Remove(SQL.Length-6, 6);
                    }

                    if (order != null)
                        SQL += " ORDER BY " + order.Type + " ";

                    if (order != null && order.Assending)
                        SQL += "ASC";
                    else if (order != null)
                        SQL += "DESC";

                    SQL += ";";
                    
                    cmd.CommandText = SQL;
                    
                    NpgsqlDataReader reader = cmd.ExecuteReader();


                    TRow r = new TRow();

                    reader.Read();
                    
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string colName = reader.GetName(i);
                        object colData = reader.GetValue(i);

                        if (colnamesraw.ContainsKey(colName))
                        {
                            PropertyInfo? prop = r.GetType().GetProperty(colnamesraw[colName]);
                            if (prop == null)
                                Console.WriteLine("Could not find row {0}", colnamesraw[colName]);
                            else
                                prop.SetValue(r, colData);
                        }
                    }
                    
                    return r;
                }
            }
        }

        /// <summary>
        /// Reads the Data of a particular column, you can specify how many rows to read and how user defined search option to use.
        /// <br>Will<see langword="throw"/> an <see cref="Exception"/> if any of the Server info is empty or null</br>
        /// </summary>
        /// <typeparam name="TColumn">The Type of the Column</typeparam>
        /// <param name="column">The Column to read from</param>
        /// <param name="Parameters">The Search parameters</param>
        /// <returns>An array fo the column type with the corrosponding data</returns>
        public TColumn[] ReadColumn<TColumn>(TableColumn<TRow, TColumn> column, params Parameter[] Parameters)
        {
            return ReadColumn(column, uint.MaxValue, null, Parameters);
        }
        
        /// <summary>
        /// Reads the Data of a particular column, you can specify how many rows to read and how user defined search option to use.
        /// <br>Will<see langword="throw"/> an <see cref="Exception"/> if any of the Server info is empty or null</br>
        /// </summary>
        /// <typeparam name="TColumn">The Type of the Column</typeparam>
        /// <param name="column">The Column to read from</param>
        /// <param name="NumRows">The number of Rows you want to read</param>
        /// <param name="Parameters">The Search parameters</param>
        /// <returns>An array fo the column type with the corrosponding data</returns>
        public TColumn[] ReadColumn<TColumn>(TableColumn<TRow, TColumn> column, uint NumRows, params Parameter[] Parameters)
        {
            return ReadColumn(column, NumRows, null, Parameters);
        }
        
        /// <summary>
        /// Reads the Data of a particular column with the specified Order, you can specify how many rows to read and how user defined search option to use.
        /// <br>Will<see langword="throw"/> an <see cref="Exception"/> if any of the Server info is empty or null</br>
        /// </summary>
        /// <typeparam name="TColumn">The Type of the Column</typeparam>
        /// <param name="column">The Column to read from</param>
        /// <param name="Order">The Order of the Rows</param>
        /// <param name="Parameters">The Search parameters</param>
        /// <returns>An array fo the column type with the corrosponding data</returns>
        public TColumn[] ReadColumn<TColumn>(TableColumn<TRow, TColumn> column, Order Order, params Parameter[] Parameters)
        {
            return ReadColumn(column, uint.MaxValue, Order, Parameters);
        }
        
        /// <summary>
        /// Reads the Data of a particular column, with the specified Order you can specify how many rows to read and how user defined search option to use.
        /// <br>Will<see langword="throw"/> an <see cref="Exception"/> if any of the Server info is empty or null</br>
        /// </summary>
        /// <typeparam name="TColumn">The Type of the Column</typeparam>
        /// <param name="column">The Column to read from</param>
        /// <param name="NumRows">The number of Rows you want to read</param>
        /// <param name="Order">The Order of the Rows</param>
        /// <param name="Parameters">The Search parameters</param>
        /// <returns>An array fo the column type with the corrosponding data</returns>
        public TColumn[] ReadColumn<TColumn>(TableColumn<TRow,TColumn> column, uint NumRows, Order order, params Parameter[] Parameters)
        {
            // NumRows sets the LIMIT and also bounds the loop. The overloads pass uint.MaxValue,
            // which gives LIMIT 4294967295.
            if (string.IsNullOrEmpty(DatabaseHandler.DB) || string.IsNullOrEmpty(DatabaseHandler.IP) ||
                string.IsNullOrEmpty(DatabaseHandler.Uname) || string.IsNullOrEmpty(DatabaseHandler.PW))
                throw new Exception("Database conection not fully defined");

            using (NpgsqlConnection con = new NpgsqlConnection(DatabaseHandler.ConectionString))
            {
                string SQL = $"SELECT {column.Name} FROM {Name} WHERE";

                con.Open();

                using (NpgsqlCommand cmd = new NpgsqlCommand())
                {
                    cmd.Connection = con;
                    string require = "";

                    foreach (Parameter param in Parameters)
                    {
                        require += $"{param.PGParameter.ParameterName} {param.Sign} @{param.PGParameter.ParameterName} AND ";
                        cmd.Parameters.Add(param.PGParameter);
                    }

                    if (SQL.EndsWith(";"))
                        SQL = SQL.Remove(SQL.Length - 1, 1); //Remove the semi colon if given

                    if (!string.IsNullOrWhiteSpace(require))
                        require = require.Remove(require.Length - 5, 5); //Remove the last AND (with spaces)

                    if (!string.IsNullOrWhiteSpace(require) && SQL.EndsWith("WHERE"))
                        SQL += " " + require;

                    if (SQL.EndsWith("WHERE"))
                    {
                        SQL = SQL.Remove(SQL.Length-6, 6);
                    }
                    
                    if (order != null)
                        SQL += " ORDER BY " + order.Type + " ";

                    if (order != null && order.Assending)
                        SQL += "ASC";
                    else if (order != null)
                        SQL += "DESC";
                    
                    SQL += $" LIMIT {NumRows};";
                    
                    cmd.CommandText = SQL;
                    
                    NpgsqlDataReader reader = cmd.ExecuteReader();

                    List<TColumn> rowss = new List<TColumn>();
                    
                    for (int x = 0; x < NumRows; x++)
                    {
                        if (!reader.Read()) break;
                        
                        // Only column 0 is read, which is the single column named in the SELECT.
                        object colData = reader.GetValue(0);
                        // NULL becomes default(TColumn), and nullable enums are parsed from text.
                        // Every other type, including non-nullable enums, takes the unboxing cast
                        // and must match the type Npgsql returns.
                        if (colData is DBNull)
                            rowss.Add(default);
                        else if (typeof(TColumn).IsNullableEnum())
                            rowss.Add((TColumn)Enum.Parse(Nullable.GetUnderlyingType(typeof(TColumn)), colData.ToString()));
                        else
                            rowss.Add((TColumn)colData);
                    }
                    
                    return rowss.ToArray();
                }
            }
        }
        
        /// <summary>
        /// Reads all the row for the particular table
        /// <br>Will<see langword="throw"/> an <see cref="Exception"/> if any of the Server info is empty or null</br>
        /// </summary>
        /// <param name="Parameters">The Search parameters</param>
        /// <returns>An array of the row type with the corrosponding data</returns>
        public TRow[] ReadRows(params Parameter[] Parameters)
        {
            return ReadRows(uint.MaxValue, null, Parameters);
        }
        
        /// <summary>
        /// Reads the a given ammount of row for the particular table
        /// <br>Will<see langword="throw"/> an <see cref="Exception"/> if any of the Server info is empty or null</br>
        /// </summary>
        /// <param name="NumRows">The max number of rows you want to read</param>
        /// <param name="Parameters">The Search parameters</param>
        /// <returns>An array of the row type with the corrosponding data</returns>
        public TRow[] ReadRows(uint NumRows, params Parameter[] Parameters)
        {
            return ReadRows(NumRows, null, Parameters);
        }
        
        /// <summary>
        /// Reads all the row for the particular table
        /// <br>Will<see langword="throw"/> an <see cref="Exception"/> if any of the Server info is empty or null</br>
        /// </summary>
        /// <param name="Order">The order in which the rows will be read</param>
        /// <param name="Parameters">The Search parameters</param>
        /// <returns>An array of the row type with the corrosponding data</returns>
        public TRow[] ReadRows(Order Order, params Parameter[] Parameters)
        {
            return ReadRows(uint.MaxValue, Order, Parameters);
        }
        
        /// <summary>
        /// Reads the a given ammount of row for the particular table
        /// <br>Will<see langword="throw"/> an <see cref="Exception"/> if any of the Server info is empty or null</br>
        /// </summary>
        /// <param name="NumRows">The max number of rows you want to read</param>
        /// <param name="Order">The order in which the rows will be read</param>
        /// <param name="Parameters">The Search parameters</param>
        /// <returns>An array of the row type with the corrosponding data</returns>
        public TRow[] ReadRows(uint NumRows, Order order, params Parameter[] Parameters)
        {
            // Same query building as ReadColumn, but it selects every column and maps each
            // registered one onto a new TRow by name.
            if (string.IsNullOrEmpty(DatabaseHandler.DB) || string.IsNullOrEmpty(DatabaseHandler.IP) ||
                string.IsNullOrEmpty(DatabaseHandler.Uname) || string.IsNullOrEmpty(DatabaseHandler.PW))
                throw new Exception("Database conection not fully defined");

            using (NpgsqlConnection con = new NpgsqlConnection(DatabaseHandler.ConectionString))
            {
                string SQL = "SELECT * FROM " + Name + " WHERE";

                con.Open();

                using (NpgsqlCommand cmd = new NpgsqlCommand())
                {
                    cmd.Connection = con;
                    string require = "";

                    foreach (Parameter param in Parameters)
                    {
                        require += $"{param.PGParameter.ParameterName} {param.Sign} @{param.PGParameter.ParameterName} AND ";
                        cmd.Parameters.Add(param.PGParameter);
                    }

                    if (SQL.EndsWith(";"))
                        SQL = SQL.Remove(SQL.Length - 1, 1); //Remove the semi colon if given

                    if (!string.IsNullOrWhiteSpace(require))
                        require = require.Remove(require.Length - 5, 5); //Remove the last AND (with spaces)

                    if (!string.IsNullOrWhiteSpace(require) && SQL.EndsWith("WHERE"))
                        SQL += " " + require;

                    if (SQL.EndsWith("WHERE"))
                    {
                        SQL = SQL.Remove(SQL.Length-6, 6);
                    }
                    
                    if (order != null)
                        SQL += " ORDER BY " + order.Type + " ";

                    if (order != null && order.Assending)
                        SQL += "ASC";
                    else if (order != null)
                        SQL += "DESC";
                    

                    SQL += $" LIMIT {NumRows};";
                    
                    cmd.CommandText = SQL;
                    
                    NpgsqlDataReader reader = cmd.ExecuteReader();

                    List<TRow> rowss = new List<TRow>();
                    
                    for (int x = 0; x < NumRows; x++)
                    {
                        if (!reader.Read()) break;
                        TRow r = new TRow();
                        
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            string colName = reader.GetName(i);
                            object colData = reader.GetValue(i);

                            if (colnamesraw.ContainsKey(colName))
                            {
                                PropertyInfo? prop = r.GetType().GetProperty(colnamesraw[colName]);
                                if (prop == null)
                                    Console.WriteLine("Could not find row {0}", colnamesraw[colName]);
                                else
                                    prop.SetValue(r, colData);
                            }
                        }
                        
                        rowss.Add(r);
                    }
                    
                    return rowss.ToArray();
                }
            }
        }

        /// <summary>
        /// Returns a row with the correct type
        /// <br>Will<see langword="throw"/> an <see cref="Exception"/> if any of the Server info is empty or null</br>
        /// </summary>
        /// <typeparam name="T">The Type of the Row you want to retrieve</typeparam>
        /// <param name="column">The Column to read</param>
        /// <param name="Parameters">The Search parameters</param>
        /// <returns>A Row with the corrosponding type and Data</returns>
        /// <exception cref="ArgumentNullException">Thrown if the Extra search parameters is null</exception>
        public T? Read<T>(TableColumn<TRow, T> column, params Parameter[] Parameters)
        {
            // Parameters may be empty but not null.
            if (Parameters == null)
                throw new ArgumentNullException(nameof(Parameters));

            // The query text stops at WHERE and is passed on with no order and with the
            // parameters.
            return DatabaseHandler.Read<T>($"SELECT {column.Name} FROM {Name} WHERE", null, Parameters);
        }
        
        public T? Read<T>(TableColumn<TRow, T> column, Order order, params Parameter[] Parameters)
        {
            if (Parameters == null)
                throw new ArgumentNullException(nameof(Parameters));

            // Same as the overload above, but it forwards order.
            return DatabaseHandler.Read<T>($"SELECT {column.Name} FROM {Name} WHERE", order, Parameters);
        }
    } 
}
