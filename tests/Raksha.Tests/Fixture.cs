/*
 * Provides the test schemas and the classes they bind to. ZooSchema and CommonSchema are the zoo
 * package and the common package it depends on, and WriteSchemas writes them into sibling folders
 * under dir/schemas. Load writes them only when the zoo folder is missing, then loads that folder.
 * Message and Field look schema elements up by name. SampleZoo builds the object graph that the
 * tests write, read and walk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using raksha;

namespace raksha.Tests
{
	/// <summary>
	/// A caller's schema folders (package "zoo", with a dependency on package "common") and its
	/// data classes for them.
	/// </summary>
	static class Fixture
	{
		/// <summary>
		/// The dependency ../common is resolved from the zoo folder, which is why WriteSchemas puts
		/// common beside it. The database entries of Zoo are the tables that get one file per row;
		/// owners takes its Owner table from the common package. Animal is polymorphic with
		/// baseClassTag 1, the tag RakshaConstants reserves for the base type itself, and Lion
		/// derives from it with tag 2.
		/// </summary>
		public const string ZooSchema = """
			[
			 {"package": {"name": "zoo"}, "dependencies": ["../common"]},
			 {"message": {"name": "Zoo", "fields": [
			   {"name": "version", "tag": 1},
			   {"name": "settings", "tag": 5, "type": "Embedded", "table": "Settings"},
			   {"name": "tags", "tag": 6, "contract": "Repeated"}],
			  "database": [
			   {"name": "animals", "table": "Animal", "tag": 2},
			   {"name": "keepers", "table": "Keeper", "tag": 3},
			   {"name": "owners", "table": "Owner", "tablePackage": "common", "tag": 4}]}},
			 {"message": {"name": "Animal", "polymorphic": true, "baseClassTag": 1, "fields": [
			   {"name": "id", "tag": 1},
			   {"name": "name", "tag": 2},
			   {"name": "mood", "tag": 3, "type": "Embedded", "table": "Mood"},
			   {"name": "keeper", "tag": 4, "type": "Reference", "table": "Keeper"},
			   {"name": "born", "tag": 5, "type": "DateTime"},
			   {"name": "weight", "tag": 6, "type": "Float", "defaultValue": 1.5},
			   {"name": "extensions", "tag": 7, "type": "ExtensionDictionary"}]}},
			 {"message": {"name": "Lion", "baseClass": "Animal", "baseClassTag": 2, "fields": [
			   {"name": "mane", "tag": 10, "type": "Boolean"}]}},
			 {"message": {"name": "Keeper", "fields": [
			   {"name": "id", "tag": 1, "type": "Uint32"},
			   {"name": "idlabel", "tag": 2},
			   {"name": "shifts", "tag": 3, "type": "DateTime", "contract": "Repeated", "useCsharpList": true}]}},
			 {"message": {"name": "Settings", "fields": [
			   {"name": "open", "tag": 1, "type": "Boolean"},
			   {"name": "schedule", "tag": 2, "type": "Embedded", "table": "Schedule", "contract": "Required"}]}},
			 {"message": {"name": "Schedule", "fields": [{"name": "hours", "tag": 1, "type": "Int32"}]}},
			 {"message": {"name": "Shape", "fields": [{"name": "id", "tag": 1},
			   {"name": "colour", "tag": 2, "type": "Colour", "defaultValue": "red"}]}},
			 {"message": {"name": "Circle", "baseClass": "Shape", "baseClassTag": 5, "fields": [
			   {"name": "radius", "tag": 1, "type": "Double"}]}},
			 {"message": {"name": "Visit", "baseField": "owner", "fields": [
			   {"name": "owner", "tag": 1, "type": "Embedded", "table": "Owner", "tablePackage": "common"},
			   {"name": "day", "tag": 2}]}},
			 {"enumeration": {"name": "Mood", "defaultValue": "Calm", "values": [
			   {"name": "Calm", "tag": 0}, {"name": "Angry", "tag": 1}]}}
			]
			""";

		public const string CommonSchema = """
			[{"package": {"name": "common"}}, {"message": {"name": "Owner", "fields": [{"name": "id", "tag": 1}]}}]
			""";

		/// <summary>
		/// Each call makes a new folder with a unique GUID name under the temp path; nothing here
		/// deletes it.
		/// </summary>
		public static string NewDir()
		{
			string dir = Path.Combine(Path.GetTempPath(), "raksha-tests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>
		/// Writes dir/schemas/zoo and dir/schemas/common; returns the zoo folder.
		/// </summary>
		public static string WriteSchemas(string dir)
		{
			string zoo = Write(Path.Combine(dir, "schemas", "zoo", "zoo.json"), ZooSchema);
			Write(Path.Combine(dir, "schemas", "common", "common.json"), CommonSchema);
			return Path.GetDirectoryName(zoo);
		}

		public static string Write(string path, string text)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
			return path;
		}

		/// <summary>
		/// Only the zoo folder is passed in, and common is reached through zoo's dependency entry.
		/// </summary>
		public static HyperSchema Load(string dir, string cacheDir = null)
		{
			string zoo = Path.Combine(dir, "schemas", "zoo");
			if (!Directory.Exists(zoo)) WriteSchemas(dir);
			return HyperSchema.Load(new[] { zoo }, cacheDir);
		}

		public static MessageElement Message(SuperSchema schema, string name)
		{
			return (MessageElement) schema.Types[name];
		}

		public static FieldElement Field(MessageElement message, string name)
		{
			// Single throws unless exactly one field of that name is among GetAllFields.
			return message.GetAllFields().Single(f => f.name == name);
		}

		/// <summary>
		/// Returns a new graph on every call, so a test may change it freely. Ada's keeper_id 7
		/// matches the one keeper row, and Leo is a Lion, so its row file names its class.
		/// </summary>
		public static zoo.Zoo SampleZoo()
		{
			return new zoo.Zoo {
				version = "1.0",
				settings = new zoo.Settings { open = true, schedule = new zoo.Schedule { hours = 8 } },
				tags = new[] { "north" },
				animals = new zoo.Animal[] {
					new zoo.Animal {
						id = "a1", name = "Ada", mood = zoo.Mood.Angry, keeper_id = 7, bornMsecs = 1000,
						extensions = new[] {
							new StringKeyStringValuePair { key = "colour", value = "\"grey\"" },
							new StringKeyStringValuePair { key = "legs", value = "4" }
						}
					},
					new zoo.Lion { id = "a2", name = "Leo", keeper_id = 7, mane = true }
				},
				keepers = new[] { new zoo.Keeper { id = 7, idlabel = "Kim" } },
				owners = new[] { new common.Owner { id = "o1" } }
			};
		}
	}
}

namespace zoo
{
	public enum Mood { Calm, Angry }

	public class Zoo
	{
		public string version;
		public Settings settings;
		/// <summary>
		/// Collections start empty rather than null.
		/// </summary>
		public string[] tags = new string[0];
		public Animal[] animals = new Animal[0];
		public Keeper[] keepers = new Keeper[0];
		public common.Owner[] owners = new common.Owner[0];
	}

	public class Animal
	{
		public string id;
		public string name;
		public Mood mood;
		/// <summary>
		/// Holds the Reference field keeper, the id of a Keeper row, with the same uint type as
		/// Keeper.id.
		/// </summary>
		public uint keeper_id;
		/// <summary>
		/// Holds the DateTime field born as a long, the form that csConvert gives for it.
		/// </summary>
		public long bornMsecs;
		/// <summary>
		/// Matches the schema's defaultValue of 1.5 for weight.
		/// </summary>
		public float weight = 1.5f;
		public raksha.StringKeyStringValuePair[] extensions = new raksha.StringKeyStringValuePair[0];
	}

	public class Lion : Animal
	{
		public bool mane;
	}

	public class Keeper
	{
		public uint id;
		public string idlabel;
		/// <summary>
		/// The repeated DateTime field shifts, marked useCsharpList, is held as a List of long.
		/// </summary>
		public List<long> shiftsMsecs = new List<long>();
	}

	public class Settings
	{
		public bool open;
		/// <summary>
		/// Has no initializer; CreateInstance supplies the Required schedule.
		/// </summary>
		public Schedule schedule;
	}

	public class Schedule
	{
		public int hours;
	}
}

namespace common
{
	public class Owner
	{
		public string id;
	}
}
