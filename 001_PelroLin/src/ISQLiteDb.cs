/*
 * Declares a platform provider of a sqlite-net asynchronous SQLite connection.
 */
using SQLite;

namespace PelroLin
{
    public interface ISQLiteDb
    {
        SQLiteAsyncConnection GetConnection();
    }
}
