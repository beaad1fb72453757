/*
 * Converts lists and dictionaries to and from JSON with Newtonsoft.Json. Empty input gives empty
 * collections, and empty lists give an empty string. The three-type-parameter dictionary uses two
 * levels: each inner dictionary is stored as a JSON string value inside an outer object keyed by
 * the key's ToString. The matching deserialize overload decodes those strings again. A Dictionary
 * with INode values matches the more specific node overload, which writes only the values.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Core
{
    public class Serialization
    {
        public static IList<T> DeSerializeFromJson<T>(string data)
        {
            // Null or empty text yields an empty list rather than null, matching the string.Empty
            // that SerializeToJson returns for an empty list.
            if (string.IsNullOrEmpty(data))
            {
                return new List<T>();
            }

			var output = JsonConvert.DeserializeObject<List<T>>(data);

			return output;
        }


        public static Dictionary<T, TV> DeSerializeFromJson<T, TV>(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return new Dictionary<T, TV>();
            }

            var output = JsonConvert.DeserializeObject<Dictionary<T, TV>>(data);

            return output;
        }


        public static Dictionary<T, Dictionary<TV, TX>> DeSerializeFromJson<T, TV, TX>(string data)
        {
            var dict = new Dictionary<T, Dictionary<TV, TX>>() ;
            if (string.IsNullOrEmpty(data))
            {
                return new Dictionary<T, Dictionary<TV, TX>>();
            }

            // The outer values must themselves be JSON text; each one is parsed again below as the
            // inner dictionary. For example, {"a":"{\"x\":1}"} becomes a → {x: 1}.
            var top = JsonConvert.DeserializeObject<Dictionary<T, String>> (data);

            foreach(var pair in top)
            {
                dict[pair.Key] = JsonConvert.DeserializeObject<Dictionary<TV,TX>> (pair.Value);
            }

            return dict;
        }


        public static string SerializeToJson<T>(IList<T> data)
        {
            // An empty list becomes string.Empty rather than "[]".
            if (data == null || !data.Any())
            {
                return string.Empty;
            }

            return JsonConvert.SerializeObject(data, Formatting.None);
        }

		public static string SerializeToJson<T>(Dictionary<T, INode> data)
		{
			JArray arrayParents = new JArray();

			// Keys are dropped, and only values that are Node instances are written, as an array
			// of their JSON objects. JArray.ToString produces indented output, unlike the other
			// overloads.
			foreach (var pair in data.Values.OfType<Node>())
			{		
				arrayParents.Add(pair.ToJsonObject());
			}

			return arrayParents.ToString();
		}

        public static string SerializeToJson<T, TV>(Dictionary<T, TV> data)
        {
            return JsonConvert.SerializeObject(data, Formatting.None);
        }

        public static string SerializeToJson<T,TV,TX>(Dictionary<T, Dictionary<TV, TX>> data)
        {
            var dict = new Dictionary<string, string>();
            // The Where filter is evaluated lazily while dict fills. If two keys have the same
            // ToString, the first is kept and the later one is skipped.
            foreach(var item in data.Where(item => !dict.ContainsKey(item.Key.ToString())))
            {
                dict[item.Key.ToString()]=JsonConvert.SerializeObject(item.Value, Formatting.None);
            }

            return JsonConvert.SerializeObject(dict, Formatting.None);
        }

    }
}
