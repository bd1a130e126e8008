/*
 * Runs the raksha library against the zoo schema and sample data from Fixture. Each test loads the
 * schemas into a new temporary folder from NewDir, so no test sees another's files. BindingTests
 * maps schema fields onto the C# classes, JsonBridgeTests writes and reads a data folder through a
 * JsonBridge, and WalkTests walks a SampleZoo object by the schema. xUnit makes a new
 * JsonBridgeTests instance for each test, so every test gets its own data folder and empty error
 * and warning lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using raksha;
using Xunit;
using static raksha.Tests.Fixture;

namespace raksha.Tests
{
	public class BindingTests
	{
		[Fact]
		public void TypesAndFieldsBindToTheCallersClasses()
		{
			var zoo = Load(NewDir()).GetSchemaByPackage("zoo");
			var animal = Message(zoo, "Animal");

			Assert.Equal(typeof(zoo.Animal), animal.type);
			// The bound members have names that differ from the schema fields: the Reference field
			// keeper is held in keeper_id and the DateTime field born in bornMsecs.
			zoo.Container.ResolveTypes(typeof(zoo.Zoo).Assembly);
			Assert.Equal("keeper_id", Field(animal, "keeper").field.Name);
			Assert.Equal("bornMsecs", Field(animal, "born").field.Name);

			var lion = new zoo.Lion();
			// csSetValue takes a long 7, stores it as the field's uint and returns 7u. csConvert
			// turns the text 1500 into the long 1500L that a DateTime field is held as, and turns
			// 5 into 5L for an entry of the repeated shifts field.
			Assert.Equal(7u, Field(animal, "keeper").csSetValue(lion, 7L));
			Assert.Equal(7u, (uint) Field(animal, "keeper").csGetValue(lion));
			Assert.Equal(1500L, Field(animal, "born").csConvert("1500"));
			Assert.Equal(5L, Field(Message(zoo, "Keeper"), "shifts").csConvert(5));

			// zoo.Settings has no initializer for schedule, so the non-null value comes from
			// CreateInstance, for a field the schema marks Required Embedded.
			var settings = (zoo.Settings) zoo.CreateInstance(typeof(zoo.Settings), Message(zoo, "Settings"));
			Assert.NotNull(settings.schedule);
		}
	}

	public class JsonBridgeTests
	{
		readonly List<string> errors = new List<string>();
		readonly List<string> warnings = new List<string>();
		readonly string data = Path.Combine(NewDir(), "data");
		readonly JsonBridge bridge;

		public JsonBridgeTests()
		{
			bridge = new JsonBridge(data, Load(NewDir()).GetSchemaByPackage("zoo"));
			bridge.onError += errors.Add;
			bridge.onWarn += warnings.Add;
		}

		JsonElement ReadFile(params string[] path)
		{
			return JsonDocument.Parse(File.ReadAllText(Path.Combine(data, Path.Combine(path)))).RootElement;
		}

		[Fact]
		public void WriteAllThenReadAllGivesBackRowsObjectsRootFieldsAndExtensions()
		{
			// Each database table becomes a folder with one file per row, named by its id
			// (animals/a1.json, keepers/7.json). The embedded settings and repeated tags get
			// settings.json and tags.json.
			bridge.WriteAll(SampleZoo());

			Assert.Empty(errors);
			var ada = ReadFile("animals", "a1.json");
			Assert.Equal("grey", ada.GetProperty("colour").GetString());
			Assert.Equal(4, ada.GetProperty("legs").GetInt32());
			// Extension entries become the row's own top-level keys, with no extensions member.
			// Row a2 is a zoo.Lion and names its class under =type.
			Assert.False(ada.TryGetProperty("extensions", out _));
			Assert.Equal("zoo.Lion", ReadFile("animals", "a2.json").GetProperty("=type").GetString());
			Assert.Equal(7, ReadFile("keepers", "7.json").GetProperty("id").GetInt32());
			Assert.Equal("o1", ReadFile("owners", "o1.json").GetProperty("id").GetString());
			Assert.Equal(new[] { "version" }, ReadFile("root.json").EnumerateObject().Select(p => p.Name));
			Assert.Equal(8, ReadFile("settings.json").GetProperty("schedule").GetProperty("hours").GetInt32());
			Assert.Equal("north", ReadFile("tags.json")[0].GetString());

			var read = bridge.ReadAll<zoo.Zoo>();

			Assert.Empty(errors);
			Assert.Equal("1.0", read.version);
			Assert.Equal(new[] { "north" }, read.tags);
			Assert.Equal(8, read.settings.schedule.hours);
			Assert.Equal("Kim", read.keepers.Single().idlabel);
			Assert.True(Assert.IsType<zoo.Lion>(read.animals.Single(a => a.id == "a2")).mane);
			var readAda = read.animals.Single(a => a.id == "a1");
			Assert.Equal(zoo.Mood.Angry, readAda.mood);
			Assert.Equal(1000L, readAda.bornMsecs);
			// Extension values come back as JSON text, so grey keeps its quotes. Keys beginning
			// with '=', such as =type, are left out.
			Assert.Equal(new[] { "colour=\"grey\"", "legs=4" },
			             readAda.extensions.Where(e => !e.key.StartsWith("=")).Select(e => e.key + "=" + e.value).OrderBy(s => s));

			// Only a1 comes back after writing one animal and no keepers, so WriteAll leaves no
			// files behind for rows that are gone.
			var fewer = SampleZoo();
			fewer.animals = fewer.animals.Take(1).ToArray();
			fewer.keepers = new zoo.Keeper[0];
			bridge.WriteAll(fewer);
			read = bridge.ReadAll<zoo.Zoo>();
			Assert.Equal(new[] { "a1" }, read.animals.Select(a => a.id));
			Assert.Empty(read.keepers);
		}

		[Fact]
		public void ReadAllIntoWithNewerThanKeepsUnchangedRowsAndSaysWhetherAnythingChanged()
		{
			bridge.WriteAll(SampleZoo());
			var read = bridge.ReadAll<zoo.Zoo>();
			// Every file is dated before since, so ReadAllInto finds nothing newer and returns
			// false.
			var since = DateTime.Now;
			foreach (string file in Directory.GetFiles(data, "*.json", SearchOption.AllDirectories)) {
				File.SetLastWriteTime(file, since.AddMinutes(-1));
			}
			Assert.False(bridge.ReadAllInto(read, since));

			var keeper = read.keepers.Single();
			var leo = read.animals.Single(a => a.id == "a2");
			// Only a1.json changes and is dated after since. The call reloads it as Ava and keeps
			// the very same keeper and Leo objects.
			string adaFile = Path.Combine(data, "animals", "a1.json");
			File.WriteAllText(adaFile, File.ReadAllText(adaFile).Replace("Ada", "Ava"));
			File.SetLastWriteTime(adaFile, since.AddMinutes(1));

			Assert.True(bridge.ReadAllInto(read, since));
			Assert.Same(keeper, read.keepers.Single());
			Assert.Same(leo, read.animals.Single(a => a.id == "a2"));
			Assert.Equal("Ava", read.animals.Single(a => a.id == "a1").name);

			// No file is newer here, yet a deleted row file and then a deleted table folder still
			// count as changes and empty those tables.
			File.SetLastWriteTime(adaFile, since.AddMinutes(-1));
			File.Delete(Path.Combine(data, "keepers", "7.json"));
			Assert.True(bridge.ReadAllInto(read, since));
			Assert.Empty(read.keepers);
			Directory.Delete(Path.Combine(data, "owners"), true);
			Assert.True(bridge.ReadAllInto(read, since));
			Assert.Empty(read.owners);
		}

		[Fact]
		public void ReadAllReportsEmptyIdsMismatchedKeysAndUnreadableRows()
		{
			bridge.WriteAll(SampleZoo());
			// a9.json holds id a8, a7.json has no id and bad.json is not JSON. The count of 4
			// shows that the two warned rows are still read and only the unreadable one is
			// dropped.
			Write(Path.Combine(data, "animals", "a9.json"), """{"id": "a8"}""");
			Write(Path.Combine(data, "animals", "a7.json"), """{"name": "nameless"}""");
			Write(Path.Combine(data, "animals", "bad.json"), "{not json");

			var read = bridge.ReadAll<zoo.Zoo>();

			Assert.Contains(warnings, w => w.StartsWith("Key/filename mismatch") && w.Contains("a9.json"));
			Assert.Contains(warnings, w => w.StartsWith("Empty id") && w.Contains("a7.json"));
			Assert.Contains(errors, e => e.Contains("bad.json"));
			Assert.Equal(4, read.animals.Length);
		}

		[Fact]
		public void ReadAllOfAnEmptyFolderCreatesTheMissingObjectFiles()
		{
			// With only an empty data folder, ReadAll warns about the missing table folders and
			// writes tags.json as [] and settings.json as {}.
			Directory.CreateDirectory(data);

			var read = bridge.ReadAll<zoo.Zoo>();

			Assert.Empty(read.tags);
			Assert.NotNull(read.settings);
			Assert.Equal("[]", File.ReadAllText(Path.Combine(data, "tags.json")));
			Assert.Equal("{}", File.ReadAllText(Path.Combine(data, "settings.json")));
			Assert.Contains(warnings, w => w.StartsWith("Failed to find directory"));
		}
	}

	public class WalkTests
	{
		[Fact]
		public void WalkersVisitAndUpdateDataBySchema()
		{
			var zoo = Load(NewDir()).GetSchemaByPackage("zoo");
			var root = zoo.GetRootMessage();
			var data = SampleZoo();

			// The callback gets the stack of entries from the root down. Setting the top entry's
			// value and returning Updated stores the new value in the object, so both names become
			// upper case.
			zoo.WalkAll(root, data, stack => {
				var top = stack[stack.Count - 1];
				if (top.field.name != "name" || !(top.value is string)) return SuperSchema.WalkResult.Continue;
				top.value = ((string) top.value).ToUpperInvariant();
				return SuperSchema.WalkResult.Updated;
			});
			Assert.Equal(new[] { "ADA", "LEO" }, data.animals.Select(a => a.name));

			zoo.TransformAll(data, stack => {
				var top = stack[stack.Count - 1];
				if (top.field.name != "hours") return false;
				top.value = 10;
				return true;
			});
			Assert.Equal(10, data.settings.schedule.hours);

			// Paths skip the root entry, and rows appear by id, so Leo's name is at a2/name.
			var paths = zoo.IterateObjectRecursive(root, data)
				.Select(stack => string.Join("/", stack.Skip(1).Select(o => o.GetPathElement()))).ToList();
			Assert.Contains("a2/name", paths);
			Assert.Contains("settings/schedule/hours", paths);
			var nullRowPaths = new List<string>();
			// Root fields come in declaration order, then the tables. The null keeper row is
			// visited as element 0, with nothing below it.
			zoo.WalkAll(root, new zoo.Zoo { keepers = new zoo.Keeper[] { null } }, stack => {
				nullRowPaths.Add(stack.Last().GetPathElement());
				return SuperSchema.WalkResult.Continue;
			});
			Assert.Equal(new[] { "version", "settings", "tags", "animals", "keepers", "0", "owners" }, nullRowPaths);

			// This form yields fields without children only: schedule.hours, but not schedule.
			Assert.Equal(new[] { "open", "schedule.hours" },
			             zoo.WalkEmbedded(Message(zoo, "Settings")).Select(stack => string.Join(".", stack.Select(f => f.name))));
			var visited = new List<string>();
			// The callback form visits parents too, and returning false for schedule keeps the
			// walk out of it, so schedule.hours is absent.
			zoo.WalkEmbedded(root, stack => {
				visited.Add(string.Join(".", stack.Select(f => f.name)));
				return stack.Last().name != "schedule";
			});
			Assert.Equal(new[] { "version", "settings", "settings.open", "settings.schedule", "tags", "animals", "keepers", "owners" }, visited);

			Assert.Equal(new[] { "settings", "schedule", "hours" },
			             zoo.GetElementStack(root, "settings.schedule.hours").Select(f => f.name));
		}
	}
}
