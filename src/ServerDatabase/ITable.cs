using System.Collections.Generic;
using ServerDatabase.Utils;

namespace ServerDatabase
{
    /// <summary>
    /// Interface for the tables
    /// </summary>
    public interface ITable
    {
        /// <summary>
        /// Updates the table with the current configuration
        /// </summary>
        void UpdateTable();

        /// <summary>
        /// Reference the table columns
        /// </summary>
        IReadOnlyList<ITableColumn> Colums { get; }
        
        /// <summary>
        /// Name of the table, settable
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Reference to the database
        /// </summary>
        public Database DatabaseHandler { get; set; }

        /// <summary>
        /// Adds a column in the table
        /// </summary>
        /// <param name="Column">The column object</param>
        /// <param name="name">The name of the column (same as the ID normally)</param>
        void AddColumn(ITableColumn Column, string name);
        /// <summary>
        /// Inserts into the table using the given parameters. Because the parameter is params,
        /// callers can pass values one by one or as an array, and a call with no arguments passes
        /// an empty array.
        /// </summary>
        void Insert(params Parameter[] Parameters);
    }
}
