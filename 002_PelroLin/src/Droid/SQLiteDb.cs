/*
 * Registers the dependency-service source of the app's SQLite database. Each call opens a new
 * async connection on VSTVSQLite.db3 in the personal documents folder.
 */
using System;
using System.IO;
using SQLite;
using Xamarin.Forms;
using PelroLin.Droid;

[assembly: Dependency(typeof(SQLiteDb))]
namespace PelroLin.Droid
{
    public class SQLiteDb : ISQLiteDb
    {
        public SQLiteAsyncConnection GetConnection()
        {
            var documentsPath = Environment.GetFolderPath (Environment.SpecialFolder.Personal); //-- Documents folder
			var path = Path.Combine(documentsPath, "VSTVSQLite.db3");
            return new SQLiteAsyncConnection(path,true);
        }

    }
}
