namespace raksha
{
	/// <summary>
	/// One entry of an ExtensionDictionary field: a JSON key of a data row that the row's class
	/// has no field for.
	/// </summary>
	public class StringKeyStringValuePair
	{
		public string key;
		public string value;
	}
}
