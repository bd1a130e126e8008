namespace raksha
{
	/// <summary>
	/// Tags that the schema reserves for polymorphic messages and their subtypes.
	/// </summary>
	public static class RakshaConstants
	{
		/// <summary>
		/// baseClassTag of the Unknown subtype made for every polymorphic message.
		/// </summary>
		public const int ReservedBaseClassTagUnknown = 0;
		/// <summary>
		/// baseClassTag of the polymorphic base type itself.
		/// </summary>
		public const int ReservedBaseClassTagDefault = 1;
		/// <summary>
		/// Field tags of the polymorphism container; fields of polymorphic messages may not use them.
		/// </summary>
		public const int ReservedFieldNumberPolymorphicId = 1000;
		public const int ReservedFieldNumberPolymorphicContent = 1001;
	}
}
