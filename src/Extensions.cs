/*
 * Adds helpers: ForEach with or without an index, a predicate RemoveAll for dictionaries, and a
 * key list for JSON objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Core
{
	public static class Extensions
	{
		public static void ForEach<T> (this IEnumerable<T> source, Action<T> action)
		{
			// ToList copies first, so the action may change the source without breaking the loop.
			foreach (T item in source.ToList ()) {
				action (item);
			}
		}

		public static void ForEach<T> (this IEnumerable<T> source, Action<T, int> action)
		{
			int i = 0;
			foreach (T item in source.ToList ()) {
				action (item, i++);
			}
		}

		public static void RemoveAll<TKey, TValue> (this IDictionary<TKey, TValue> dictionary, Func<KeyValuePair<TKey, TValue>, bool> match)
		{
			// Matches are copied before removal, because a dictionary cannot be changed while it
			// is enumerated.
			foreach (var item in dictionary.Where (match).ToList ()) {
				dictionary.Remove (item.Key);
			}
		}

		public static IEnumerable<string> Keys (this JObject obj)
		{
			return obj.Properties ().Select (p => p.Name).ToList ();
		}
	}
}
