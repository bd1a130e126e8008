using System;
using System.Linq;
using raksha;

namespace shop
{
	/// <summary>
	/// Loads the schema named by a settings file, binds it to the classes in Catalog.cs, and
	/// writes a catalog to the schema's data folder and reads it back.
	/// </summary>
	static class Program
	{
		static int Main(string[] args)
		{
			if (args.Length != 1) {
				Console.Error.WriteLine("usage: Shop <settings file, e.g. examples/Shop/raksha.json>");
				return 2;
			}
			RakshaConfig config = RakshaConfig.Load(args[0]);
			HyperSchema hyperSchema = HyperSchema.Load(config);
			hyperSchema.ResolveTypes(typeof(Program).Assembly);
			SuperSchema schema = hyperSchema.GetSchemaByPackage("shop");

			foreach (var message in schema.Types.Values.OfType<MessageElement>()) {
				Console.WriteLine("message " + message.name);
				foreach (var field in message.GetAllFields()) {
					Console.WriteLine("  " + field.ToRichDescriptiveString());
				}
			}

			var catalog = new Catalog {
				version = "1.0",
				items = new[] {
					new Item { id = "teapot", name = "Teapot", price = 12.5,
						// extension values are JSON text
						extensions = new[] {
							new StringKeyStringValuePair { key = "colour", value = "\"blue\"" },
							new StringKeyStringValuePair { key = "giftWrap", value = "true" }
						} },
					new Item { id = "mug", name = "Mug", price = 4.25, size = Size.Small },
					new Item { id = "tray", name = "Tray", price = 20, size = Size.Large }
				}
			};

			var bridge = new JsonBridge(schema.DefaultDataDir, schema);
			bridge.onInfo += message => Console.WriteLine("info: " + message);
			bridge.onWarn += message => Console.WriteLine("warning: " + message);
			bridge.onError += message => Console.WriteLine("error: " + message);
			bridge.WriteAll(catalog);
			Catalog read = bridge.ReadAll<Catalog>();

			Console.WriteLine("catalog " + read.version);
			foreach (var item in read.items.OrderBy(item => item.id)) {
				Console.WriteLine("  " + Describe(item));
			}
			bool same = catalog.items.OrderBy(item => item.id).Select(Describe)
				.SequenceEqual(read.items.OrderBy(item => item.id).Select(Describe));
			Console.WriteLine(same ? "read back as written" : "read back differs from what was written");
			return same ? 0 : 1;
		}

		/// <summary>
		/// Keys beginning with '=' are the library's own (the row's class), not the caller's.
		/// </summary>
		static string Describe(Item item)
		{
			var pairs = item.extensions.Where(pair => !pair.key.StartsWith("=")).Select(pair => pair.key + "=" + pair.value);
			return item.id + ": " + item.name + ", " + item.price + ", " + item.size + " [" + string.Join(", ", pairs) + "]";
		}
	}
}
