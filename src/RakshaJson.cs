using System;
using System.IO;
using JsonFx.Json;

namespace raksha
{
	/// <summary>
	/// The JSON of data files. It records the class of the top-level object, and of any object
	/// whose class is not the declared type of the member or array holding it, under the system
	/// key "=type", so a row of a subclass comes back as that subclass.
	/// </summary>
	public static class RakshaJson
	{
		public const string TYPE_KEY = "=type";

		public static string Serialize(object value)
		{
			return Serialize(value, new JsonWriterSettings());
		}

		public static string Serialize(object value, JsonWriterSettings settings)
		{
			settings.TypeHintName = TYPE_KEY;
			var text = new StringWriter();
			using (var writer = new JsonWriter(text, settings)) {
				writer.Write(value);
			}
			return text.ToString();
		}

		public static T Deserialize<T>(string json)
		{
			return (T) Deserialize(json, typeof(T));
		}

		/// <summary>
		/// With origin, "=type" names the class to create; an object without it is created as its
		/// declared type, or handed back as a Dictionary&lt;string, object&gt; where that type
		/// cannot be created. Without origin, "=type" is ignored.
		/// </summary>
		public static object Deserialize(string json, Type type, bool origin = true)
		{
			var settings = new JsonReaderSettings { TypeHintName = origin ? TYPE_KEY : null };
			return new JsonReader(json, settings).Deserialize(type);
		}
	}
}
