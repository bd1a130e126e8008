/*
 * Base for schema parts, with a comment, a deprecated flag, and a Sort hook.
 */
using System.ComponentModel;

namespace raksha
{
	public abstract class SchemaElement
	{
		[DefaultValue(null)]
		public string comment;
		
		[DefaultValue(false)]
		public bool deprecated;
		
		public virtual void Sort()
		{
		}
	}
}
