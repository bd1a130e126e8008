using raksha;

// The caller's data classes for schemas/shop, as a code generator would write them.
namespace shop
{
	public enum Size { Small, Medium, Large }

	public class Catalog
	{
		public string version;
		public Item[] items = new Item[0];
	}

	public class Item
	{
		public string id;
		public string name;
		public double price;
		public Size size = Size.Medium;
		public StringKeyStringValuePair[] extensions = new StringKeyStringValuePair[0];
	}
}
