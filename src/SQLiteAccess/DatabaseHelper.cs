/*
 * Opens the secure wallet SQLite database and creates its single items table on first use.
 */
using Android.Content;
using Android.Database.Sqlite;

namespace Core.SQLiteAccess
{
	public class DatabaseHelper : SQLiteOpenHelper
	{
		const string cstrDatabaseName = "SecureWallet.db";
		const int DatabaseVersion = 1;

		public DatabaseHelper (Context context) : base (context, cstrDatabaseName, null, DatabaseVersion)
		{
		}

		public override void OnCreate (SQLiteDatabase db)
		{
			// JSON is UNIQUE, so inserting the same JSON text twice breaks the constraint.
			db.ExecSQL ("CREATE TABLE SECUREWALLETITEMS (_id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, Type TEXT, JSON TEXT UNIQUE)");
		}

		public override void OnUpgrade (SQLiteDatabase db, int oldVersion, int newVersion)
		{
			// Any version change drops the table and all its rows before recreating it.
			db.ExecSQL ("DROP TABLE IF EXISTS SECUREWALLETITEMS");
			OnCreate (db);
		}
	}
}
