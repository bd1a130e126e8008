/*
 * Holds one parsed top-level item: a package, a message or an enum. Name checks them in that order
 * and returns "package", the message or enum name, or null; Sort forwards to every part that is
 * set.
 */
using System;
using System.ComponentModel;

namespace raksha
{
	public class TopLevelElement: SchemaElement
	{
		[DefaultValue(null)]
		public PackageElement package;
		
		[DefaultValue(null)]
		public MessageElement message;
		
		[DefaultValue(null)]
		public EnumElement enumeration;
		
		[DefaultValue(null)]
		public string[] dependencies;

		public string Name() {
			if (package != null) {
				return "package";
			} else if (message != null) {
				return message.name;
			} else if (enumeration != null) {
				return enumeration.name;
			}
			return null;
		}

		public override void Sort()
		{
			if (package != null) package.Sort();
			if (message != null) message.Sort();
			if (enumeration != null) enumeration.Sort();
		}

		public override string ToString()
		{
			return Name();
		}
	}
}
