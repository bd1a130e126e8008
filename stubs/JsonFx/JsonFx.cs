// Stand-in for the JsonFx.Json library, which no package registry here serves. It holds only the
// members that raksha calls. System.Text.Json reads and writes the JSON text; this file maps that
// text to and from objects by reflection over their public fields and properties.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace JsonFx.Json
{
	/// <summary>
	/// Members carrying this attribute are neither written nor read.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Method)]
	public sealed class JsonIgnoreAttribute : Attribute
	{
	}

	public class JsonWriterSettings
	{
		public bool PrettyPrint;
		public bool PrettyMergeable;
		public bool SortMembers;
		/// <summary>
		/// False leaves out a member that carries a [DefaultValue] and equals it.
		/// </summary>
		public bool PrintDefaults = true;
		/// <summary>
		/// When set, an object's class name is written under this key for the top-level object
		/// and for every object whose class is not the declared type of the member or array
		/// holding it. Dictionaries never get it.
		/// </summary>
		public string TypeHintName;
	}

	public class JsonReaderSettings
	{
		/// <summary>
		/// When set, an object holding this key is created as the class it names, if that class
		/// is loaded and fits the declared type.
		/// </summary>
		public string TypeHintName;
	}

	static class JsonMembers
	{
		/// <summary>
		/// Public instance fields, then public properties, without [JsonIgnore] ones.
		/// </summary>
		public static IEnumerable<MemberInfo> Of(Type type, bool forWriting)
		{
			var names = new HashSet<string>();
			IEnumerable<MemberInfo> fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
			IEnumerable<MemberInfo> properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
				.Where(p => p.GetIndexParameters().Length == 0 && (forWriting ? p.GetGetMethod() : p.GetSetMethod()) != null);
			foreach (var member in fields.Concat(properties)) {
				if (!Attribute.IsDefined(member, typeof(JsonIgnoreAttribute)) && names.Add(member.Name)) {
					yield return member;
				}
			}
		}

		public static Type TypeOf(MemberInfo member)
		{
			return member is FieldInfo field ? field.FieldType : ((PropertyInfo) member).PropertyType;
		}

		/// <summary>
		/// The declared type of the items of an array, list or dictionary.
		/// </summary>
		public static Type ItemType(Type type)
		{
			if (type.IsArray) return type.GetElementType();
			return type.IsGenericType ? type.GetGenericArguments().Last() : typeof(object);
		}
	}

	public class JsonWriter : IDisposable
	{
		readonly TextWriter output;
		readonly JsonWriterSettings settings;

		public JsonWriter(TextWriter output, JsonWriterSettings settings)
		{
			this.output = output;
			this.settings = settings ?? new JsonWriterSettings();
		}

		public static string Serialize(object value)
		{
			var text = new StringWriter(CultureInfo.InvariantCulture);
			using (var writer = new JsonWriter(text, new JsonWriterSettings())) {
				writer.Write(value);
			}
			return text.ToString();
		}

		public void Write(object value)
		{
			var options = new JsonWriterOptions {
				Indented = settings.PrettyPrint || settings.PrettyMergeable,
				Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
			};
			var stream = new MemoryStream();
			using (var json = new Utf8JsonWriter(stream, options)) {
				WriteValue(json, value, null);
			}
			output.Write(Encoding.UTF8.GetString(stream.ToArray()));
		}

		public void Dispose()
		{
			output.Flush();
		}

		void WriteValue(Utf8JsonWriter json, object value, Type declaredType)
		{
			switch (value) {
				case null: json.WriteNullValue(); return;
				case string text: json.WriteStringValue(text); return;
				case char letter: json.WriteStringValue(letter.ToString()); return;
				case bool flag: json.WriteBooleanValue(flag); return;
				case Enum member: json.WriteStringValue(member.ToString()); return;
				case DateTime time: json.WriteStringValue(time); return;
				case double number: json.WriteNumberValue(number); return;
				case float number: json.WriteNumberValue(number); return;
				case decimal number: json.WriteNumberValue(number); return;
				case ulong number: json.WriteNumberValue(number); return;
				case IDictionary dictionary: WriteDictionary(json, dictionary); return;
				case IEnumerable items: WriteArray(json, items); return;
			}
			if (value.GetType().IsPrimitive) {
				json.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
			} else {
				WriteObject(json, value, declaredType);
			}
		}

		void WriteDictionary(Utf8JsonWriter json, IDictionary dictionary)
		{
			Type itemType = JsonMembers.ItemType(dictionary.GetType());
			var entries = new List<KeyValuePair<string, object>>();
			foreach (DictionaryEntry entry in dictionary) {
				entries.Add(new KeyValuePair<string, object>(Convert.ToString(entry.Key, CultureInfo.InvariantCulture), entry.Value));
			}
			if (settings.SortMembers) entries.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
			json.WriteStartObject();
			foreach (var entry in entries) {
				json.WritePropertyName(entry.Key);
				WriteValue(json, entry.Value, itemType);
			}
			json.WriteEndObject();
		}

		void WriteArray(Utf8JsonWriter json, IEnumerable items)
		{
			Type itemType = JsonMembers.ItemType(items.GetType());
			json.WriteStartArray();
			foreach (var item in items) {
				WriteValue(json, item, itemType);
			}
			json.WriteEndArray();
		}

		void WriteObject(Utf8JsonWriter json, object value, Type declaredType)
		{
			Type type = value.GetType();
			var members = JsonMembers.Of(type, true);
			if (settings.SortMembers) members = members.OrderBy(member => member.Name, StringComparer.Ordinal);

			json.WriteStartObject();
			if (settings.TypeHintName != null && type != declaredType) {
				json.WriteString(settings.TypeHintName, type.FullName);
			}
			foreach (var member in members) {
				object memberValue = member is FieldInfo field ? field.GetValue(value) : ((PropertyInfo) member).GetValue(value);
				var defaultValue = member.GetCustomAttribute<DefaultValueAttribute>();
				if (!settings.PrintDefaults && defaultValue != null && Equals(defaultValue.Value, memberValue)) {
					continue;
				}
				json.WritePropertyName(member.Name);
				WriteValue(json, memberValue, JsonMembers.TypeOf(member));
			}
			json.WriteEndObject();
		}
	}

	public class JsonReader
	{
		readonly string text;
		readonly JsonReaderSettings settings;

		/// <summary>
		/// Only keeps the text: nothing is parsed until Deserialize is called.
		/// </summary>
		public JsonReader(string text) : this(text, new JsonReaderSettings())
		{
		}

		public JsonReader(string text, JsonReaderSettings settings)
		{
			this.text = text;
			this.settings = settings ?? new JsonReaderSettings();
		}

		public static T Deserialize<T>(string text)
		{
			return new JsonReader(text).Deserialize<T>();
		}

		/// <summary>
		/// Objects become Dictionary&lt;string, object&gt;, arrays arrays of their items' common
		/// type; throws on text that is not JSON.
		/// </summary>
		public static object Deserialize(string text)
		{
			return new JsonReader(text).Deserialize(typeof(object));
		}

		public T Deserialize<T>()
		{
			return (T) Deserialize(typeof(T));
		}

		public object Deserialize(Type type)
		{
			using (var document = JsonDocument.Parse(text)) {
				return Read(document.RootElement, type);
			}
		}

		object Read(JsonElement json, Type type)
		{
			object value;
			switch (json.ValueKind) {
				case JsonValueKind.Object: return ReadObject(json, type);
				case JsonValueKind.Array: return ReadArray(json, type);
				case JsonValueKind.String: value = json.GetString(); break;
				case JsonValueKind.True: value = true; break;
				case JsonValueKind.False: value = false; break;
				case JsonValueKind.Number:
					int small;
					long large;
					value = json.TryGetInt32(out small) ? small : json.TryGetInt64(out large) ? (object) large : json.GetDouble();
					break;
				default: return null;
			}

			type = Nullable.GetUnderlyingType(type) ?? type;
			if (type.IsInstanceOfType(value)) return value;
			if (type.IsEnum) {
				return value is string name ? Enum.Parse(type, name) : Enum.ToObject(type, value);
			}
			return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
		}

		object ReadObject(JsonElement json, Type type)
		{
			JsonElement hint;
			if (settings.TypeHintName != null && json.TryGetProperty(settings.TypeHintName, out hint) && hint.ValueKind == JsonValueKind.String) {
				Type hinted = FindType(hint.GetString());
				if (hinted != null && type.IsAssignableFrom(hinted)) type = hinted;
			}

			if (typeof(IDictionary).IsAssignableFrom(type) || type.IsAbstract || type.IsInterface || type == typeof(object)) {
				bool concrete = typeof(IDictionary).IsAssignableFrom(type) && !type.IsAbstract && !type.IsInterface;
				var dictionary = concrete ? (IDictionary) Activator.CreateInstance(type) : new Dictionary<string, object>();
				Type keyType = concrete && type.IsGenericType ? type.GetGenericArguments()[0] : typeof(string);
				Type itemType = concrete ? JsonMembers.ItemType(type) : typeof(object);
				foreach (var property in json.EnumerateObject()) {
					dictionary[Convert.ChangeType(property.Name, keyType, CultureInfo.InvariantCulture)] = Read(property.Value, itemType);
				}
				return dictionary;
			}

			object result = Activator.CreateInstance(type);
			var members = JsonMembers.Of(type, false).ToDictionary(member => member.Name);
			foreach (var property in json.EnumerateObject()) {
				MemberInfo member;
				if (!members.TryGetValue(property.Name, out member)) continue;
				Type memberType = JsonMembers.TypeOf(member);
				object value = Read(property.Value, memberType);
				if (value == null && memberType.IsValueType && Nullable.GetUnderlyingType(memberType) == null) continue;
				if (member is FieldInfo field) field.SetValue(result, value);
				else ((PropertyInfo) member).SetValue(result, value);
			}
			return result;
		}

		object ReadArray(JsonElement json, Type type)
		{
			if (type.IsArray || (type.IsInterface && type.IsGenericType)) {
				Type itemType = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
				return ToArray(json.EnumerateArray().Select(item => Read(item, itemType)).ToList(), itemType);
			}
			if (typeof(IList).IsAssignableFrom(type) && !type.IsAbstract && !type.IsInterface) {
				var list = (IList) Activator.CreateInstance(type);
				Type itemType = JsonMembers.ItemType(type);
				foreach (var item in json.EnumerateArray()) {
					list.Add(Read(item, itemType));
				}
				return list;
			}

			// Untyped: an array of the items' common type, or of object where they differ.
			var items = json.EnumerateArray().Select(item => Read(item, typeof(object))).ToList();
			var types = items.Where(item => item != null).Select(item => item.GetType()).Distinct().ToList();
			bool typed = types.Count == 1 && (!types[0].IsValueType || !items.Contains(null));
			return ToArray(items, typed ? types[0] : typeof(object));
		}

		static Array ToArray(List<object> items, Type itemType)
		{
			Array array = Array.CreateInstance(itemType, items.Count);
			for (int i = 0; i < items.Count; i++) {
				array.SetValue(items[i], i);
			}
			return array;
		}

		static Type FindType(string name)
		{
			return AppDomain.CurrentDomain.GetAssemblies()
				.Select(assembly => assembly.GetType(name, false))
				.FirstOrDefault(type => type != null);
		}
	}
}
