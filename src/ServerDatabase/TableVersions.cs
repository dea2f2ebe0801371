/*
 * Defines a table whose row type has no members and whose only column is a short primary key named
 * id.
 */
using Npgsql;
using ServerDatabase.Utils;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;

namespace ServerDatabase
{
    public class TableVersions : Table<TableVersions.blankrow>
    {
        /// <summary>
        /// ID is assigned before WithColumn so the registered column is the same instance the
        /// property exposes.
        /// </summary>
        internal TableVersions(Database db) : base(db)
        {
            ID = new TableColumn<blankrow, short>("id", true);
            WithColumn(ID, nameof(ID));
        }

        public TableColumn<blankrow, short> ID { get; }

        public class blankrow
        {
            public blankrow() { }
        }
    }
}
