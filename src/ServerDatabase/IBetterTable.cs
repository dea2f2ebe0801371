/*
 * Extends ITable with a settable Database handle and an operation for editing foreign keys.
 */
using ServerDatabase.Utils;

namespace ServerDatabase
{
    public interface IBetterTable : ITable
    {
        Database DatabaseHandler { get; set; }
        void EditForeignKeys();
    }
}
