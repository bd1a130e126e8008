/*
 * Tests cover the parser that turns proto text into package, message and enumeration elements, and
 * HyperSchema.Load, which links schemas from folders or single proto files. They also check the
 * per-package cache that Load writes and rereads until a source file becomes newer, config paths
 * resolved against the settings file, and queries and database-field edits on loaded messages.
 * Each test gets its own folder from NewDir and writes its inputs there with Write, so no test
 * reads another's files.
 */
using System;
using System.IO;
using System.Linq;
using raksha;
using Xunit;
using static raksha.Tests.Fixture;

namespace raksha.Tests
{
	public class ProtoTests
	{
		/// <summary>
		/// The text packs in what the parser must skip or handle: a block comment, a comment after
		/// a field, an enum nested in a message, default options, a package-qualified type, a
		/// top-level enum and a last comment with no closing line break.
		/// </summary>
		const string PetsProto = "package pets;\n"
			+ "/* a block\n   comment, see http://pets.example */\n"
			+ "message Person {\n"
			+ "  enum Mood { CALM = 0; ANGRY = 1; }\n"
			+ "  required string name = 1; // the name\n"
			+ "  optional Mood mood = 2 [default = ANGRY];\n"
			+ "  repeated common.Owner owners = 3;\n"
			+ "  optional int32 age = 4 [default = 7];\n"
			+ "}\n"
			+ "enum Size { SMALL = 1; LARGE = 2; }\n"
			+ "// a last line without a line break";

		[Fact]
		public void ParseReadsPackageMessagesFieldsEnumsAndQualifiedTypes()
		{
			// The package statement comes first in the text, so it is the first element.
			var elements = ProtoParser.Parse(PetsProto);

			Assert.Equal("pets", elements[0].package.name);
			var person = elements.Single(e => e.message != null).message;
			Assert.Equal("Person", person.name);
			// A field typed with an enum name is reported as Enumeration, and the qualified
			// common.Owner as Embedded; contract and tag come from the label and the number after
			// '='.
			Assert.Equal(new[] { "name:Required:String:1", "mood:Optional:Enumeration:2", "owners:Repeated:Embedded:3", "age:Optional:Int32:4" },
			             person.fields.Select(f => f.name + ":" + f.contract + ":" + f.type + ":" + f.tag));
			Assert.Equal("ANGRY", person.fields[1].defaultValue);
			Assert.Equal("7", person.fields[3].defaultValue);
			// The qualified name is split at the dot: "common.Owner" gives package "common" and
			// table "Owner".
			Assert.Equal("Owner", person.fields[2].table);
			Assert.Equal("common", person.fields[2].tablePackage);

			var mood = elements.Single(e => e.enumeration != null && e.enumeration.name == "Mood").enumeration;
			// A nested enum records its enclosing message, while the top-level Size has no parent.
			Assert.Equal("Person", mood.parentClassName);
			// No default is written for Mood, yet CALM, its first value, is expected.
			Assert.Equal("CALM", mood.defaultValue);
			Assert.Equal(new[] { "CALM=0", "ANGRY=1" }, mood.values.Select(v => v.name + "=" + v.tag));
			Assert.Null(elements.Single(e => e.enumeration != null && e.enumeration.name == "Size").enumeration.parentClassName);
		}

		[Fact]
		public void ParseRejectsWhatItDoesNotSupport()
		{
			// Services and fixed32 fields throw, and a field with no "= tag" throws with the
			// parse-failure text.
			Assert.StartsWith("Unhandled type: service", Assert.Throws<Exception>(() => ProtoParser.Parse("package a;\nservice S {}")).Message);
			Assert.Equal("Not supported field type fixed32", Assert.Throws<Exception>(() => ProtoParser.Parse("package a;\nmessage M { optional fixed32 x = 1; }")).Message);
			Assert.StartsWith("Failed to parse field", Assert.Throws<Exception>(() => ProtoParser.Parse("package a;\nmessage M {\n  optional string name;\n  optional int32 size = 2;\n}")).Message);
		}

		[Fact]
		public void LoadTakesASingleProtoFile()
		{
			// The qualified type is swapped for Person so the file refers to nothing outside its
			// own package; a single .proto path is accepted in place of a folder.
			string proto = Write(Path.Combine(NewDir(), "pets.proto"), PetsProto.Replace("common.Owner", "Person"));

			var person = (MessageElement) HyperSchema.Load(new[] { proto }).GetType("Person", "pets");

			Assert.Equal("ANGRY", Field(person, "mood").defaultValue);
			// After loading, the field's tableType is linked to the nested Mood enum.
			Assert.Equal("Mood", Field(person, "mood").tableType.name);
		}
	}

	public class SchemaLoadTests
	{
		[Fact]
		public void LoadBuildsRootTablesSubtypesOneOfEnumsAndReferencesAcrossPackages()
		{
			var hyper = Load(NewDir());
			var zoo = hyper.GetSchemaByPackage("zoo");

			var root = zoo.GetRootMessage();
			Assert.Equal("Zoo", root.name);
			Assert.Equal(new[] { "animals", "keepers", "owners" }, zoo.GetRootDirectoryFields().Select(f => f.name));
			Assert.Equal("animalById", Field(root, "animals").indexes.Single().name);
			// Assert.Same checks that a reference to another package resolves to the very object
			// held by that package's schema.
			Assert.Same(hyper.GetType("Owner", "common"), Field(root, "owners").tableType);

			var animal = Message(zoo, "Animal");
			Assert.Equal(new[] { "Lion", "UnknownAnimal" }, animal.SubClasses.Select(m => m.name));
			// UnknownAnimal has base-class tag 0, and Lion sees the fields it inherits from Animal
			// through GetAllFields.
			Assert.Equal(0, Message(zoo, "UnknownAnimal").baseClassTag);
			Assert.Contains(Field(animal, "name"), Message(zoo, "Lion").GetAllFields());

			var mood = Field(animal, "mood");
			Assert.Equal(FieldType.Enumeration, mood.type);
			Assert.Equal("Calm", mood.defaultValue);
			Assert.Same(zoo.Types["Keeper"], Field(animal, "keeper").tableType);

			var shape = Message(zoo, "Shape");
			// The single oneOf member is also one of the message's fields.
			var circle = shape.oneOf.Single();
			Assert.Equal("Circle:5", circle.name + ":" + circle.tag);
			Assert.Contains(circle, shape.fields);
		}

		[Fact]
		public void LoadReportsEveryProblemInOneException()
		{
			string top = NewDir();
			Write(Path.Combine(top, "common", "common.json"), CommonSchema);
			// This schema breaks several rules at once: the root has no version field, two fields
			// share tag 1, a table does not exist, an enum default is not among its values, a
			// reference targets a message without a matching column, and a packed field is not
			// repeated.
			string dir = Path.GetDirectoryName(Write(Path.Combine(top, "bad", "bad.json"), """
				[{"package": {"name": "bad"}, "dependencies": ["../common"]},
				 {"message": {"name": "Root", "database": [{"name": "things", "table": "Thing", "tag": 1}]}},
				 {"message": {"name": "Thing", "fields": [
				   {"name": "id", "tag": 1}, {"name": "other", "tag": 1},
				   {"name": "ghost", "tag": 2, "type": "Embedded", "table": "Nothing"},
				   {"name": "owner", "tag": 3, "type": "Reference", "table": "Owner", "tablePackage": "common"},
				   {"name": "sizes", "tag": 4, "type": "Int32", "packed": true}]}},
				 {"enumeration": {"name": "Size", "defaultValue": "Huge", "values": [{"name": "Small", "tag": 0}]}}]
				"""));

			// Load is expected to gather every problem and throw once, so each message below must
			// appear in the same text.
			string message = Assert.Throws<Exception>(() => HyperSchema.Load(new[] { dir })).Message;

			Assert.Contains("requires a String field named 'version'", message);
			Assert.Contains("Thing.other tag 1 colliding with id", message);
			Assert.Contains("Type not found: Nothing", message);
			Assert.Contains("Enumeration 'Size' has invalid default value: 'Huge'", message);
			Assert.Contains("Thing.owner column to non-existant table column Owner", message);
			Assert.Contains("Only repeated fields can be packed: Thing 'sizes'", message);
		}
	}

	public class CacheTests
	{
		/// <summary>
		/// Builds a sorted text line per type, with all fields, tags, contracts and index names, so
		/// two loads can be compared by value rather than by object identity.
		/// </summary>
		static string Describe(HyperSchema hyper)
		{
			return string.Join("\n", hyper.GetAllSchemas().SelectMany(s => s.Types.Values)
				.Select(t => t.package.name + "." + t.name + (t is MessageElement m
					? ": " + string.Join(",", m.GetAllFields().Select(f => f.name + ":" + f.type + ":" + f.tag + ":" + f.contract
						+ "[" + string.Join(",", f.indexes.Select(i => i.name)) + "]"))
					: ""))
				.OrderBy(line => line));
		}

		[Fact]
		public void SecondLoadReadsTheCacheUntilASchemaFileChanges()
		{
			string dir = NewDir(), cache = Path.Combine(dir, "cache");
			var first = Load(dir, cache);
			// The first load writes one cache file per package into the cache folder.
			Assert.True(File.Exists(Path.Combine(cache, "zoo.json")));

			var second = Load(dir, cache);
			// ForceFullLoad false shows the second load was served from the cache.
			Assert.False(second.ForceFullLoad);
			Assert.Equal(Describe(first), Describe(second));

			string file = Path.Combine(dir, "schemas", "zoo", "zoo.json");
			// Renaming a field and setting the file's write time one minute ahead makes the source
			// newer than the cache, which forces a full load.
			File.WriteAllText(file, ZooSchema.Replace("\"idlabel\"", "\"nickname\""));
			File.SetLastWriteTime(file, DateTime.Now.AddMinutes(1));
			var third = Load(dir, cache);
			Assert.True(third.ForceFullLoad);
			Assert.Contains("nickname", Message(third.GetSchemaByPackage("zoo"), "Keeper").fields.Select(f => f.name));

			// A fresh cache of an earlier folder does not hide this folder's stale one.
			File.SetLastWriteTime(Path.Combine(cache, "common.json"), DateTime.Now.AddMinutes(3));
			// The zoo cache was written by the third load at about now, the zoo file is set to
			// now+2 minutes, and the common cache to now+3; the common cache is fresh, but zoo's
			// is still stale, so a full load must follow.
			File.SetLastWriteTime(file, DateTime.Now.AddMinutes(2));
			Assert.True(HyperSchema.Load(new[] { Path.Combine(dir, "schemas", "common"), Path.GetDirectoryName(file) }, cache).ForceFullLoad);
		}

		[Fact]
		public void ProtoFolderLoadsFromItsCacheWithANestedEnumAndReloadsAfterAnEdit()
		{
			string dir = NewDir(), cache = Path.Combine(dir, "cache");
			string proto = Write(Path.Combine(dir, "pets", "pets.proto"), "package pets;\nmessage Person {\n  enum Mood { CALM = 0; }\n  optional Mood mood = 1;\n}\n");
			var paths = new[] { Path.GetDirectoryName(proto) };
			// This load only fills the cache.
			HyperSchema.Load(paths, cache);

			var cached = HyperSchema.Load(paths, cache);
			Assert.False(cached.ForceFullLoad);
			// The nested enum link survives the round trip through the cache.
			Assert.Equal("Mood", Field((MessageElement) cached.GetType("Person", "pets"), "mood").tableType.name);

			File.WriteAllText(proto, File.ReadAllText(proto).Replace("mood = 1;", "mood = 1; optional string name = 2;"));
			// The edit is dated a minute ahead so the cached copy counts as older and the new
			// field is read.
			File.SetLastWriteTime(proto, DateTime.Now.AddMinutes(1));
			var edited = HyperSchema.Load(paths, cache);
			Assert.Contains("name", ((MessageElement) edited.GetType("Person", "pets")).fields.Select(f => f.name));
		}
	}

	public class ConfigTests
	{
		[Fact]
		public void ConfigPathsAreTakenAgainstTheSettingsFolder()
		{
			string dir = NewDir();
			WriteSchemas(dir);
			// cacheDir and schemaPath are relative and must resolve against the folder holding
			// raksha.json, not the working directory.
			string settings = Write(Path.Combine(dir, "raksha.json"),
				"""{"hyperSchemaName": "world", "cacheDir": "cache", "schemas": [{"schemaPath": "schemas/zoo", "name": "zoo"}]}""");

			var hyper = HyperSchema.Load(RakshaConfig.Load(settings));

			Assert.Equal("world", hyper.name);
			Assert.NotNull(hyper.GetSchemaByPackage("zoo"));
			Assert.True(File.Exists(Path.Combine(dir, "cache", "zoo.json")));
		}
	}

	public class QueryTests
	{
		[Fact]
		public void SchemaQueriesAndDatabaseFieldEdits()
		{
			var hyper = Load(NewDir());
			var zoo = hyper.GetSchemaByPackage("zoo");
			var root = zoo.GetRootMessage();

			Assert.Equal(new[] { hyper.GetSchemaByPackage("common") }, zoo.GetDependencies());
			// common is only a dependency, so zoo is the one root schema while both are counted in
			// GetAllSchemas.
			Assert.Same(zoo, hyper.RootSchemas.Single());
			Assert.Equal(2, hyper.GetAllSchemas().Count);
			Assert.Same(zoo.Types["Keeper"], hyper.GetType("Keeper", "zoo"));
			Assert.Equal("idlabel", Message(zoo, "Keeper").GetLabelField().name);
			// ConcreteClasses lists the subclasses first and the base message last.
			Assert.Equal(new[] { "Lion", "UnknownAnimal", "Animal" }, Message(zoo, "Animal").ConcreteClasses.Select(m => m.name));

			// The rich string bolds the name and shows references as Ref<>, repeated tables as
			// List<> and repeated scalars as arrays.
			Assert.Equal("<b>keeper</b>\tRef<Keeper>", Field(Message(zoo, "Animal"), "keeper").ToRichDescriptiveString());
			Assert.Equal("<b>animals</b>\tList<Animal>", Field(root, "animals").ToRichDescriptiveString());
			Assert.Equal("<b>shifts</b>\tDateTime[]", Field(Message(zoo, "Keeper"), "shifts").ToRichDescriptiveString());
			Assert.Equal("<b>extensions</b>\tList<StringKeyStringValuePair>", Field(Message(zoo, "Animal"), "extensions").ToRichDescriptiveString());
			Assert.Equal(new[] { "id", "day" }, Message(zoo, "Visit").GetAllFields().Select(f => f.name));

			var animals = Field(root, "animals");
			// Clearing the indexes and validating again shows ValidateDatabaseFields rebuilds the
			// animalById index.
			animals.indexes = new IndexField[0];
			root.ValidateDatabaseFields();
			Assert.Equal("animalById", animals.indexes.Single().name);
			// RemoveDatabaseFields drops the table fields from the root and keeps version,
			// settings and tags.
			root.RemoveDatabaseFields();
			Assert.Equal(new[] { "version", "settings", "tags" }, root.fields.Select(f => f.name));

			// Pluralizing and singularizing handle the y to ies change in both directions.
			Assert.Equal("categories", Utils.ToPlural("category"));
			Assert.Equal("category", "categories".ToSingular());
		}
	}
}
