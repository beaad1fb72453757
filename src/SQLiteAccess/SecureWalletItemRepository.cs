/*
 * Stores wallet items in the SECUREWALLETITEMS table through DatabaseHelper, and lists them by
 * type, adds them and deletes them. Listing turns each cursor row into a SecureWalletItem.
 * Deletion works by matching text inside the stored JSON.
 */
using Android.Content;
using Android.Database.Sqlite;
using Android.Database;
using System.Collections.Generic;
using System;
using Core.Json;

namespace Core.SQLiteAccess
{
	public class SecureWalletItemRepository
	{
        DatabaseHelper _helper;

		public SecureWalletItemRepository(Android.Content.Context context)
		{
            _helper = new DatabaseHelper(context);
		}

		public IList<SecureWalletItem> GetAllWalletItems(string _itemType)
		{
            // A null type is sent as an empty string, so it matches only rows whose Type is empty
            // and never rows whose Type is NULL.
            var cursor = _helper.ReadableDatabase.Query("SECUREWALLETITEMS", null, "Type = ?", new string[] { _itemType ?? string.Empty }, null, null, null);
            var cards = new List<SecureWalletItem>();

            while (cursor.MoveToNext())
            {
                cards.Add(mapSecureWalletItem(cursor));
            }
            cursor.Close();
            return cards;
		}

        public long AddWalletItem(string _name, string _type, string _json)
        {
            ContentValues values = new ContentValues();
            values.Put("Name", _name);
            values.Put("Type", _type);
            values.Put("JSON", _json);

            // Insert returns the new row id, or -1 if the insert fails.
            return _helper.WritableDatabase.Insert("SECUREWALLETITEMS", null, values);
        }

        public long DeleteWalletItem(string _ID)
        {
            // Any row whose JSON contains the lowercased ID anywhere is removed. For example,
            // "AB12" becomes "%ab12%". The call returns the count of deleted rows.
            return _helper.WritableDatabase.Delete("SECUREWALLETITEMS", "JSON LIKE ?", new string[] { "%" + _ID.ToLower() + "%" });
        }

        public long DeleteAllWalletItems()
        {
            return _helper.WritableDatabase.Delete("SECUREWALLETITEMS", null, null);
        }

        /// <summary>
        /// Reads columns 1, 2 and 3 by position, so it depends on the table's column order because
        /// the query passes a null projection.
        /// </summary>
        private SecureWalletItem mapSecureWalletItem(ICursor cursor)
        {
            var card = new SecureWalletItem();
            card.Name = cursor.GetString(1);
            card.Type = cursor.GetString(2);
            card.JSON = cursor.GetString(3);
            return card;
        }
	}
}
