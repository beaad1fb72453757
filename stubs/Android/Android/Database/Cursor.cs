// Stands in for Mono.Android: Android.Database.ICursor and MatrixCursor (rows held in memory).
using System;
using System.Collections.Generic;
using System.Globalization;
using Android.Runtime;

namespace Android.Database
{
	public partial interface ICursor : IJavaObject, IDisposable
	{
		int Count { get; }
		int Position { get; }
		int ColumnCount { get; }
		string[] GetColumnNames ();
		bool IsClosed { get; }
		bool MoveToFirst ();
		bool MoveToNext ();
		bool MoveToPosition (int position);
		int GetColumnIndex (string columnName);
		int GetColumnIndexOrThrow (string columnName);
		string GetColumnName (int columnIndex);
		string GetString (int columnIndex);
		int GetInt (int columnIndex);
		long GetLong (int columnIndex);
		double GetDouble (int columnIndex);
		byte[] GetBlob (int columnIndex);
		bool IsNull (int columnIndex);
		void Close ();
	}

	public partial class MatrixCursor : Java.Lang.Object, ICursor
	{
		readonly string[] columns;
		readonly List<object[]> rows = new List<object[]> ();
		int position = -1;

		public MatrixCursor (string[] columnNames)
		{
			columns = columnNames;
		}

		/// <summary>
		/// Short rows are padded with nulls and extra values are dropped here, while Android throws
		/// IllegalArgumentException when the count differs from the column count.
		/// </summary>
		public void AddRow (Java.Lang.Object[] columnValues)
		{
			var row = new object [columns.Length];
			for (int i = 0; i < row.Length && i < columnValues.Length; i++)
				row [i] = StandIn.Boxed.Unbox (columnValues [i]);
			rows.Add (row);
		}

		// .NET values (string, long, double, byte[] or null), one per column.
		public void AddRow (object[] columnValues)
		{
			var row = new object [columns.Length];
			Array.Copy (columnValues, row, Math.Min (row.Length, columnValues.Length));
			rows.Add (row);
		}

		public int Count {
			get { return rows.Count; }
		}

		public int Position {
			get { return position; }
		}

		public int ColumnCount {
			get { return columns.Length; }
		}

		public string[] GetColumnNames ()
		{
			return (string[]) columns.Clone ();
		}

		public bool IsClosed { get; private set; }

		public bool MoveToPosition (int position)
		{
			if (position >= rows.Count) {
				this.position = rows.Count;
				return false;
			}
			if (position < 0) {
				this.position = -1;
				return false;
			}
			this.position = position;
			return true;
		}

		public bool MoveToFirst ()
		{
			return MoveToPosition (0);
		}

		public bool MoveToNext ()
		{
			return MoveToPosition (position + 1);
		}

		public int GetColumnIndex (string columnName)
		{
			for (int i = 0; i < columns.Length; i++)
				if (string.Equals (columns [i], columnName, StringComparison.OrdinalIgnoreCase))
					return i;
			return -1;
		}

		public int GetColumnIndexOrThrow (string columnName)
		{
			int i = GetColumnIndex (columnName);
			if (i < 0)
				throw new Java.Lang.IllegalArgumentException ("column '" + columnName + "' does not exist");
			return i;
		}

		public string GetColumnName (int columnIndex)
		{
			return columns [columnIndex];
		}

		object Value (int columnIndex)
		{
			if (position < 0 || position >= rows.Count)
				throw new CursorIndexOutOfBoundsException ("Index " + position + " requested, with a size of " + rows.Count);
			return rows [position] [columnIndex];
		}

		public string GetString (int columnIndex)
		{
			object v = Value (columnIndex);
			if (v == null)
				return null;
			if (v is byte[] b)
				return System.Text.Encoding.UTF8.GetString (b);
			return Convert.ToString (v, CultureInfo.InvariantCulture);
		}

		public long GetLong (int columnIndex)
		{
			object v = Value (columnIndex);
			if (v == null)
				return 0;
			if (v is string s)
				return long.TryParse (s.Trim (), NumberStyles.Integer, CultureInfo.InvariantCulture, out long l) ? l : (long) ParseDouble (s);
			return Convert.ToInt64 (v, CultureInfo.InvariantCulture);
		}

		public int GetInt (int columnIndex)
		{
			return unchecked ((int) GetLong (columnIndex));
		}

		public double GetDouble (int columnIndex)
		{
			object v = Value (columnIndex);
			if (v == null)
				return 0;
			if (v is string s)
				return ParseDouble (s);
			return Convert.ToDouble (v, CultureInfo.InvariantCulture);
		}

		static double ParseDouble (string s)
		{
			return double.TryParse (s.Trim (), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;
		}

		public byte[] GetBlob (int columnIndex)
		{
			object v = Value (columnIndex);
			if (v == null || v is byte[])
				return (byte[]) v;
			// A non-blob value is converted to UTF-8 bytes here, while Android's cast of a string
			// to byte[] throws ClassCastException.
			return System.Text.Encoding.UTF8.GetBytes (GetString (columnIndex));
		}

		public bool IsNull (int columnIndex)
		{
			return Value (columnIndex) == null;
		}

		public void Close ()
		{
			IsClosed = true;
		}
	}

	public partial class CursorIndexOutOfBoundsException : Java.Lang.RuntimeException
	{
		public CursorIndexOutOfBoundsException (string message)
			: base (message)
		{
		}
	}

	public partial class SQLException : Java.Lang.RuntimeException
	{
		public SQLException (string message)
			: base (message)
		{
		}

		public SQLException (string message, Java.Lang.Throwable cause)
			: base (message, cause)
		{
		}
	}
}
