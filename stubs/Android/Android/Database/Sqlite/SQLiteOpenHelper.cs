// Stands in for Mono.Android: Android.Database.Sqlite.SQLiteOpenHelper; the database file lives under the app's data folder.
using System;
using Android.Content;

namespace Android.Database.Sqlite
{
	public abstract partial class SQLiteOpenHelper : Java.Lang.Object
	{
		readonly Context context;
		readonly int version;
		SQLiteDatabase database;

		/// <summary>
		/// The factory argument is ignored in this stub, whereas Android hands it to the opened
		/// database to build cursors.
		/// </summary>
		protected SQLiteOpenHelper (Context context, string name, SQLiteDatabase.ICursorFactory factory, int version)
		{
			if (version < 1)
				throw new Java.Lang.IllegalArgumentException ("Version must be >= 1, was " + version);
			this.context = context;
			this.version = version;
			DatabaseName = name;
		}

		public string DatabaseName { get; }

		public virtual SQLiteDatabase WritableDatabase {
			get { return Open (); }
		}

		public virtual SQLiteDatabase ReadableDatabase {
			get { return Open (); }
		}

		SQLiteDatabase Open ()
		{
			lock (this) {
				if (database != null && database.IsOpen)
					return database;
				var db = DatabaseName == null
					? new SQLiteDatabase (null)
					: SQLiteDatabase.OpenOrCreateDatabase (StandIn.Host.DatabasePath (DatabaseName), null);
				OnConfigure (db);
				int current = db.Version;
				if (current != version) {
					db.BeginTransaction ();
					try {
						if (current == 0)
							OnCreate (db);
						else if (current < version)
							OnUpgrade (db, current, version);
						else
							OnDowngrade (db, current, version);
						db.Version = version;
						db.SetTransactionSuccessful ();
					} finally {
						db.EndTransaction ();
					}
				}
				OnOpen (db);
				database = db;
				return db;
			}
		}

		public virtual void OnConfigure (SQLiteDatabase db)
		{
		}

		public abstract void OnCreate (SQLiteDatabase db);

		public abstract void OnUpgrade (SQLiteDatabase db, int oldVersion, int newVersion);

		public virtual void OnDowngrade (SQLiteDatabase db, int oldVersion, int newVersion)
		{
			throw new SQLiteException ("Can't downgrade database from version " + oldVersion + " to " + newVersion);
		}

		public virtual void OnOpen (SQLiteDatabase db)
		{
		}

		public virtual void Close ()
		{
			lock (this) {
				database?.Close ();
				database = null;
			}
		}
	}
}
