// Stands in for Mono.Android: Android.Database.Sqlite.SQLiteDatabase, handing the SQL on to Microsoft.Data.Sqlite.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.Content;
using Microsoft.Data.Sqlite;

namespace Android.Database.Sqlite
{
	public partial class SQLiteException : SQLException
	{
		public SQLiteException (string message)
			: base (message)
		{
		}
	}

	public sealed partial class SQLiteDatabase : Java.Lang.Object
	{
		public partial interface ICursorFactory : Android.Runtime.IJavaObject
		{
		}

		readonly SqliteConnection connection;
		readonly object gate = new object ();
		SqliteTransaction transaction;
		bool transactionSuccessful;

		internal SQLiteDatabase (string path)
		{
			Path = path;
			var builder = new SqliteConnectionStringBuilder { DataSource = path ?? ":memory:" };
			connection = new SqliteConnection (builder.ToString ());
			connection.Open ();
		}

		public string Path { get; }

		public bool IsOpen {
			get { return connection.State == System.Data.ConnectionState.Open; }
		}

		public int Version {
			get { return Convert.ToInt32 (Scalar ("PRAGMA user_version")); }
			set { ExecSQL ("PRAGMA user_version = " + value); }
		}

		public static SQLiteDatabase OpenOrCreateDatabase (string path, ICursorFactory factory)
		{
			// The factory is ignored here, while Android uses it to create the cursors that
			// queries return.
			string dir = System.IO.Path.GetDirectoryName (path);
			if (!string.IsNullOrEmpty (dir))
				System.IO.Directory.CreateDirectory (dir);
			return new SQLiteDatabase (path);
		}

		SqliteCommand Command (string sql, IList<object> args)
		{
			var cmd = connection.CreateCommand ();
			cmd.CommandText = sql;
			cmd.Transaction = transaction;
			if (args != null) {
				for (int i = 0; i < args.Count; i++)
					cmd.Parameters.AddWithValue ("?" + (i + 1), args [i] ?? DBNull.Value);
				cmd.CommandText = NumberPlaceholders (sql);
			}
			return cmd;
		}

		// Bare '?' placeholders become ?1, ?2... so the arguments bind by position.
		static string NumberPlaceholders (string sql)
		{
			var sb = new StringBuilder ();
			int n = 0;
			char quote = '\0';
			for (int i = 0; i < sql.Length; i++) {
				char c = sql [i];
				if (quote != '\0') {
					if (c == quote)
						quote = '\0';
				} else if (c == '\'' || c == '"') {
					quote = c;
				} else if (c == '?' && (i + 1 >= sql.Length || !char.IsDigit (sql [i + 1]))) {
					sb.Append ('?').Append (++n);
					continue;
				}
				sb.Append (c);
			}
			return sb.ToString ();
		}

		T Run<T> (Func<T> action)
		{
			lock (gate) {
				try {
					return action ();
				} catch (SqliteException e) {
					// Every SQLite error becomes a plain SQLiteException carrying only the
					// message, while Android throws subclasses such as SQLiteConstraintException
					// and keeps the cause.
					throw new SQLiteException (e.Message);
				}
			}
		}

		object Scalar (string sql)
		{
			return Run (() => {
				using (var cmd = Command (sql, null))
					return cmd.ExecuteScalar ();
			});
		}

		public void ExecSQL (string sql)
		{
			ExecSQL (sql, (object[]) null);
		}

		public void ExecSQL (string sql, Java.Lang.Object[] bindArgs)
		{
			ExecSQL (sql, bindArgs?.Select (a => StandIn.Boxed.Unbox (a)).ToArray ());
		}

		void ExecSQL (string sql, object[] args)
		{
			Run (() => {
				using (var cmd = Command (sql, args))
					return cmd.ExecuteNonQuery ();
			});
		}

		public ICursor RawQuery (string sql, string[] selectionArgs)
		{
			// All rows are read into memory before the cursor is returned, while Android fills its
			// cursor window as rows are read.
			return Run (() => {
				using (var cmd = Command (sql, selectionArgs))
				using (var reader = cmd.ExecuteReader ()) {
					var names = new string [reader.FieldCount];
					for (int i = 0; i < names.Length; i++)
						names [i] = reader.GetName (i);
					var cursor = new MatrixCursor (names);
					while (reader.Read ()) {
						var row = new object [names.Length];
						for (int i = 0; i < row.Length; i++)
							row [i] = reader.IsDBNull (i) ? null : reader.GetValue (i);
						cursor.AddRow (row);
					}
					return (ICursor) cursor;
				}
			});
		}

		public ICursor Query (string table, string[] columns, string selection, string[] selectionArgs, string groupBy, string having, string orderBy)
		{
			return Query (false, table, columns, selection, selectionArgs, groupBy, having, orderBy, null);
		}

		public ICursor Query (string table, string[] columns, string selection, string[] selectionArgs, string groupBy, string having, string orderBy, string limit)
		{
			return Query (false, table, columns, selection, selectionArgs, groupBy, having, orderBy, limit);
		}

		public ICursor Query (bool distinct, string table, string[] columns, string selection, string[] selectionArgs, string groupBy, string having, string orderBy, string limit)
		{
			var sql = new StringBuilder ("SELECT ");
			if (distinct)
				sql.Append ("DISTINCT ");
			sql.Append (columns == null || columns.Length == 0 ? "*" : string.Join (", ", columns));
			sql.Append (" FROM ").Append (table);
			if (!string.IsNullOrEmpty (selection))
				sql.Append (" WHERE ").Append (selection);
			if (!string.IsNullOrEmpty (groupBy))
				sql.Append (" GROUP BY ").Append (groupBy);
			if (!string.IsNullOrEmpty (having))
				sql.Append (" HAVING ").Append (having);
			if (!string.IsNullOrEmpty (orderBy))
				sql.Append (" ORDER BY ").Append (orderBy);
			if (!string.IsNullOrEmpty (limit))
				sql.Append (" LIMIT ").Append (limit);
			return RawQuery (sql.ToString (), selectionArgs);
		}

		public long Insert (string table, string nullColumnHack, ContentValues values)
		{
			try {
				return InsertOrThrow (table, nullColumnHack, values);
			} catch (SQLiteException e) {
				Android.Util.Log.Error ("SQLiteDatabase", "Error inserting " + values + ": " + e.Message);
				return -1;
			}
		}

		public long InsertOrThrow (string table, string nullColumnHack, ContentValues values)
		{
			var keys = values == null ? new List<string> () : values.KeySet ().ToList ();
			string sql;
			if (keys.Count == 0)
				sql = "INSERT INTO " + table + " (" + nullColumnHack + ") VALUES (NULL)";
			else
				sql = "INSERT INTO " + table + " (" + string.Join (", ", keys) + ") VALUES (" + string.Join (", ", keys.Select (k => "?")) + ")";
			var args = keys.Select (k => values.GetValue (k)).ToArray ();
			return Run (() => {
				using (var cmd = Command (sql, args))
					cmd.ExecuteNonQuery ();
				using (var cmd = Command ("SELECT last_insert_rowid()", null))
					return Convert.ToInt64 (cmd.ExecuteScalar ());
			});
		}

		public int Update (string table, ContentValues values, string whereClause, string[] whereArgs)
		{
			// Empty values produce invalid SQL that fails as an SQLiteException here, while
			// Android throws IllegalArgumentException before building any SQL.
			var keys = values.KeySet ().ToList ();
			string sql = "UPDATE " + table + " SET " + string.Join (", ", keys.Select (k => k + " = ?"));
			if (!string.IsNullOrEmpty (whereClause))
				sql += " WHERE " + whereClause;
			var args = keys.Select (k => values.GetValue (k)).Concat (whereArgs ?? new string [0]).ToArray ();
			return Run (() => {
				using (var cmd = Command (sql, args))
					return cmd.ExecuteNonQuery ();
			});
		}

		public int Delete (string table, string whereClause, string[] whereArgs)
		{
			string sql = "DELETE FROM " + table;
			if (!string.IsNullOrEmpty (whereClause))
				sql += " WHERE " + whereClause;
			return Run (() => {
				using (var cmd = Command (sql, whereArgs))
					return cmd.ExecuteNonQuery ();
			});
		}

		public void BeginTransaction ()
		{
			lock (gate) {
				// A second call replaces the open transaction instead of nesting inside it, as
				// Android would.
				transaction = connection.BeginTransaction ();
				transactionSuccessful = false;
			}
		}

		public void SetTransactionSuccessful ()
		{
			transactionSuccessful = true;
		}

		public void EndTransaction ()
		{
			lock (gate) {
				// Ending with no open transaction returns quietly here, while Android throws
				// IllegalStateException.
				if (transaction == null)
					return;
				if (transactionSuccessful)
					transaction.Commit ();
				else
					transaction.Rollback ();
				transaction.Dispose ();
				transaction = null;
			}
		}

		public void Close ()
		{
			lock (gate)
				connection.Close ();
		}
	}
}
